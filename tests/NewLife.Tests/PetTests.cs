using SodApi;
using UnityEngine;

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
        int mark = Play.Mark();
        // At the shelter the player looks at a cat waiting for a home and presses F.
        Play.PressAt(Play.ShelterCat(), KeyCode.F);
        var pet = Assert.Single(Play.Get<List<PetState>>("MyPets"));
        try
        {
            Assert.Equal(440, Sod.Player.Money);
            Assert.Equal("cat", pet.Kind);
            Assert.Contains($"{pet.Name} the cat is yours", Play.Since(mark));
        }
        finally { Play.Get<SaveSlot<PetList>>("_pets").Update(x => { x.Pets.Remove(pet); return x; }); }
    }

    [Fact]
    public void AfterTheFirstShelterCatIsAdopted_NoOtherIsSpawnedTwice()
    {
        Play.CloseAll();
        Sod.Player.SetMoney(500);
        Play.Get<SaveSlot<PetList>>("_pets").Update(x => { x.ShelterTaken.Clear(); return x; });   // none adopted in this block yet
        // The shelter's cats by their slot key "place:cat:<slot>:<block>": a cat tower gives one more slot.
        var actors = Play.Get<System.Collections.IList>("_actors").Cast<object>();
        object Field(object a, string name) => a.GetType().GetField(name)!.GetValue(a)!;
        object[] Cats(string slot = "") => actors.Where(a => ((string)Field(a, "ShelterKey")).StartsWith("place:cat:" + slot)).ToArray();
        Play.GoTo("Paws & Claws Pet Shop & Shelter");
        Assert.True(Play.Until(() => Cats("0:").Length == 1 && Cats().Length > 1, 10));
        // The player presses F at the first cat; over the shelter's next ticks each other cat stays the only one of its slot.
        Play.PressAt(((GameObject)Field(Cats("0:")[0], "Root")).transform, KeyCode.F);
        var pet = Assert.Single(Play.Get<List<PetState>>("MyPets"));
        try
        {
            Assert.Empty(Cats("0:"));
            string[] Keys() => Cats().Select(a => (string)Field(a, "ShelterKey")).ToArray();
            for (var i = 0; i < 400 && Keys().Distinct().Count() == Keys().Length; i++) { Game.Frames(1); Thread.Sleep(10); }
            Assert.Equal(Keys().Distinct(), Keys());
        }
        finally { Play.Get<SaveSlot<PetList>>("_pets").Update(x => { x.Pets.Remove(pet); return x; }); }
    }

    [Fact]
    public void OutOnTheStreetAStrayComesAlongTheStreet()
    {
        Play.CloseAll();
        Sod.Player.Teleport(CityData.Instance.streetDirectory[0].rooms[0].middleRoomPosition);
        try
        {
            // Midway along the street: a cat or a dog (at night a raccoon too) comes out on it, 12-42 m off.
            Assert.True(Play.Until(() => UnityEngine.Object.FindObjectsOfType<Transform>().Any(t => t.gameObject.name.StartsWith("NewLife pet ") && t.parent?.gameObject.name.StartsWith("NewLife stray ") == true), 10));
        }
        finally { Play.GoTo("Apartment 2B"); }
    }

    [Fact]
    public void CrouchedBesideAStrayItFollowsYouHomeAndIsYours()
    {
        Play.CloseAll();
        if (Sod.Player.IsCrouched) SharedTests.Hands.Press(KeyCode.C);   // C also went down with Ctrl+Alt+C (the agency window)
        Sod.Player.Teleport(CityData.Instance.streetDirectory[0].rooms[0].middleRoomPosition);
        var before = Play.Get<List<PetState>>("MyPets").Select(p => p.Id).ToList();
        Transform stray = null;
        // Three times the strays while one is looked for: at night raccoons come too, and may fill the street at 100 %.
        var amount = Plugin.Instance.Mod.Settings.Get<int>("StrayAmount");
        int kept = amount.Value;
        amount.Value = 300;
        try { Assert.True(Play.Until(() => (stray = UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.gameObject.name.StartsWith("NewLife pet ") && t.parent?.gameObject.name is "NewLife stray cat" or "NewLife stray dog")) != null, 20)); }
        finally { amount.Value = kept; }
        string kind = stray.parent.gameObject.name.Split(' ').Last();
        int mark = Play.Mark();
        // The player crouches (C), steps up beside the cat or dog and stays there: 3 s of game time, up to 15 s more if it is
        // busy at a bin (counted in frames, as one takes 30-80 ms of real time here).
        SharedTests.Hands.Press(KeyCode.C);
        Player.Instance.transform.position = stray.position - Vector3.forward * 1.2f;
        string trusts = $"The stray {kind} trusts you and follows you. Take it home to keep it.";
        for (int i = 0; i < 60 * 20 && !Play.Since(mark).Contains(trusts); i++) Game.Frames(1);
        Assert.Contains(trusts, Play.Since(mark));
        SharedTests.Hands.Press(KeyCode.C);
        Assert.False(Sod.Player.IsCrouched);
        Play.GoTo("Apartment 2B");
        // At home each stray that came along asks for its name in turn (one beside the first may have trusted the player too).
        int Count(string pattern) => System.Text.RegularExpressions.Regex.Matches(Play.Since(mark), pattern).Count;
        while (Count("trusts you and follows you") > Count(@" is your \w+ now\."))
        {
            Assert.True(Play.Until(() => PopupMessageController.Instance.active, 10));
            Play.Answer(1);   // the name it suggests
        }
        var adopted = Play.Get<List<PetState>>("MyPets").Where(p => !before.Contains(p.Id)).ToList();
        Assert.Contains(adopted, p => p.Kind == kind && Play.Since(mark).Contains($"{p.Name} is your {kind} now."));
        Play.Get<SaveSlot<PetList>>("_pets").Update(x => { x.Pets.RemoveAll(p => adopted.Any(a => a.Id == p.Id)); return x; });
    }
}
