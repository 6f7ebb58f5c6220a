// Stand-in for TextMeshPro (Unity.TextMeshPro): text components, font assets and their enums. Text is kept, not drawn.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026,
        BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3 }

    public abstract class TMP_Asset : ScriptableObject
    {
        protected TMP_Asset() { }
        protected TMP_Asset(IntPtr pointer) : base(pointer) { }
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public TMP_FontAsset() { }
        public TMP_FontAsset(IntPtr pointer) : base(pointer) { }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        protected TMP_Text() { }
        protected TMP_Text(IntPtr pointer) : base(pointer) { }
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public virtual Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public Vector4 margin { get; set; }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }

        // Measuring needs the font's glyph metrics, which the stand-in does not have.
        public Vector2 GetPreferredValues(string text) => throw new NotSupportedException("TMP_Text.GetPreferredValues: no font metrics in the stand-in.");
    }

    public class TextMeshProUGUI : TMP_Text
    {
        public TextMeshProUGUI() { }
        public TextMeshProUGUI(IntPtr pointer) : base(pointer) { }
    }

    public class TMP_InputField : Selectable
    {
        public TMP_InputField() { }
        public TMP_InputField(IntPtr pointer) : base(pointer) { }
        /// <summary>
        /// A plain stored string: setting it sends no onValueChanged event, as TextMeshPro's setter
        /// does.
        /// </summary>
        public string text { get; set; } = "";
    }

    public class TMP_Dropdown : Selectable
    {
        public TMP_Dropdown() { }
        public TMP_Dropdown(IntPtr pointer) : base(pointer) { }
        /// <summary>
        /// Stored as given, with no clamping to the options and no change event, so this setter and
        /// SetValueWithoutNotify act alike here.
        /// </summary>
        public int value { get; set; }
        public void SetValueWithoutNotify(int input) => value = input;
    }
}

// The namespace newer interop gives these types; imported by the callers with nothing used from it.
namespace Il2CppTMPro
{
    internal static class NamespaceMarker { }
}
