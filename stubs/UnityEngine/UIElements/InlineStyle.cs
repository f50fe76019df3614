// Stand-in for UnityEngine.UIElements (not Unity's code): only what the project calls.
// IStyle: an element's inline style. Values are kept by USS property name so that the resolved
// style can weigh them against the loaded USS sheets (inline wins).
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public partial interface IStyle
    {
        /// <summary>
        /// Only some of Unity's IStyle properties are declared here, and Unity's IStyle has many
        /// more, such as flexGrow and the other margins and paddings.
        /// </summary>
        StyleEnum<Align> alignItems { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleBackgroundRepeat backgroundRepeat { get; set; }
        StyleBackgroundSize backgroundSize { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleLength bottom { get; set; }
        StyleColor color { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength height { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleLength left { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginTop { get; set; }
        StyleFloat opacity { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength right { get; set; }
        StyleRotate rotate { get; set; }
        StyleScale scale { get; set; }
        StyleLength top { get; set; }
        StyleTransformOrigin transformOrigin { get; set; }
        StyleTranslate translate { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleLength width { get; set; }
    }

    internal sealed partial class InlineStyle : IStyle
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal T Get<T>(string key) where T : struct
        {
            if (values.TryGetValue(key, out object v)) return (T)v;
            object d = default(T);
            ((IStyleKeywordValue)d).keyword = StyleKeyword.Null;
            return (T)d;
        }

        private void Set<T>(string key, T v) where T : struct
        {
            // This stub only stores or removes the dictionary entry, unlike Unity, where setting
            // an inline style also marks the element so its style and layout are recomputed.
            if (((IStyleKeywordValue)v).keyword == StyleKeyword.Null) values.Remove(key);
            else values[key] = v;
        }

        public StyleEnum<Align> alignItems { get => Get<StyleEnum<Align>>("align-items"); set => Set("align-items", value); }
        public StyleColor backgroundColor { get => Get<StyleColor>("background-color"); set => Set("background-color", value); }
        public StyleBackground backgroundImage { get => Get<StyleBackground>("background-image"); set => Set("background-image", value); }
        public StyleBackgroundRepeat backgroundRepeat { get => Get<StyleBackgroundRepeat>("background-repeat"); set => Set("background-repeat", value); }
        public StyleBackgroundSize backgroundSize { get => Get<StyleBackgroundSize>("background-size"); set => Set("background-size", value); }
        public StyleColor borderBottomColor { get => Get<StyleColor>("border-bottom-color"); set => Set("border-bottom-color", value); }
        public StyleLength borderBottomLeftRadius { get => Get<StyleLength>("border-bottom-left-radius"); set => Set("border-bottom-left-radius", value); }
        public StyleLength borderBottomRightRadius { get => Get<StyleLength>("border-bottom-right-radius"); set => Set("border-bottom-right-radius", value); }
        public StyleFloat borderBottomWidth { get => Get<StyleFloat>("border-bottom-width"); set => Set("border-bottom-width", value); }
        public StyleColor borderLeftColor { get => Get<StyleColor>("border-left-color"); set => Set("border-left-color", value); }
        public StyleFloat borderLeftWidth { get => Get<StyleFloat>("border-left-width"); set => Set("border-left-width", value); }
        public StyleColor borderRightColor { get => Get<StyleColor>("border-right-color"); set => Set("border-right-color", value); }
        public StyleFloat borderRightWidth { get => Get<StyleFloat>("border-right-width"); set => Set("border-right-width", value); }
        public StyleColor borderTopColor { get => Get<StyleColor>("border-top-color"); set => Set("border-top-color", value); }
        public StyleLength borderTopLeftRadius { get => Get<StyleLength>("border-top-left-radius"); set => Set("border-top-left-radius", value); }
        public StyleLength borderTopRightRadius { get => Get<StyleLength>("border-top-right-radius"); set => Set("border-top-right-radius", value); }
        public StyleFloat borderTopWidth { get => Get<StyleFloat>("border-top-width"); set => Set("border-top-width", value); }
        public StyleLength bottom { get => Get<StyleLength>("bottom"); set => Set("bottom", value); }
        public StyleColor color { get => Get<StyleColor>("color"); set => Set("color", value); }
        public StyleEnum<DisplayStyle> display { get => Get<StyleEnum<DisplayStyle>>("display"); set => Set("display", value); }
        public StyleEnum<FlexDirection> flexDirection { get => Get<StyleEnum<FlexDirection>>("flex-direction"); set => Set("flex-direction", value); }
        public StyleEnum<Wrap> flexWrap { get => Get<StyleEnum<Wrap>>("flex-wrap"); set => Set("flex-wrap", value); }
        public StyleLength fontSize { get => Get<StyleLength>("font-size"); set => Set("font-size", value); }
        public StyleLength height { get => Get<StyleLength>("height"); set => Set("height", value); }
        public StyleEnum<Justify> justifyContent { get => Get<StyleEnum<Justify>>("justify-content"); set => Set("justify-content", value); }
        public StyleLength left { get => Get<StyleLength>("left"); set => Set("left", value); }
        public StyleLength marginLeft { get => Get<StyleLength>("margin-left"); set => Set("margin-left", value); }
        public StyleLength marginTop { get => Get<StyleLength>("margin-top"); set => Set("margin-top", value); }
        public StyleFloat opacity { get => Get<StyleFloat>("opacity"); set => Set("opacity", value); }
        public StyleLength paddingLeft { get => Get<StyleLength>("padding-left"); set => Set("padding-left", value); }
        public StyleLength paddingRight { get => Get<StyleLength>("padding-right"); set => Set("padding-right", value); }
        public StyleLength paddingTop { get => Get<StyleLength>("padding-top"); set => Set("padding-top", value); }
        public StyleEnum<Position> position { get => Get<StyleEnum<Position>>("position"); set => Set("position", value); }
        public StyleLength right { get => Get<StyleLength>("right"); set => Set("right", value); }
        public StyleRotate rotate { get => Get<StyleRotate>("rotate"); set => Set("rotate", value); }
        public StyleScale scale { get => Get<StyleScale>("scale"); set => Set("scale", value); }
        public StyleLength top { get => Get<StyleLength>("top"); set => Set("top", value); }
        public StyleTransformOrigin transformOrigin { get => Get<StyleTransformOrigin>("transform-origin"); set => Set("transform-origin", value); }
        public StyleTranslate translate { get => Get<StyleTranslate>("translate"); set => Set("translate", value); }
        public StyleColor unityBackgroundImageTintColor { get => Get<StyleColor>("-unity-background-image-tint-color"); set => Set("-unity-background-image-tint-color", value); }
        public StyleLength width { get => Get<StyleLength>("width"); set => Set("width", value); }
    }
}
