using SodApi;
using UnityEngine;

namespace SharedTests;

/// <summary>What a player does to a thing in the stand-in game: walks up to it, faces it, presses the key an action is
/// shown on (the interaction keys: E primary, F secondary, Q alternative), clicks a button. Shared by the test projects.</summary>
internal static class Hands
{
    private static readonly (InteractablePreset.InteractionKey Slot, KeyCode Key)[] Keys =
        { (InteractablePreset.InteractionKey.Primary, KeyCode.E), (InteractablePreset.InteractionKey.Secondary, KeyCode.F), (InteractablePreset.InteractionKey.Alternative, KeyCode.Q) };

    internal static void Frames(int n)
    {
        for (int i = 0; i < n; i++) StandInGame.Frame(1f / 60f);
    }

    /// <summary>Stands on a node next to the thing, in its place, facing it, until the game shows it as looked at (from
    /// another side when someone stands in the way).</summary>
    internal static void Face(Interactable target)
    {
        Human who = target.isActor?.TryCast<Human>();
        NewNode node = who != null ? who.currentNode : target.node;
        Vector3 at = who != null ? who.transform.position : target.wPos;
        foreach (NewRoom r in node.gameLocation.rooms)
            foreach (NewNode n in r.nodes)
            {
                Vector3 to = at - n.position; to.y = 0f;
                if (to.magnitude <= 1f || to.magnitude >= 2f) continue;
                Sod.Player.Teleport(n.position, Quaternion.LookRotation(to));
                Frames(2);
                if (InteractionController.Instance.currentLookingAtInteractable?.interactable == target) return;
            }
        Assert.Fail($"the player does not get to look at {target.GetName()} (looks at {InteractionController.Instance.currentLookingAtInteractable?.interactable?.GetName()} at {InteractionController.Instance.currentLookingAtInteractable?.transform.position}, target at {(who != null ? who.transform.position : target.wPos)})");
    }

    /// <summary>Faces the thing and presses the key the action is shown on; a long one runs to the end of its bar. False
    /// when the action is not shown there, or shown struck through (blocked).</summary>
    internal static bool Do(ModAction action, Interactable target)
    {
        Face(target);
        foreach (var (slot, key) in Keys)
            if (target.currentActions.TryGetValue(slot, out var s) && s.enabled && s.currentAction?.action?.name == "sodapi:" + action.Key)
            {
                if (s.overrideInteractionName != null) return false;
                Press(key);
                // Long actions run on the wall clock.
                for (var end = DateTime.UtcNow.AddSeconds(20); action.IsRunning && DateTime.UtcNow < end; Thread.Sleep(5)) Frames(1);
                Frames(2);
                return true;
            }
        return false;
    }

    /// <summary>Presses a key for one frame, then lets go.</summary>
    internal static void Press(KeyCode key)
    {
        StandIn.Press(key);
        Frames(1);
        StandIn.Release(key);
        Frames(2);
    }

    /// <summary>Faces the thing and presses the key of its own (the game's) action of that name.</summary>
    internal static void Use(Interactable target, string interaction)
    {
        Face(target);
        foreach (var (slot, key) in Keys)
            if (target.currentActions.TryGetValue(slot, out var s) && s.enabled && s.currentAction?.interactionName == interaction) { Press(key); return; }
        Assert.Fail($"{target.GetName()} shows no \"{interaction}\"");
    }

    /// <summary>Points the mouse at the button under the root whose label starts with the text and clicks it: where it is on
    /// the screen, or on the computer the player uses (whose screen fills the view) where it is on the computer's screen.</summary>
    internal static void Click(GameObject root, string label)
    {
        var text = root.GetComponentsInChildren<TMPro.TextMeshProUGUI>().First(t => t.text.StartsWith(label));
        var corners = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(4);
        text.transform.parent.GetComponent<RectTransform>().GetWorldCorners(corners);
        Vector3 at = (corners[0] + corners[2]) / 2f;
        var pc = text.GetComponentInParent<ComputerController>();
        if (pc != null)
        {
            Rect screen = pc.osCanvas.GetComponent<RectTransform>().rect;
            Vector3 on = pc.osCanvas.transform.InverseTransformPoint(at);
            at = new Vector3((on.x - screen.xMin) / screen.width * Screen.width, (on.y - screen.yMin) / screen.height * Screen.height, 0f);
        }
        Input.mousePosition = at;
        Frames(1);   // the pointer moves there, then the click
        Press(KeyCode.Mouse0);
    }
}
