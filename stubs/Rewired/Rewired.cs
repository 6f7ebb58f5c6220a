// Stand-in for Rewired (Rewired_Core): players, their controller maps and the bindings in them. A binding is a
// keyboard key for a named action; a player's button is down when an enabled binding's key is.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Rewired
{
    public static class ReInput
    {
        /// <summary>
        /// Always true; Rewired reports ready only after its input manager has initialized.
        /// </summary>
        public static bool isReady => true;
    }

    public class ActionElementMap : Il2CppSystem.Object
    {
        public string actionDescriptiveName { get; set; }
        public KeyCode keyCode { get; set; }
        public bool enabled { get; set; } = true;
    }

    public class ControllerMap : Il2CppSystem.Object
    {
        public List<ActionElementMap> AllMaps { get; } = new List<ActionElementMap>();
        public Il2CppReferenceArray<ActionElementMap> GetElementMapsWithAction(string actionName)
            => AllMaps.Where(m => m.actionDescriptiveName == actionName).ToArray();
    }

    public class Player : Il2CppSystem.Object
    {
        public sealed class ControllerHelper : Il2CppSystem.Object
        {
            public sealed class MapHelper : Il2CppSystem.Object
            {
                private readonly List<ControllerMap> _maps = new List<ControllerMap>();
                public void AddMap(ControllerMap map) => _maps.Add(map);
                public void GetAllMaps(Il2CppSystem.Collections.Generic.List<ControllerMap> results) { foreach (var m in _maps) results.Add(m); }
                /// <summary>
                /// Every added map counts; only a binding's own enabled flag is checked, with no
                /// per-map enabled state.
                /// </summary>
                internal IEnumerable<ActionElementMap> Bindings(string action) => _maps.SelectMany(m => m.AllMaps).Where(b => b.enabled && b.actionDescriptiveName == action);
            }

            public MapHelper maps { get; } = new MapHelper();
        }

        public ControllerHelper controllers { get; } = new ControllerHelper();
        public bool GetButton(string actionName) => controllers.maps.Bindings(actionName).Any(b => Input.GetKey(b.keyCode));
        public bool GetButtonDown(string actionName) => controllers.maps.Bindings(actionName).Any(b => Input.GetKeyDown(b.keyCode));
    }
}

namespace Rewired.Utils
{
    internal static class NamespaceMarker { }
}

namespace Rewired.Demos
{
    public class SimpleControlRemappingSOD : MonoBehaviour
    {
        public SimpleControlRemappingSOD() { }
        public SimpleControlRemappingSOD(IntPtr pointer) : base(pointer) { }
        public static SimpleControlRemappingSOD Instance { get; set; }
        public bool listeningForRemap { get; set; }
    }
}
