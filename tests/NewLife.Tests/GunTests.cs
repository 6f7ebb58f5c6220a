/*
 * Gives the player two boxes of ammunition and checks that both leave the pockets as 48 spare
 * rounds, with a matching log line. Two occupied pockets are emptied first and refilled
 * afterwards.
 */
using SodApi;

namespace NewLife.Tests;

/// <summary>Job 27: guns and their ammunition.</summary>
[Collection("Game")]
public class GunTests
{
    [Fact]
    public void BoxesOfBulletsInThePocketsBecome24SpareRoundsEach()
    {
        Play.CloseAll();
        // Two pockets free for the boxes (what earlier tests left there is put back after).
        var pockets = FirstPersonItemController.Instance.slots.ToArray().Where(x => x.interactableID > 0 && x.isStatic == FirstPersonItemController.InventorySlot.StaticSlot.nonStatic).Take(2).Select(x => (x, x.interactableID)).ToList();
        // Setting the id to 0 frees the slot; the tuple keeps the old id for the finally block to
        // restore.
        pockets.ForEach(p => p.x.interactableID = 0);
        try
        {
            var box = Play.Get<ModItem>("_ammo");
            int rounds = Play.Get<GunState>("Gs").Rounds, mark = Play.Mark();
            box.Give();
            box.Give();
            Game.Frames(3);
            Assert.Equal(0, box.CountInInventory);
            // Two boxes at 24 each: if Rounds was 10, it must now be 58, logged as "48 rounds – 58
            // spare."
            Assert.Equal(rounds + 48, Play.Get<GunState>("Gs").Rounds);
            Assert.Contains($"48 rounds – {rounds + 48} spare.", Play.Since(mark));
        }
        finally { pockets.ForEach(p => p.x.interactableID = p.Item2); }
    }
}
