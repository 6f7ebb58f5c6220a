using SodApi;

namespace NewLife.Tests;

/// <summary>Job 33: the vet at NewLife's clinic.</summary>
[Collection("Game")]
public class VetTests
{
    [Theory]
    [InlineData(true, true, 50)]     // a limping pet that follows you: seen to for 50 Crows
    [InlineData(false, true, 0)]     // a pet left at home is seen only with you at home
    [InlineData(true, false, 0)]     // a healthy pet: nobody to see, nothing charged
    public void TheClinicVetTreatsAFollowingLimpingPetFor50(bool follows, bool hurt, int paid)
    {
        var pets = Play.Get<SaveSlot<PetList>>("_pets");
        var dog = new PetState { Id = "test-dog", Kind = "dog", Name = "Rex", Follows = follows, Hurt = hurt };
        try
        {
            pets.Update(x => { x.Pets.Add(dog); return x; });
            Play.CloseAll();
            // Noon the next day: the clinic is open.
            var sd = SessionData.Instance;
            sd.SetGameTime((float)Math.Floor(sd.gameTime / 24f + 1) * 24f + 12f);
            Game.Frames(10);
            Play.CloseAll();
            Sod.Player.SetMoney(500);
            // The player walks up to the vet at the clinic and presses "See the vet".
            Human vet = Play.Call<NewAddress>("PlaceUnit", "NewLifeVetClinic").company.companyRoster[0].employee;
            Assert.True(Play.Do("vet-visit", vet.interactable));
            Assert.Equal("The vet", Play.PopupTitle);
            int mark = Play.Mark();
            Play.Answer(paid > 0 ? 1 : 0);
            Assert.Equal(500 - paid, Sod.Player.Money);
            Assert.Equal(hurt && paid == 0, Play.Get<List<PetState>>("MyPets").Single(p => p.Id == dog.Id).Hurt);
            if (paid > 0) Assert.Contains("The vet sees to Rex: a sprained paw, bandaged.", Play.Since(mark));
        }
        finally { Play.CloseAll(); pets.Update(x => { x.Pets.RemoveAll(p => p.Id == dog.Id); return x; }); }
    }

    [Fact]
    public void ThePetWindowsPetShopCallsTheVetHomeForALimpingPet()
    {
        var pets = Play.Get<SaveSlot<PetList>>("_pets");
        var dog = new PetState { Id = "test-dog", Kind = "dog", Name = "Rex", Follows = true, Hurt = true };
        try
        {
            pets.Update(x => { x.Pets.Add(dog); return x; });
            Play.CloseAll();
            Sod.Player.SetMoney(500);
            Play.Keys("Ctrl+Alt+P");
            Assert.Equal("Rex – your dog", Play.PopupTitle);
            Play.Answer(4);   // Close, Stay at home, Train…, More…, Pet shop
            Assert.Equal("Pet shop", Play.PopupTitle);
            Play.Answer(2);   // Close, A collar, Call the vet (food and treats are sold in the city's shops)
            Assert.Equal("The vet", Play.PopupTitle);
            Play.Answer(1);   // Rex – 80 Crows
            Assert.Equal(420, Sod.Player.Money);
            Assert.False(Play.Get<List<PetState>>("MyPets").Single(p => p.Id == dog.Id).Hurt);
        }
        finally { Play.CloseAll(); pets.Update(x => { x.Pets.RemoveAll(p => p.Id == dog.Id); return x; }); }
    }
}
