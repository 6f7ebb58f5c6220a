using SodApi;

namespace NewLife.Tests;

/// <summary>Jobs 31-32: the animal shelter and your own pets.</summary>
[Collection("Game")]
public class PetTests
{
    [Fact]
    public void AnAnimalAdoptedAtTheShelterCostsSixtyAndBecomesYourPet()
    {
        Play.CloseAll();
        Play.Keys("Ctrl+Alt+P");
        Assert.Equal("Your pets", Play.PopupTitle);
        Assert.StartsWith("You have no pet.", Play.PopupText);
        Play.Answer(0);

        Sod.Player.SetMoney(500);
        // The shelter, as the pet shop's "Animal shelter" choice opens it.
        Play.Call("ShowShelter");
        Game.Frames(3);
        Assert.StartsWith("Animal shelter", Play.PopupTitle);
        int mark = Play.Mark();
        Play.Answer(1);
        Assert.Equal(440, Sod.Player.Money);
        Assert.Contains("Pets: adopted ", Play.Since(mark));
        var pet = Assert.Single(Play.Get<List<PetState>>("MyPets"));
        Assert.Contains($"Welcome home, {pet.Name}!", Play.Since(mark));
    }
}
