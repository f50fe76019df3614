// Stand-in for UnityEngine.UIElements (not Unity's code): only what the project calls.
// Style value types, keywords and enums used by inline styles and resolved styles.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Unity's StyleKeyword also has Auto (2) and Initial (4). This stub leaves both out, and None
    /// keeps Unity's value 3.
    /// </summary>
    public enum StyleKeyword { Undefined, Null, None = 3 }
    public enum LengthUnit { Pixel, Percent }
    /// <summary>
    /// Unity also defines Gradian, Radian and Turn. This stub has only Degree, so every Angle here
    /// is in degrees.
    /// </summary>
    public enum AngleUnit { Degree }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Row = 2 }
    public enum Wrap { Wrap = 1 }
    public enum Align { Center = 2 }
    public enum Justify { Center = 1 }
    public enum Repeat { Repeat = 3 }
    public enum BackgroundSizeType { Length }
    public enum PickingMode { Position, Ignore }

    public partial struct Length : IEquatable<Length>
    {
        public float value;
        public LengthUnit unit;
        internal bool auto;
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; auto = false; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static Length Auto() => new Length { auto = true };
        public bool IsAuto() => auto;
        public static implicit operator Length(float value) => new Length(value);
        public bool Equals(Length o) => value == o.value && unit == o.unit && auto == o.auto;
        public override bool Equals(object o) => o is Length l && Equals(l);
        public override int GetHashCode() => value.GetHashCode() ^ (int)unit;
        public override string ToString() => auto ? "auto" : unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    public partial struct Angle : IEquatable<Angle>
    {
        public float value;
        public AngleUnit unit;
        public Angle(float value) : this(value, AngleUnit.Degree) { }
        public Angle(float value, AngleUnit unit) { this.value = value; this.unit = unit; }
        public static Angle Degrees(float value) => new Angle(value, AngleUnit.Degree);
        public static implicit operator Angle(float value) => new Angle(value);
        public bool Equals(Angle o) => value == o.value && unit == o.unit;
        public override bool Equals(object o) => o is Angle a && Equals(a);
        public override int GetHashCode() => value.GetHashCode() ^ (int)unit;
    }

    public partial struct Translate
    {
        public Length x, y;
        public float z;
        public Translate(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
        public Translate(Length x, Length y) : this(x, y, 0f) { }
    }

    public partial struct Rotate
    {
        public Angle angle;
        public Vector3 axis;
        public Rotate(Angle angle) { this.angle = angle; axis = new Vector3(0, 0, 1); }
    }

    public partial struct Scale
    {
        public Vector3 value;
        public Scale(Vector3 scale) { value = scale; }
    }

    public partial struct TransformOrigin
    {
        public Length x, y;
        public float z;
        public TransformOrigin(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
        public TransformOrigin(Length x, Length y) : this(x, y, 0f) { }
    }

    public partial struct BackgroundRepeat
    {
        public Repeat x, y;
        public BackgroundRepeat(Repeat repeatX, Repeat repeatY) { x = repeatX; y = repeatY; }
    }

    public partial struct BackgroundSize
    {
        public BackgroundSizeType sizeType;
        public Length x, y;
        public BackgroundSize(Length sizeX, Length sizeY) { sizeType = BackgroundSizeType.Length; x = sizeX; y = sizeY; }
    }

    /// <summary>What an element's background image shows (one of the sources, or none).</summary>
    public partial struct Background : IEquatable<Background>
    {
        /// <summary>
        /// Unity's Background also holds a vector image. This stub has no field for one, so only
        /// these three sources take part in Equals and GetHashCode.
        /// </summary>
        public Texture2D texture;
        public Sprite sprite;
        public RenderTexture renderTexture;
        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
        public static Background FromRenderTexture(RenderTexture rt) => new Background { renderTexture = rt };
        public bool Equals(Background o) => ReferenceEquals(texture, o.texture) && ReferenceEquals(sprite, o.sprite) && ReferenceEquals(renderTexture, o.renderTexture);
        public override bool Equals(object o) => o is Background b && Equals(b);
        public override int GetHashCode() => (texture?.GetHashCode() ?? 0) ^ (sprite?.GetHashCode() ?? 0) ^ (renderTexture?.GetHashCode() ?? 0);
    }

    /// <summary>Common shape of the Style* values: a value or a keyword.</summary>
    public partial interface IStyleValue<T> : IStyleKeywordValue { }

    /// <summary>Stand-in helper: the keyword part of any Style* value.</summary>
    public partial interface IStyleKeywordValue
    {
        StyleKeyword keyword { get; set; }
    }

    public partial struct StyleLength : IStyleValue<Length>
    {
        /// <summary>
        /// In Unity every Style type converts implicitly from a StyleKeyword. This stub gives that
        /// conversion only to StyleColor and StyleBackground, so for StyleLength and the rest the
        /// keyword property has to be set instead.
        /// </summary>
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString();
        public static bool operator ==(StyleLength a, StyleLength b) => a.keyword == b.keyword && EqualityComparer<Length>.Default.Equals(a.value, b.value);
        public static bool operator !=(StyleLength a, StyleLength b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleLength o && this == o;
        public override int GetHashCode() => keyword.GetHashCode() ^ value.GetHashCode();
    }

    public partial struct StyleFloat : IStyleValue<float>
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static bool operator ==(StyleFloat a, StyleFloat b) => a.keyword == b.keyword && EqualityComparer<float>.Default.Equals(a.value, b.value);
        public static bool operator !=(StyleFloat a, StyleFloat b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleFloat o && this == o;
        public override int GetHashCode() => keyword.GetHashCode() ^ value.GetHashCode();
    }

    public partial struct StyleColor : IStyleValue<Color>
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static bool operator ==(StyleColor a, StyleColor b) => a.keyword == b.keyword && EqualityComparer<Color>.Default.Equals(a.value, b.value);
        public static bool operator !=(StyleColor a, StyleColor b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleColor o && this == o;
        public override int GetHashCode() => keyword.GetHashCode() ^ value.GetHashCode();
    }

    public partial struct StyleEnum<T> : IStyleValue<T> where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.keyword == b.keyword && EqualityComparer<T>.Default.Equals(a.value, b.value);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleEnum<T> o && this == o;
        public override int GetHashCode() => keyword.GetHashCode() ^ value.GetHashCode();
    }

    public partial struct StyleBackground : IStyleValue<Background>
    {
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static bool operator ==(StyleBackground a, StyleBackground b) => a.keyword == b.keyword && EqualityComparer<Background>.Default.Equals(a.value, b.value);
        public static bool operator !=(StyleBackground a, StyleBackground b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleBackground o && this == o;
        public override int GetHashCode() => keyword.GetHashCode() ^ value.GetHashCode();
    }

    public partial struct StyleTranslate : IStyleValue<Translate>
    {
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public static bool operator ==(StyleTranslate a, StyleTranslate b) => a.keyword == b.keyword && EqualityComparer<Translate>.Default.Equals(a.value, b.value);
        public static bool operator !=(StyleTranslate a, StyleTranslate b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleTranslate o && this == o;
        public override int GetHashCode() => keyword.GetHashCode() ^ value.GetHashCode();
    }

    public partial struct StyleRotate : IStyleValue<Rotate>
    {
        public Rotate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
        public static bool operator ==(StyleRotate a, StyleRotate b) => a.keyword == b.keyword && EqualityComparer<Rotate>.Default.Equals(a.value, b.value);
        public static bool operator !=(StyleRotate a, StyleRotate b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleRotate o && this == o;
        public override int GetHashCode() => keyword.GetHashCode() ^ value.GetHashCode();
    }

    public partial struct StyleScale : IStyleValue<Scale>
    {
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }
        /// <summary>
        /// Unity converts a Scale implicitly to StyleScale, but this stub has no such conversion,
        /// so a StyleScale must be built with this constructor.
        /// </summary>
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public static bool operator ==(StyleScale a, StyleScale b) => a.keyword == b.keyword && EqualityComparer<Scale>.Default.Equals(a.value, b.value);
        public static bool operator !=(StyleScale a, StyleScale b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleScale o && this == o;
        public override int GetHashCode() => keyword.GetHashCode() ^ value.GetHashCode();
    }

    public partial struct StyleTransformOrigin : IStyleValue<TransformOrigin>
    {
        public TransformOrigin value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTransformOrigin(TransformOrigin v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleTransformOrigin(TransformOrigin v) => new StyleTransformOrigin(v);
        public static bool operator ==(StyleTransformOrigin a, StyleTransformOrigin b) => a.keyword == b.keyword && EqualityComparer<TransformOrigin>.Default.Equals(a.value, b.value);
        public static bool operator !=(StyleTransformOrigin a, StyleTransformOrigin b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleTransformOrigin o && this == o;
        public override int GetHashCode() => keyword.GetHashCode() ^ value.GetHashCode();
    }

    public partial struct StyleBackgroundRepeat : IStyleValue<BackgroundRepeat>
    {
        public BackgroundRepeat value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackgroundRepeat(BackgroundRepeat v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleBackgroundRepeat(BackgroundRepeat v) => new StyleBackgroundRepeat(v);
        public static bool operator ==(StyleBackgroundRepeat a, StyleBackgroundRepeat b) => a.keyword == b.keyword && EqualityComparer<BackgroundRepeat>.Default.Equals(a.value, b.value);
        public static bool operator !=(StyleBackgroundRepeat a, StyleBackgroundRepeat b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleBackgroundRepeat o && this == o;
        public override int GetHashCode() => keyword.GetHashCode() ^ value.GetHashCode();
    }

    public partial struct StyleBackgroundSize : IStyleValue<BackgroundSize>
    {
        public BackgroundSize value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackgroundSize(BackgroundSize v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleBackgroundSize(BackgroundSize v) => new StyleBackgroundSize(v);
        public static bool operator ==(StyleBackgroundSize a, StyleBackgroundSize b) => a.keyword == b.keyword && EqualityComparer<BackgroundSize>.Default.Equals(a.value, b.value);
        public static bool operator !=(StyleBackgroundSize a, StyleBackgroundSize b) => !(a == b);
        public override bool Equals(object obj) => obj is StyleBackgroundSize o && this == o;
        public override int GetHashCode() => keyword.GetHashCode() ^ value.GetHashCode();
    }
}
