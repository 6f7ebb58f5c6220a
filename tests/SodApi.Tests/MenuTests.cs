/*
 * Checks what SOD API shows the player through the game's own menu objects: a text prompt in the
 * popup, a modal UI design with a clickable list, and the Mods button on the Settings page leading
 * to the mods hub and to one mod's page. Between each action and its assertions the tests wait
 * frames, and each closes what it opened in a finally block.
 */
using SodApi;
using UnityEngine;

namespace SodApi.Tests;

/// <summary>What the player meets in the game's popups and menu: a prompt, the mods' settings pages.</summary>
[Collection("Game")]
public class MenuTests
{
    private static ModContext Mod => TestMod.Instance.Mod;

    [Fact]
    public void APromptReturnsWhatThePlayerTyped()
    {
        string typed = null;
        // The last argument pre-fills the field, which the next asserts check; the callback stores
        // whatever text is confirmed.
        Sod.Hud.Prompt("Your dog", "What is its name?", s => typed = s, "Rex");
        var popup = PopupMessageController.Instance;
        Assert.True(Game.FramesUntil(() => popup.active));
        Assert.True(popup.inputField.gameObject.activeInHierarchy);
        Assert.Equal("Rex", popup.inputField.text);
        popup.inputField.text = "Bella";
        // Button 1 confirms, and the callback must receive the edited text "Bella", not the
        // pre-filled "Rex".
        popup.OnButtonPress(1);
        Assert.True(Game.FramesUntil(() => typed != null));
        Assert.Equal("Bella", typed);
    }

    [Fact]
    public void ClickingARowOfAListWithAnActionButNoIdFaultsNothing()
    {
        // A modal window, so the player has the mouse.
        var view = UiDesign.Parse("""{ "modal": true, "elements": [ { "type": "list", "action": "pick", "rows": ["Apples", "Pears"] } ] }""").Show();
        try
        {
            Game.Frames(2);
            SharedTests.Hands.Click(view.Canvas.Root.gameObject, "Apples");
            // The rows carry no ids, so clicking one must still record no failure under the
            // button's site name.
            Assert.DoesNotContain(Sod.Diagnostics.Failures, f => f.Site == "Button Apples");
        }
        finally { view.Close(); }
    }

    /// <summary>
    /// Reads the scroll content of whichever page is current, so the same helper serves both the
    /// hub and a mod's page.
    /// </summary>
    private static Transform Content(MainMenuController mm) => mm.currentComponent.rect.transform.Find("Components/Scroll View/Viewport/Content");

    private static IEnumerable<Transform> Rows(Transform content) => Enumerable.Range(0, content.childCount).Select(content.GetChild);

    [Fact]
    public void AModsRowsAreShownOnTheModsPages()
    {
        Mod.Settings.Toggle("Shown", false, "Shown on the page");
        var mm = MainMenuController.Instance;
        SharedTests.Hands.Press(KeyCode.Escape);
        try
        {
            Assert.True(mm.mainMenuActive);
            // The Mods button SOD API puts on the game's Settings page opens the list of mods.
            Transform settings = null;
            foreach (var c in mm.components) if (c.component == MainMenuController.Component.Settings) settings = c.rect.transform;
            var area = settings.Find("ButtonArea");
            // Single fails the test if the Settings page holds no such button or more than one.
            var mods = Enumerable.Range(0, area.childCount).Select(area.GetChild).Single(t => t.name.StartsWith("SodApi_OpenHub")).GetComponent<ButtonController>();
            mods.OnPointerClick(null);
            Game.Frames(2);
            var hub = Rows(Content(mm)).ToList();
            Assert.NotEmpty(hub);
            Assert.All(hub, r => Assert.True(r.gameObject.activeInHierarchy, r.name));

            // The same menu switches to this mod's page, which must hold the row of the toggle
            // registered above.
            Assert.True(Sod.Settings.Open(Mod));
            Game.Frames(2);
            var rows = Rows(Content(mm)).ToList();
            Assert.All(rows, r => Assert.True(r.gameObject.activeInHierarchy, r.name));
            Assert.Contains(rows, r => r.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Any(t => t.text == "Shown on the page"));
        }
        finally { SharedTests.Hands.Press(KeyCode.Escape); }
        // The Escape in the finally must have closed the menu again.
        Assert.False(mm.mainMenuActive);
    }
}
