// Stand-in for the Unity engine (not the engine's code): UI Toolkit style values, inline style, resolved style.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.UIElements
{
    /// <summary>Undefined = a value is set; Null = nothing set (reads of an unset inline property give Null).</summary>
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum Overflow { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround }
    public enum BackgroundSizeType { Length, Cover, Contain }
    public enum BackgroundPositionKeyword { Center, Top, Bottom, Left, Right }

    internal interface IStyleValue<TSelf> { static abstract TSelf FromKeyword(StyleKeyword k); StyleKeyword keyword { get; } }

    public partial struct Length : IEquatable<Length>
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        internal StyleKeyword _kw;
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; _kw = StyleKeyword.Undefined; }
        public static Length Percent(float value) => new(value, LengthUnit.Percent);
        public static Length Auto() => new() { _kw = StyleKeyword.Auto };
        public static Length None() => new() { _kw = StyleKeyword.None };
        public bool IsAuto() => _kw == StyleKeyword.Auto;
        public bool IsNone() => _kw == StyleKeyword.None;
        public static implicit operator Length(float value) => new(value);
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public bool Equals(Length o) => value.Equals(o.value) && unit == o.unit && _kw == o._kw;
        public override bool Equals(object? o) => o is Length l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(value, unit, _kw);
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
        internal float Resolve(float parentSize) => unit == LengthUnit.Percent ? parentSize * value / 100f : value;
    }

    public partial struct StyleLength : IStyleValue<StyleLength>, IEquatable<StyleLength>
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = v._kw; }
        public StyleLength(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        static StyleLength IStyleValue<StyleLength>.FromKeyword(StyleKeyword k) => new(k);
        public static implicit operator StyleLength(float v) => new(v);
        public static implicit operator StyleLength(Length v) => new(v);
        public static implicit operator StyleLength(StyleKeyword k) => new(k);
        public static bool operator ==(StyleLength a, StyleLength b) => a.Equals(b);
        public static bool operator !=(StyleLength a, StyleLength b) => !a.Equals(b);
        public bool Equals(StyleLength o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object? o) => o is StyleLength s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public partial struct StyleFloat : IStyleValue<StyleFloat>, IEquatable<StyleFloat>
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword keyword) { value = 0; this.keyword = keyword; }
        static StyleFloat IStyleValue<StyleFloat>.FromKeyword(StyleKeyword k) => new(k);
        public static implicit operator StyleFloat(float v) => new(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new(k);
        public static bool operator ==(StyleFloat a, StyleFloat b) => a.Equals(b);
        public static bool operator !=(StyleFloat a, StyleFloat b) => !a.Equals(b);
        public bool Equals(StyleFloat o) => keyword == o.keyword && value.Equals(o.value);
        public override bool Equals(object? o) => o is StyleFloat s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public partial struct StyleColor : IStyleValue<StyleColor>, IEquatable<StyleColor>
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword keyword) { value = Color.clear; this.keyword = keyword; }
        static StyleColor IStyleValue<StyleColor>.FromKeyword(StyleKeyword k) => new(k);
        public static implicit operator StyleColor(Color v) => new(v);
        public static implicit operator StyleColor(StyleKeyword k) => new(k);
        public static bool operator ==(StyleColor a, StyleColor b) => a.Equals(b);
        public static bool operator !=(StyleColor a, StyleColor b) => !a.Equals(b);
        public static bool operator ==(StyleColor a, Color b) => a.keyword == StyleKeyword.Undefined && a.value == b;
        public static bool operator !=(StyleColor a, Color b) => !(a == b);
        public bool Equals(StyleColor o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object? o) => o is StyleColor s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public partial struct StyleEnum<T> : IStyleValue<StyleEnum<T>>, IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        static StyleEnum<T> IStyleValue<StyleEnum<T>>.FromKeyword(StyleKeyword k) => new(k);
        public static implicit operator StyleEnum<T>(T v) => new(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new(k);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
        public bool Equals(StyleEnum<T> o) => keyword == o.keyword && EqualityComparer<T>.Default.Equals(value, o.value);
        public override bool Equals(object? o) => o is StyleEnum<T> s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString()! : keyword.ToString();
    }

    public partial struct Scale : IEquatable<Scale>
    {
        public Vector3 value { get; set; }
        public Scale(Vector2 scale) { value = new Vector3(scale.x, scale.y, 1); }
        public Scale(Vector3 scale) { value = scale; }
        public static Scale None() => new(Vector3.one);
        public bool Equals(Scale o) => value == o.value;
        public override bool Equals(object? o) => o is Scale s && Equals(s);
        public override int GetHashCode() => value.GetHashCode();
    }

    public partial struct StyleScale : IStyleValue<StyleScale>, IEquatable<StyleScale>
    {
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(Vector2 v) : this(new Scale(v)) { }
        public StyleScale(StyleKeyword keyword) { value = Scale.None(); this.keyword = keyword; }
        static StyleScale IStyleValue<StyleScale>.FromKeyword(StyleKeyword k) => new(k);
        public static implicit operator StyleScale(Scale v) => new(v);
        public static implicit operator StyleScale(Vector2 v) => new(v);
        public static implicit operator StyleScale(StyleKeyword k) => new(k);
        public bool Equals(StyleScale o) => keyword == o.keyword && value.Equals(o.value);
        public override bool Equals(object? o) => o is StyleScale s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public partial struct TransformOrigin : IEquatable<TransformOrigin>
    {
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
        public TransformOrigin(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
        public TransformOrigin(Length x, Length y) : this(x, y, 0) { }
        public static TransformOrigin Initial() => new(Length.Percent(50), Length.Percent(50), 0);
        public bool Equals(TransformOrigin o) => x == o.x && y == o.y && z.Equals(o.z);
    }

    public partial struct StyleTransformOrigin : IStyleValue<StyleTransformOrigin>
    {
        public TransformOrigin value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTransformOrigin(TransformOrigin v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTransformOrigin(StyleKeyword keyword) { value = TransformOrigin.Initial(); this.keyword = keyword; }
        static StyleTransformOrigin IStyleValue<StyleTransformOrigin>.FromKeyword(StyleKeyword k) => new(k);
        public static implicit operator StyleTransformOrigin(TransformOrigin v) => new(v);
        public static implicit operator StyleTransformOrigin(StyleKeyword k) => new(k);
    }

    public partial struct Background : IEquatable<Background>
    {
        public Texture2D? texture { get; set; }
        public Sprite? sprite { get; set; }
        public RenderTexture? renderTexture { get; set; }
        public VectorImage? vectorImage { get; set; }
        public static Background FromTexture2D(Texture2D t) => new() { texture = t };
        public static implicit operator Background(Texture2D t) => FromTexture2D(t);
        public static bool operator ==(Background a, Background b) => a.Equals(b);
        public static bool operator !=(Background a, Background b) => !a.Equals(b);
        public bool Equals(Background o) => texture == o.texture && sprite == o.sprite && renderTexture == o.renderTexture && vectorImage == o.vectorImage;
        public override bool Equals(object? o) => o is Background b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(texture, sprite, renderTexture, vectorImage);
    }

    public partial struct StyleBackground : IStyleValue<StyleBackground>
    {
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        static StyleBackground IStyleValue<StyleBackground>.FromKeyword(StyleKeyword k) => new(k);
        public static implicit operator StyleBackground(Background v) => new(v);
        public static implicit operator StyleBackground(Texture2D v) => new(v);
        public static implicit operator StyleBackground(StyleKeyword k) => new(k);
    }

    public partial struct BackgroundSize
    {
        public BackgroundSizeType sizeType { get; set; }
        public Length x { get; set; }
        public Length y { get; set; }
        public BackgroundSize(BackgroundSizeType sizeType) { this.sizeType = sizeType; x = Length.Auto(); y = Length.Auto(); }
        public BackgroundSize(Length x, Length y) { sizeType = BackgroundSizeType.Length; this.x = x; this.y = y; }
    }

    public partial struct StyleBackgroundSize : IStyleValue<StyleBackgroundSize>
    {
        public BackgroundSize value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackgroundSize(BackgroundSize v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundSize(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        static StyleBackgroundSize IStyleValue<StyleBackgroundSize>.FromKeyword(StyleKeyword k) => new(k);
        public static implicit operator StyleBackgroundSize(BackgroundSize v) => new(v);
        public static implicit operator StyleBackgroundSize(StyleKeyword k) => new(k);
    }

    public partial struct BackgroundPosition
    {
        public BackgroundPositionKeyword keyword { get; set; }
        public Length offset { get; set; }
        public BackgroundPosition(BackgroundPositionKeyword keyword) : this(keyword, 0) { }
        public BackgroundPosition(BackgroundPositionKeyword keyword, Length offset) { this.keyword = keyword; this.offset = offset; }
    }

    public partial struct StyleBackgroundPosition : IStyleValue<StyleBackgroundPosition>
    {
        public BackgroundPosition value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackgroundPosition(BackgroundPosition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundPosition(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        static StyleBackgroundPosition IStyleValue<StyleBackgroundPosition>.FromKeyword(StyleKeyword k) => new(k);
        public static implicit operator StyleBackgroundPosition(BackgroundPosition v) => new(v);
        public static implicit operator StyleBackgroundPosition(StyleKeyword k) => new(k);
    }

    public partial interface IStyle
    {
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength minWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength maxHeight { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength fontSize { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleFloat opacity { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleScale scale { get; set; }
        StyleTransformOrigin transformOrigin { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleBackgroundSize backgroundSize { get; set; }
        StyleBackgroundPosition backgroundPositionX { get; set; }
    }

    /// <summary>An element's inline style: holds what was written; an unset property reads as keyword Null.</summary>
    internal sealed partial class InlineStyle : IStyle
    {
        private readonly Dictionary<string, object> _values = new();

        private T G<T>([CallerMemberName] string p = "") where T : struct, IStyleValue<T> =>
            _values.TryGetValue(p, out var v) ? (T)v : T.FromKeyword(StyleKeyword.Null);
        private void S<T>(T value, [CallerMemberName] string p = "") where T : struct, IStyleValue<T>
        {
            bool had = _values.TryGetValue(p, out var old);
            if (value.keyword == StyleKeyword.Null ? !had : had && old.Equals(value)) return;
            if (value.keyword == StyleKeyword.Null) _values.Remove(p); else _values[p] = value;
            // Each change that is not a no-op bumps the static VisualElement.s_layoutVersion, one
            // counter shared by every element, whereas Unity marks only the owning element's style
            // as changed.
            VisualElement.s_layoutVersion++;
        }

        public StyleLength width { get => G<StyleLength>(); set => S(value); }
        public StyleLength height { get => G<StyleLength>(); set => S(value); }
        public StyleLength minWidth { get => G<StyleLength>(); set => S(value); }
        public StyleLength minHeight { get => G<StyleLength>(); set => S(value); }
        public StyleLength maxWidth { get => G<StyleLength>(); set => S(value); }
        public StyleLength maxHeight { get => G<StyleLength>(); set => S(value); }
        public StyleLength left { get => G<StyleLength>(); set => S(value); }
        public StyleLength top { get => G<StyleLength>(); set => S(value); }
        public StyleLength right { get => G<StyleLength>(); set => S(value); }
        public StyleLength bottom { get => G<StyleLength>(); set => S(value); }
        public StyleLength marginLeft { get => G<StyleLength>(); set => S(value); }
        public StyleLength marginTop { get => G<StyleLength>(); set => S(value); }
        public StyleLength marginRight { get => G<StyleLength>(); set => S(value); }
        public StyleLength marginBottom { get => G<StyleLength>(); set => S(value); }
        public StyleLength paddingLeft { get => G<StyleLength>(); set => S(value); }
        public StyleLength paddingTop { get => G<StyleLength>(); set => S(value); }
        public StyleLength paddingRight { get => G<StyleLength>(); set => S(value); }
        public StyleLength paddingBottom { get => G<StyleLength>(); set => S(value); }
        public StyleLength fontSize { get => G<StyleLength>(); set => S(value); }
        public StyleFloat flexGrow { get => G<StyleFloat>(); set => S(value); }
        public StyleFloat flexShrink { get => G<StyleFloat>(); set => S(value); }
        public StyleFloat opacity { get => G<StyleFloat>(); set => S(value); }
        public StyleColor color { get => G<StyleColor>(); set => S(value); }
        public StyleColor backgroundColor { get => G<StyleColor>(); set => S(value); }
        public StyleEnum<DisplayStyle> display { get => G<StyleEnum<DisplayStyle>>(); set => S(value); }
        public StyleEnum<Visibility> visibility { get => G<StyleEnum<Visibility>>(); set => S(value); }
        public StyleEnum<Position> position { get => G<StyleEnum<Position>>(); set => S(value); }
        public StyleEnum<Overflow> overflow { get => G<StyleEnum<Overflow>>(); set => S(value); }
        public StyleEnum<WhiteSpace> whiteSpace { get => G<StyleEnum<WhiteSpace>>(); set => S(value); }
        public StyleEnum<FlexDirection> flexDirection { get => G<StyleEnum<FlexDirection>>(); set => S(value); }
        public StyleEnum<Align> alignItems { get => G<StyleEnum<Align>>(); set => S(value); }
        public StyleEnum<Align> alignSelf { get => G<StyleEnum<Align>>(); set => S(value); }
        public StyleEnum<Justify> justifyContent { get => G<StyleEnum<Justify>>(); set => S(value); }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get => G<StyleEnum<FontStyle>>(); set => S(value); }
        public StyleScale scale { get => G<StyleScale>(); set => S(value); }
        public StyleTransformOrigin transformOrigin { get => G<StyleTransformOrigin>(); set => S(value); }
        public StyleBackground backgroundImage { get => G<StyleBackground>(); set => S(value); }
        public StyleBackgroundSize backgroundSize { get => G<StyleBackgroundSize>(); set => S(value); }
        public StyleBackgroundPosition backgroundPositionX { get => G<StyleBackgroundPosition>(); set => S(value); }
    }

    public partial interface IResolvedStyle
    {
        DisplayStyle display { get; }
        Visibility visibility { get; }
        Position position { get; }
        float left { get; }
        float top { get; }
        float right { get; }
        float bottom { get; }
        float width { get; }
        float height { get; }
        float opacity { get; }
        float flexGrow { get; }
        float flexShrink { get; }
        float fontSize { get; }
        Color color { get; }
        Color backgroundColor { get; }
        Background backgroundImage { get; }
        Scale scale { get; }
        FlexDirection flexDirection { get; }
    }

    /// <summary>The computed style: the inline value where set, else the default; sizes from the layout.</summary>
    internal sealed partial class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement _e;
        internal ResolvedStyle(VisualElement e) { _e = e; }
        /// <summary>
        /// Only the element's inline style is read here, so stylesheet (USS) rules never reach
        /// these values, unlike Unity, where resolvedStyle also reflects matching stylesheet rules.
        /// </summary>
        private IStyle S => _e.style;
        private static T E<T>(StyleEnum<T> s, T def) where T : struct, IConvertible => s.keyword == StyleKeyword.Undefined ? s.value : def;
        private float F(StyleFloat s, float def) => s.keyword == StyleKeyword.Undefined ? s.value : def;
        private float L(StyleLength s, float parent) => s.keyword == StyleKeyword.Undefined ? s.value.Resolve(parent) : float.NaN;
        private float ParentW => _e.parent?.layout.width ?? Screen.width;
        private float ParentH => _e.parent?.layout.height ?? Screen.height;

        public DisplayStyle display => E(S.display, DisplayStyle.Flex);
        public Visibility visibility => E(S.visibility, _e.parent?.resolvedStyle.visibility ?? Visibility.Visible);
        public Position position => E(S.position, Position.Relative);
        public float left => _e.layout.x;
        public float top => _e.layout.y;
        public float right => ParentW - _e.layout.xMax;
        public float bottom => ParentH - _e.layout.yMax;
        public float width => _e.layout.width;
        public float height => _e.layout.height;
        public float opacity => F(S.opacity, 1f);
        public float flexGrow => F(S.flexGrow, 0f);
        public float flexShrink => F(S.flexShrink, 1f);
        public float fontSize { get { float v = L(S.fontSize, _e.parent?.resolvedStyle.fontSize ?? 12f); return float.IsNaN(v) ? _e.parent?.resolvedStyle.fontSize ?? 12f : v; } }
        public Color color => S.color.keyword == StyleKeyword.Undefined ? S.color.value : _e.parent?.resolvedStyle.color ?? Color.black;
        public Color backgroundColor => S.backgroundColor.keyword == StyleKeyword.Undefined ? S.backgroundColor.value : Color.clear;
        public Background backgroundImage => S.backgroundImage.keyword == StyleKeyword.Undefined ? S.backgroundImage.value : default;
        public Scale scale => S.scale.keyword == StyleKeyword.Undefined ? S.scale.value : Scale.None();
        public FlexDirection flexDirection => E(S.flexDirection, FlexDirection.Column);
    }
}
