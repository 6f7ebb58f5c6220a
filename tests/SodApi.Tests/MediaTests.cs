using SodApi;

namespace SodApi.Tests;

/// <summary>Media jobs: newspaper stories, screen effects, map routes and discovery.</summary>
[Collection("Game")]
public class MediaTests
{
    private static ModContext Mod => TestMod.Instance.Mod;

    /// <summary>The paper the game shows: its headline, column and ad texts.</summary>
    private static NewspaperController Paper() => NewspaperController.Instance;

    [Fact]
    public void NewsStoriesArePrintedInThePaper()
    {
        var nc = Paper();
        NewsArgs published = null;
        using var sub = Sod.News.Published.Subscribe(e => published = e);
        var story = Mod.News.Publish("Dock strike", "Workers walk out at dawn", NewsSlot.MainHeadline);
        Game.Frames(2);
        Assert.True(story.IsActive);
        Assert.Equal(story.Id, published.Story.Id);
        Assert.Contains(Sod.News.Today, s => s.Id == story.Id);
        Assert.Equal("Dock strike", nc.mainArticleHeadline.text);
        Assert.Equal(new[] { "Workers walk", "out at", "dawn" }, new[] { nc.mainArticleColumn1.text, nc.mainArticleColumn2.text, nc.mainArticleColumn3.text });
        Assert.True(story.Remove());
        Assert.DoesNotContain(Mod.News.Stories, s => s.Id == story.Id);
    }

    [Fact]
    public void AdsArePrintedInTheAdSlot()
    {
        var ad = Mod.News.Publish("Fresh fish", "Pier 3, daily", (NewsSlot)3);
        Game.Frames(2);
        Assert.Equal("Fresh fish\nPier 3, daily", Paper().ad1Text.text);
        ad.Remove();
    }

    [Theory]
    [InlineData(-1, false, "main")]
    [InlineData(7, false, "second")]   // on a murder day the main story gives way
    [InlineData(7, true, "main")]      // unless it is forced
    public void MainStoriesGiveWayOnAMurderDayUnlessForced(int murderId, bool force, string where)
    {
        var nc = Paper();
        nc.currentState = new NewspaperController.NewspaperState { murderID = murderId };
        string headline = "Scoop " + murderId + force;
        var story = Mod.News.Publish(headline, "Body", NewsSlot.MainHeadline, 1, force);
        Game.Frames(2);
        Assert.Equal(headline, where == "main" ? nc.mainArticleHeadline.text : nc.article2Headline.text);
        story.Remove();
        nc.currentState = null;
    }

    [Fact]
    public void ScreenEffectsChangeTheViewAndEndAfterTheirTime()
    {
        var cam = CameraController.Instance.cam;
        var fov = Sod.Screen.Fov(100f, 0.3f, 0f);
        Game.Frames(2);
        Assert.Equal(100f, cam.fieldOfView, 1f);
        Assert.True(Game.FramesUntil(() => !fov.IsActive));
        Game.Frames(2);
        Assert.Equal(70f, cam.fieldOfView, 1f);   // the game's own view comes back
    }

    [Fact]
    public void AShakeMovesTheCameraAndPutsItBack()
    {
        var view = CameraController.Instance.cam.transform;
        var rest = view.localPosition;
        var shake = Sod.Screen.Shake(2f, 0.3f);
        Game.Frames(3);
        Assert.NotEqual(rest, view.localPosition);
        Assert.True(Game.FramesUntil(() => !shake.IsActive));
        Game.Frames(2);
        Assert.Equal(rest, view.localPosition);
    }

    [Fact]
    public void AFadeHoldsTheScreenDarkUntilItIsStopped()
    {
        var ic = InterfaceController.Instance;
        var fade = Sod.Screen.FadeOut(0f);
        Game.Frames(3);
        Assert.Equal(1f, ic.fade);
        Assert.True(fade.IsActive);
        fade.Stop(0f);
        Assert.True(Game.FramesUntil(() => !fade.IsActive));
        Game.Frames(2);
        Assert.Equal(0f, ic.fade);
    }

    [Fact]
    public void MarkersArePinnedOnTheMapAndTakenOff()
    {
        var mc = MapController.Instance;
        var before = mc.staticTrackedObjects.Count;
        var diner = new AddressRef(Sod.World.FindAddress("Kettle Diner").id);
        var pin = Mod.Map.Mark("meet", diner, "Meeting point", b => b.Color(UnityEngine.Color.red).LabelOnHover());
        Game.Frames(2);
        Assert.True(pin.Exists);
        Assert.Equal("Meeting point", pin.Label);
        Assert.Same(pin, Mod.Map.Get("meet"));
        Assert.Equal(before + 1, mc.staticTrackedObjects.Count);
        UnityEngine.UI.Image icon = null;
        foreach (var kv in mc.staticTrackedObjects) icon = kv.Value[0].GetComponent<UnityEngine.UI.Image>();
        Assert.Equal(UnityEngine.Color.red, icon.color);
        MapMarker clicked = null;
        using (Mod.Map.Clicked.Subscribe(e => clicked = e.Marker))
            icon.GetComponent<ButtonController>().button.onClick.Invoke();   // the player clicks the pin
        Assert.Same(pin, clicked);
        Assert.True(pin.Remove());
        Game.Frames(2);
        Assert.Equal(before, mc.staticTrackedObjects.Count);
        Assert.DoesNotContain(pin, Mod.Map.Markers);
    }

    [Fact]
    public void TheMapOpensWithTheGamePausedAndClosesWithTimeGoingOn()
    {
        Assert.True(Sod.Map.Open());
        Assert.True(Sod.Map.IsOpen);
        double paused = SessionData.Instance.gameTimeDouble;
        Game.Frames(3);
        Assert.Equal(paused, SessionData.Instance.gameTimeDouble);
        Assert.True(Sod.Map.Close());
        Assert.False(Sod.Map.IsOpen);
        Game.Frames(3);
        Assert.True(SessionData.Instance.gameTimeDouble > paused);
    }

    [Fact]
    public void RoutesArePlottedToAnAddressAndCleared()
    {
        var diner = new AddressRef(Sod.World.FindAddress("Kettle Diner").id);
        var seen = new List<bool>();
        using var sub = Sod.Map.RouteChanged.Subscribe(e => seen.Add(e.HasRoute));
        Assert.True(Sod.Map.PlotRoute(diner));
        Assert.Equal(diner.Id, Sod.Map.RouteDestination.Id);
        Assert.Equal("Kettle Diner", Sod.Map.RouteText);
        Assert.True(Game.FramesUntil(() => seen.Count == 1));   // the map is polled a few times a second
        Sod.Map.ClearRoute();
        Assert.False(Sod.Map.HasRoute);
        Assert.True(Game.FramesUntil(() => seen.Count == 2));
        Assert.Equal(new[] { true, false }, seen);
    }

    [Theory]
    [InlineData(MapKnowledge.Unknown, MapKnowledge.Layout)]   // revealing always shows at least the layout
    [InlineData(MapKnowledge.Full, MapKnowledge.Full)]
    public void RevealingAnAddressRaisesWhatThePlayerKnowsNeverLowersIt(MapKnowledge level, MapKnowledge known)
    {
        var house = new AddressRef(Sod.World.FindAddress(level == MapKnowledge.Full ? "House 4B" : "House 4A").id);
        Assert.True(Sod.Map.Reveal(house, level));
        Assert.True(Sod.Map.Reveal(house, MapKnowledge.Layout));
        Assert.Equal(known, Sod.Map.KnowledgeOf(house));
        Assert.Contains(house, Sod.Map.Discovered);
    }
}
