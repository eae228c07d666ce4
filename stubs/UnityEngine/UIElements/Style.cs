// Stand-in for part of the Unity engine (not the engine): UI Toolkit inline styles, their value types, and the resolved style.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperRight = 2, MiddleLeft = 3, MiddleRight = 5, LowerLeft = 6, LowerRight = 8 }
}

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum WhiteSpace { Normal, NoWrap }
    public enum TextOverflow { Clip, Ellipsis }
    public enum FlexDirection { Column, Row = 2, RowReverse }
    public enum TextGeneratorType { Standard }
    internal enum LengthUnit { Pixel, Percent }

    public struct Length
    {
        public float value { get; private set; }
        internal LengthUnit unit;
        public static Length Percent(float value) => new Length { value = value, unit = LengthUnit.Percent };
        public static implicit operator Length(float value) => new Length { value = value };
        /// <summary>In pixels, a percentage taken of <paramref name="whole"/>.</summary>
        internal float Of(float whole) => unit == LengthUnit.Percent ? value * whole / 100f : value;
    }

    public struct StyleLength
    {
        public Length value { get; private set; }
        public StyleKeyword keyword { get; private set; }
        public StyleLength(float v) : this() { value = v; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength { value = v };
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength { keyword = k };
    }

    public struct StyleFloat
    {
        internal float value;
        internal StyleKeyword keyword;
        public static implicit operator StyleFloat(float v) => new StyleFloat { value = v };
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat { keyword = k };
    }

    public struct StyleColor
    {
        public Color value { get; private set; }
        internal StyleKeyword keyword;
        public StyleColor(StyleKeyword keyword) : this() { this.keyword = keyword; }
        public static implicit operator StyleColor(Color v) => new StyleColor { value = v };
    }

    public struct StyleEnum<T> where T : struct, System.IConvertible
    {
        internal T value;
        public StyleKeyword keyword { get; private set; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T> { value = v };
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T> { keyword = k };
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.keyword == b.keyword && a.value.Equals(b.value);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);
        public override bool Equals(object o) => o is StyleEnum<T> other && this == other;
        public override int GetHashCode() => System.HashCode.Combine(keyword, value);
    }

    public struct Background
    {
        public Texture2D texture { get; private set; }
        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
        /// <summary>A render texture is only drawn, so it is not kept.</summary>
        public static Background FromRenderTexture(RenderTexture rt) => default;
    }

    public struct StyleBackground
    {
        internal Background value;
        public StyleBackground(Texture2D v) : this() { value = Background.FromTexture2D(v); }
        public StyleBackground(Background v) : this() { value = v; }
        /// <summary>
        /// Any keyword gives an empty background here, and no keyword is kept, whereas Unity's
        /// StyleBackground keeps the keyword it was given.
        /// </summary>
        public static implicit operator StyleBackground(StyleKeyword k) => default;
    }

    // Transforms and transitions only change what is drawn: they are taken and not kept.
    public struct Translate { public Translate(Length x, Length y) { } }

    public struct StyleTranslate
    {
        public static implicit operator StyleTranslate(Translate v) => default;
        public static implicit operator StyleTranslate(StyleKeyword k) => default;
    }

    public struct Scale { public Scale(Vector2 scale) { } }

    public struct StyleScale
    {
        public StyleScale(Vector2 v) : this() { }
        public static implicit operator StyleScale(Scale v) => default;
        public static implicit operator StyleScale(StyleKeyword k) => default;
    }

    public struct Angle
    {
        /// <summary>
        /// The value is not kept, so every Angle here carries nothing; Unity's Angle stores its
        /// value, in degrees unless a unit is given.
        /// </summary>
        public Angle(float value) { }
        public static implicit operator Angle(float value) => default;
    }

    public struct Rotate { public Rotate(Angle angle) { } }

    public struct StyleRotate
    {
        public static implicit operator StyleRotate(Rotate v) => default;
        public static implicit operator StyleRotate(StyleKeyword k) => default;
    }

    public struct TimeValue { public TimeValue(float value) { } }

    public struct StyleList<T>
    {
        /// <summary>
        /// The list is dropped, so nothing set through this reaches any style; Unity's StyleList
        /// keeps the given list.
        /// </summary>
        public StyleList(List<T> v) : this() { }
        public static implicit operator StyleList<T>(StyleKeyword k) => default;
    }

    /// <summary>The inline style: what the game set, read back as set; unset properties answer StyleKeyword.Null.</summary>
    public interface IStyle
    {
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleLength bottom { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength height { get; set; }
        StyleLength left { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength minWidth { get; set; }
        StyleFloat opacity { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength paddingTop { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength right { get; set; }
        StyleRotate rotate { get; set; }
        StyleScale scale { get; set; }
        StyleLength top { get; set; }
        StyleList<TimeValue> transitionDuration { get; set; }
        StyleTranslate translate { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleLength width { get; set; }
    }

    internal sealed class InlineStyle : IStyle
    {
        public StyleColor backgroundColor { get; set; } = new StyleColor(StyleKeyword.Null);
        public StyleBackground backgroundImage { get; set; } = StyleKeyword.Null;
        public StyleColor borderBottomColor { get; set; } = new StyleColor(StyleKeyword.Null);
        public StyleColor borderLeftColor { get; set; } = new StyleColor(StyleKeyword.Null);
        public StyleColor borderRightColor { get; set; } = new StyleColor(StyleKeyword.Null);
        public StyleColor borderTopColor { get; set; } = new StyleColor(StyleKeyword.Null);
        public StyleLength borderBottomLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomRightRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopRightRadius { get; set; } = StyleKeyword.Null;
        public StyleFloat borderBottomWidth { get; set; } = StyleKeyword.Null;
        public StyleLength bottom { get; set; } = StyleKeyword.Null;
        public StyleEnum<DisplayStyle> display { get; set; } = StyleKeyword.Null;
        public StyleFloat flexGrow { get; set; } = StyleKeyword.Null;
        public StyleFloat flexShrink { get; set; } = StyleKeyword.Null;
        public StyleLength fontSize { get; set; } = StyleKeyword.Null;
        public StyleLength height { get; set; } = StyleKeyword.Null;
        public StyleLength left { get; set; } = StyleKeyword.Null;
        public StyleLength marginBottom { get; set; } = StyleKeyword.Null;
        public StyleLength marginLeft { get; set; } = StyleKeyword.Null;
        public StyleLength marginRight { get; set; } = StyleKeyword.Null;
        public StyleLength marginTop { get; set; } = StyleKeyword.Null;
        public StyleLength maxWidth { get; set; } = StyleKeyword.Null;
        public StyleLength minHeight { get; set; } = StyleKeyword.Null;
        public StyleLength minWidth { get; set; } = StyleKeyword.Null;
        public StyleFloat opacity { get; set; } = StyleKeyword.Null;
        public StyleLength paddingBottom { get; set; } = StyleKeyword.Null;
        public StyleLength paddingTop { get; set; } = StyleKeyword.Null;
        public StyleEnum<Position> position { get; set; } = StyleKeyword.Null;
        public StyleLength right { get; set; } = StyleKeyword.Null;
        public StyleRotate rotate { get; set; } = StyleKeyword.Null;
        public StyleScale scale { get; set; } = StyleKeyword.Null;
        public StyleLength top { get; set; } = StyleKeyword.Null;
        public StyleList<TimeValue> transitionDuration { get; set; } = StyleKeyword.Null;
        public StyleTranslate translate { get; set; } = StyleKeyword.Null;
        public StyleColor unityBackgroundImageTintColor { get; set; } = new StyleColor(StyleKeyword.Null);
        public StyleEnum<Visibility> visibility { get; set; } = StyleKeyword.Null;
        public StyleEnum<WhiteSpace> whiteSpace { get; set; } = StyleKeyword.Null;
        public StyleLength width { get; set; } = StyleKeyword.Null;
    }

    /// <summary>
    /// The style as resolved: the inline value where one is set, else the inherited or initial value (no USS
    /// is applied). Sizes and positions come from the element's layout.
    /// </summary>
    public interface IResolvedStyle
    {
        Color backgroundColor { get; }
        Background backgroundImage { get; }
        float borderBottomWidth { get; }
        float borderLeftWidth { get; }
        float borderRightWidth { get; }
        float borderBottomLeftRadius { get; }
        float borderBottomRightRadius { get; }
        float borderTopLeftRadius { get; }
        float borderTopRightRadius { get; }
        float borderTopWidth { get; }
        float bottom { get; }
        Color color { get; }
        DisplayStyle display { get; }
        FlexDirection flexDirection { get; }
        float fontSize { get; }
        float height { get; }
        float left { get; }
        float marginBottom { get; }
        float opacity { get; }
        float paddingLeft { get; }
        float paddingRight { get; }
        Position position { get; }
        float right { get; }
        TextOverflow textOverflow { get; }
        float top { get; }
        TextAnchor unityTextAlign { get; }
        TextGeneratorType unityTextGenerator { get; }
        Visibility visibility { get; }
        WhiteSpace whiteSpace { get; }
        float width { get; }
    }

    internal sealed class ResolvedStyle : IResolvedStyle
    {
        readonly VisualElement e;
        internal ResolvedStyle(VisualElement e) { this.e = e; }
        IStyle S => e.style;
        float Parent(System.Func<VisualElement, float> size) => e.hierarchy.parent == null ? 0f : size(e.hierarchy.parent);
        static bool Set(StyleKeyword k) => k == StyleKeyword.Undefined;

        public Color backgroundColor => Set(S.backgroundColor.keyword) ? S.backgroundColor.value : Color.clear;
        public Background backgroundImage => S.backgroundImage.value;
        public float borderBottomWidth => Set(S.borderBottomWidth.keyword) ? S.borderBottomWidth.value : 0f;
        /// <summary>
        /// Fixed at 0 here whatever the element sets, as are the top border width and the left and
        /// right paddings below; Unity resolves all of these from the inline style and USS.
        /// </summary>
        public float borderLeftWidth => 0f;
        public float borderRightWidth => 0f;
        public float borderBottomLeftRadius => S.borderBottomLeftRadius.value.Of(e.layout.width);
        public float borderBottomRightRadius => S.borderBottomRightRadius.value.Of(e.layout.width);
        public float borderTopLeftRadius => S.borderTopLeftRadius.value.Of(e.layout.width);
        public float borderTopRightRadius => S.borderTopRightRadius.value.Of(e.layout.width);
        public float borderTopWidth => 0f;
        public float bottom => S.bottom.value.Of(Parent(p => p.layout.height));
        /// <summary>
        /// Always opaque black, the initial value, whatever is set here or on any parent; in Unity
        /// this property is resolved from inline style and USS and inherited down the tree.
        /// </summary>
        public Color color => new Color(0f, 0f, 0f, 1f);
        public DisplayStyle display => S.display.value;
        public FlexDirection flexDirection => FlexDirection.Column;
        public float height => e.layout.height;
        public float left => S.left.value.Of(Parent(p => p.layout.width));
        public float marginBottom => S.marginBottom.value.Of(Parent(p => p.layout.width));
        public float opacity => Set(S.opacity.keyword) ? S.opacity.value : 1f;
        public float paddingLeft => 0f;
        public float paddingRight => 0f;
        public Position position => S.position.value;
        public float right => S.right.value.Of(Parent(p => p.layout.width));
        /// <summary>
        /// Clip and UpperLeft, the initial values, are fixed here; Unity resolves text overflow and
        /// text alignment from the element's styles.
        /// </summary>
        public TextOverflow textOverflow => TextOverflow.Clip;
        public float top => S.top.value.Of(Parent(p => p.layout.height));
        public TextAnchor unityTextAlign => TextAnchor.UpperLeft;
        public TextGeneratorType unityTextGenerator => TextGeneratorType.Standard;
        public float width => e.layout.width;

        // Inherited properties: the nearest inline value up the tree, else the initial value.
        public float fontSize
        {
            get
            {
                for (var p = e; p != null; p = p.hierarchy.parent)
                    if (Set(p.style.fontSize.keyword)) return p.style.fontSize.value.value;
                return 12f;
            }
        }

        public Visibility visibility
        {
            get
            {
                for (var p = e; p != null; p = p.hierarchy.parent)
                    if (Set(p.style.visibility.keyword)) return p.style.visibility.value;
                return Visibility.Visible;
            }
        }

        public WhiteSpace whiteSpace
        {
            get
            {
                for (var p = e; p != null; p = p.hierarchy.parent)
                    if (Set(p.style.whiteSpace.keyword)) return p.style.whiteSpace.value;
                return WhiteSpace.Normal;
            }
        }
    }
}
