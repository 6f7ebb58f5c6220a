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
}
