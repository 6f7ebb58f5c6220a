using System.Reflection;
using SodApi;
using UnityEngine;

namespace NewLife.Tests;

/// <summary>What a player does to NewLife: keys, popup buttons, world actions; and what NewLife keeps.</summary>
internal static class Play
{
    /// <summary>Presses a hotkey like "Ctrl+Alt+T" for one frame, then lets go.</summary>
    internal static void Keys(string spec)
    {
        var keys = spec.Split('+').Select(k => k switch { "Ctrl" => KeyCode.LeftControl, "Alt" => KeyCode.LeftAlt, _ => Enum.Parse<KeyCode>(k) }).ToArray();
        foreach (var k in keys) StandIn.Press(k);
        Game.Frames(1);
        foreach (var k in keys) StandIn.Release(k);
        Game.Frames(2);
    }

    /// <summary>Presses a button (0 = first) on the game popup that is open.</summary>
    internal static void Answer(int button)
    {
        Assert.True(PopupMessageController.Instance.active, "no popup is open");
        PopupMessageController.Instance.OnButtonPress(button);
        Game.Frames(3);
    }

    /// <summary>Gets up from the computer, walks home and back and sits down at it again.</summary>
    internal static void UseAgain(ComputerController pc)
    {
        Sod.Player.Teleport(Sod.Player.Home);
        Game.Frames(2);
        SharedTests.Hands.Use(pc.ic.interactable, "Use");
    }

    /// <summary>The title and text of the game popup SOD API showed last.</summary>
    internal static string PopupTitle => PopupMessageController.Instance.titleText.text;
    internal static string PopupText => Game.PopupText;

    /// <summary>Runs NewLife's world action on a target as the player does: walks up to it, faces it and presses the key
    /// the action is shown on; a long one to the end of its bar. False when it is not offered or blocked.</summary>
    internal static bool Do(string id, Interactable target) =>
        SharedTests.Hands.Do(Sod.Content.Actions.First(a => a.Id == id && a.Mod == Plugin.Instance.Mod), target);

    /// <summary>Something to act on at an address (a door lock, a computer, ...).</summary>
    internal static Interactable ThingAt(string address) => ThingsAt(address).First();
    internal static IEnumerable<Interactable> ThingsAt(string address)
    {
        var all = CityData.Instance.interactableDirectory;
        return Enumerable.Range(0, all.Count).Select(n => all[n]).Where(i => i.node?.gameLocation?.name == address).ToList();
    }

    /// <summary>Stands on a free node next to a spawned furniture piece, in its room, turned to it and looking down at it
    /// (from where nothing else is in the way).</summary>
    internal static void LookAt(FurnitureLocation piece)
    {
        Vector3 at = piece.spawnedObject.transform.position;
        foreach (var n in piece.anchorNode.room.nodes)
        {
            Vector3 flat = at - n.position; flat.y = 0f;
            if (n.individualFurniture.Count > 0 || Math.Abs(flat.magnitude - 1.8f) > 0.1f) continue;
            Sod.Player.Teleport(n.position, Quaternion.LookRotation(flat));
            var eye = Camera.main.transform;
            eye.localRotation = Quaternion.Euler(Mathf.Atan2(eye.position.y - at.y - 0.4f, flat.magnitude) * Mathf.Rad2Deg, 0f, 0f);
            Game.Frames(2);
            if (Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, 3f, ~0) && hit.collider.transform.IsChildOf(piece.spawnedObject.transform)) return;
        }
        Assert.Fail("no free spot to look at " + piece.furniture.name + " from");
    }

    /// <summary>Goes to NewLife's shelter and finds a cat there waiting for a home (a mod's animal, no interactable).</summary>
    internal static Transform ShelterCat()
    {
        GoTo("Paws & Claws Pet Shop & Shelter");
        Transform cat = null;
        Until(() => (cat = UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.gameObject.name == "NewLife pet cat" && t.parent?.gameObject.name == "NewLife shelter cat" && t.gameObject.activeInHierarchy)) != null, 10);
        Assert.NotNull(cat);
        return cat;
    }

    /// <summary>Stands a step from a thing that is no interactable (a mod's animal), on the side where no other animal is
    /// near the line of sight, looking at it in every frame as it may walk about (as GameHost's look does), and presses a
    /// key for one frame.</summary>
    internal static void PressAt(Transform thing, KeyCode key)
    {
        var others = UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t != thing && t.gameObject.name.StartsWith("NewLife pet ")).ToList();
        float Clear(Vector3 d) => others.Select(o => { Vector3 p = o.position - thing.position; p.y = 0f; return (p + d * Mathf.Clamp(Vector3.Dot(p, -d), -1.4f, 1.2f)).magnitude; }).DefaultIfEmpty(9f).Min();
        Vector3 along = new[] { Vector3.forward, Vector3.right, Vector3.back, Vector3.left }.OrderByDescending(Clear).First();
        void Eyes()
        {
            Player.Instance.transform.position = thing.position - along * 1.2f;
            Player.Instance.transform.rotation = Quaternion.LookRotation(along);
            var eye = Camera.main.transform;
            eye.localRotation = Quaternion.Euler(Mathf.Atan2(eye.position.y - thing.position.y - 0.1f, 1.2f) * Mathf.Rad2Deg, 0f, 0f);
        }
        for (int i = 0; i < 3; i++) { Eyes(); Game.Frames(1); }
        StandIn.Press(key); Eyes(); Game.Frames(1);
        StandIn.Release(key); Eyes(); Game.Frames(2);
    }

    /// <summary>Runs the body with an office the player bought at Halden & Co's corkboard ("Buy this unit", the name
    /// kept as it is), sold again after at its door ("Sell your office").</summary>
    internal static void WithOffice(Action body)
    {
        CloseAll();
        Sod.Player.SetMoney(10000);
        GoTo("Halden & Co");   // its corkboard comes into view
        Assert.True(Do("office-buy-here", ThingsAt("Halden & Co").First(i => i.preset.name == "Corkboard")));
        Answer(1);   // "Buy it"
        try
        {
            CloseAll();   // "Name your office": kept as it is
            body();
        }
        finally
        {
            InteractionController.Instance.SetDialog(false, null);
            // What NewLife opens again on its next tick (a list its Back or Hire leads to) is closed too.
            do CloseAll(); while (Until(() => PopupMessageController.Instance.active, 1.5));
            Assert.True(Do("office-sell", ThingAt(Office.Unit.Name)));
            Assert.StartsWith("Sell ", PopupTitle);
            Answer(1);
        }
    }

    /// <summary>The office the player has.</summary>
    internal static OfficeState Office => Get<OfficeStore>("_office").Value;

    /// <summary>Stands in the address.</summary>
    internal static void GoTo(string address)
    {
        Sod.Player.Teleport((AddressRef)Sod.World.FindAddress(address));
        Game.Frames(2);
    }

    /// <summary>Walks up to a citizen who stands alone, presses Ctrl+Alt+T and answers "Take over".</summary>
    internal static Human TakeOver(string name)
    {
        CloseAll();
        Human h = Sod.World.FindCitizen(name);
        Sod.Player.Teleport(h.transform.position);
        Assert.Same(h, Sod.World.NearestCitizen(Sod.Player.Position, 3f));
        Keys("Ctrl+Alt+T");
        Answer(1);
        Assert.Equal(name, Life.Name);
        return h;
    }

    /// <summary>Closes the popups that are open or waiting (first button).</summary>
    internal static void CloseAll()
    {
        for (int i = 0; i < 10 && PopupMessageController.Instance.active; i++) Answer(0);
    }

    /// <summary>Closes what popup is open, then Ctrl+Alt+R: walks away from the life.</summary>
    internal static void Release()
    {
        CloseAll();
        Keys("Ctrl+Alt+R");
    }

    /// <summary>A member of the plugin (its state, or a method the UI calls).</summary>
    internal static T Get<T>(string name) => (T)Member(name);
    internal static T Call<T>(string name, params object[] args) => (T)Call(name, args);
    internal static object Call(string name, params object[] args) =>
        typeof(Plugin).GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(Plugin.Instance, args);
    private static object Member(string name)
    {
        const BindingFlags all = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        var t = typeof(Plugin);
        return t.GetProperty(name, all)?.GetValue(Plugin.Instance) ?? t.GetField(name, all)!.GetValue(Plugin.Instance);
    }

    internal static Life Life => Get<Life>("L");

    /// <summary>Walks up to a citizen, talks to them ("Talk") and clicks NewLife's dialog option of that id, if it is offered.</summary>
    internal static bool Talk(Human who, string dialog)
    {
        var want = Sod.Content.Dialogs.First(d => d.Id == dialog && d.Mod == Plugin.Instance.Mod);
        SharedTests.Hands.Use(who.interactable, "Talk");
        DialogButtonController option = null;
        foreach (var b in InteractionController.Instance.dialogOptions) if (b.option.preset == want.Preset) option = b;
        if (option == null) return false;
        option.OnPointerClick(null);
        return true;
    }

    /// <summary>Runs frames at about real speed until done holds (for what NewLife paces by the real clock).</summary>
    internal static bool Until(Func<bool> done, double seconds = 3)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end) { Game.Frames(1); Thread.Sleep(10); }
        return done();
    }

    /// <summary>Log lines and notifications since the mark.</summary>
    internal static int Mark() { lock (Game.Log) return Game.Log.Count; }
    internal static string Since(int mark) { lock (Game.Log) return string.Join("\n", Game.Log.Skip(mark)); }
}
