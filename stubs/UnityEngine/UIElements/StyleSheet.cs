// Stand-in for UnityEngine.UIElements (not Unity's code): only what the project calls.
// USS: StyleSheet parsed from .uss text; rules of simple selectors (Type, #name, .class,
// compounds like .a.b, descendant "A B" and child "A > B", :root/:disabled/:enabled/:focus;
// other pseudo-classes never match), weighed by specificity then order; custom properties and
// var(). The resolved style merges inline style (wins), matched rules and inheritance.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    public partial class StyleSheet : ScriptableObject
    {
        internal readonly List<UssSelector> m_Selectors = new List<UssSelector>();
        internal readonly Dictionary<string, List<UssSelector>> m_ByClass = new Dictionary<string, List<UssSelector>>();
        internal readonly Dictionary<string, List<UssSelector>> m_ById = new Dictionary<string, List<UssSelector>>();
        internal readonly Dictionary<string, List<UssSelector>> m_ByType = new Dictionary<string, List<UssSelector>>();
        internal readonly List<UssSelector> m_Universal = new List<UssSelector>();

        /// <summary>Stand-in entry point (used by Resources for a .uss file): a sheet holding the rules of the USS text.</summary>
        public static StyleSheet Parse(string uss)
        {
            StyleSheet sheet = CreateInstance<StyleSheet>();
            sheet.AddRules(uss);
            return sheet;
        }

        /// <summary>Adds the rules of USS text to this sheet (after the ones it holds).</summary>
        public void AddRules(string uss)
        {
            // Unity's StyleSheet has no public way to parse or add USS text at runtime, since its
            // rules come from imported .uss assets. This method and Parse exist only in this stub.
            string text = Regex.Replace(uss ?? "", @"/\*.*?\*/", "", RegexOptions.Singleline);
            int i = 0;
            while (i < text.Length)
            {
                int open = text.IndexOf('{', i);
                if (open < 0) break;
                int close = text.IndexOf('}', open);
                if (close < 0) close = text.Length;
                string header = text.Substring(i, open - i);
                int semi = header.LastIndexOf(';');     // drops "@import ...;" lines before the rule
                if (semi >= 0) header = header.Substring(semi + 1);
                header = header.Trim();
                string body = text.Substring(open + 1, close - open - 1);
                i = close + 1;
                if (header.Length == 0 || header.StartsWith("@")) continue;

                var decls = new List<KeyValuePair<string, string>>();
                foreach (string d in body.Split(';'))
                {
                    int colon = d.IndexOf(':');
                    if (colon <= 0) continue;
                    string value = Regex.Replace(d.Substring(colon + 1), @"\s*!important\s*$", "").Trim();
                    decls.Add(new KeyValuePair<string, string>(d.Substring(0, colon).Trim(), value));
                }
                foreach (string s in header.Split(','))
                {
                    UssSelector sel = UssSelector.Parse(s.Trim());
                    if (sel == null) continue;
                    sel.decls = decls;
                    sel.sheet = this;
                    sel.order = m_Selectors.Count;
                    m_Selectors.Add(sel);
                    UssPart last = sel.parts[sel.parts.Length - 1];
                    if (last.id != null) Index(m_ById, last.id, sel);
                    else if (last.classes.Count > 0) Index(m_ByClass, last.classes[0], sel);
                    else if (last.type != null) Index(m_ByType, last.type, sel);
                    else m_Universal.Add(sel);
                }
            }
            VisualElement.MatchChanged();
        }

        private static void Index(Dictionary<string, List<UssSelector>> map, string key, UssSelector sel)
        {
            if (!map.TryGetValue(key, out List<UssSelector> list)) map[key] = list = new List<UssSelector>();
            list.Add(sel);
        }
    }

    public partial class ThemeStyleSheet : StyleSheet { }

    internal sealed partial class UssPart
    {
        public string type, id;
        public readonly List<string> classes = new List<string>();
        public readonly List<string> pseudo = new List<string>();
        public bool childOfPrevious;
    }

    internal sealed partial class UssSelector
    {
        private static readonly Regex Token = new Regex(@"\G(?:(\*)|([#.:]{1,2})?([-\w]+)(\([^)]*\))?)");

        public UssPart[] parts;
        public int specificity, order;
        public StyleSheet sheet;
        public List<KeyValuePair<string, string>> decls;

        public static UssSelector Parse(string text)
        {
            var parts = new List<UssPart>();
            bool child = false;
            int spec = 0;
            foreach (string tok in text.Replace(">", " > ").Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                if (tok == ">") { child = true; continue; }
                var p = new UssPart { childOfPrevious = child && parts.Count > 0 };
                child = false;
                int at = 0;
                while (at < tok.Length)
                {
                    Match m = Token.Match(tok, at);
                    if (!m.Success || m.Length == 0) return null;
                    at += m.Length;
                    if (m.Groups[1].Success) continue;
                    string prefix = m.Groups[2].Value, word = m.Groups[3].Value;
                    if (prefix == "#") { p.id = word; spec += 100; }
                    else if (prefix == ".") { p.classes.Add(word); spec += 10; }
                    else if (prefix.StartsWith(":")) { p.pseudo.Add(word); spec += 10; }
                    else { p.type = word; spec += 1; }
                }
                parts.Add(p);
            }
            return parts.Count == 0 ? null : new UssSelector { parts = parts.ToArray(), specificity = spec };
        }

        public bool Matches(VisualElement e) => Match(e, parts.Length - 1);

        private bool Match(VisualElement e, int i)
        {
            if (!MatchPart(e, parts[i])) return false;
            if (i == 0) return true;
            if (parts[i].childOfPrevious) return e.hierarchy.parent != null && Match(e.hierarchy.parent, i - 1);
            for (VisualElement a = e.hierarchy.parent; a != null; a = a.hierarchy.parent)
                if (Match(a, i - 1)) return true;
            return false;
        }

        private bool MatchPart(VisualElement e, UssPart p)
        {
            if (p.type != null && p.type != e.GetType().Name) return false;
            if (p.id != null && p.id != e.name) return false;
            foreach (string c in p.classes) if (!e.ClassListContains(c)) return false;
            foreach (string ps in p.pseudo)
            {
                // Unity also matches :hover, :active, :checked and :selected from element state.
                // Here those names fall to false, so any rule using them never applies.
                bool ok = ps switch
                {
                    "root" => e.styleSheets.Contains(sheet),
                    "disabled" => !e.enabledInHierarchy,
                    "enabled" => e.enabledInHierarchy,
                    "focus" => e.panel?.focusController?.focusedElement == e,
                    _ => false
                };
                if (!ok) return false;
            }
            return true;
        }
    }

    public partial class VisualElement
    {
        private int m_ComputedVersion = -1;
        private Dictionary<string, string> m_Computed;

        /// <summary>The declarations of the matching USS rules (theme sheet, then sheets on ancestors, then own).</summary>
        internal Dictionary<string, string> ComputedSheetValues()
        {
            if (m_Computed != null && m_ComputedVersion == s_MatchVersion) return m_Computed;
            var sheets = new List<StyleSheet>();
            for (VisualElement a = this; a != null; a = a.m_HierarchyParent)
                if (a.m_StyleSheets != null)
                    for (int k = a.m_StyleSheets.Count - 1; k >= 0; k--) sheets.Insert(0, a.m_StyleSheets[k]);
            if (m_Panel is RuntimePanel rp && rp.settings != null && rp.settings.themeStyleSheet != null) sheets.Insert(0, rp.settings.themeStyleSheet);

            var hits = new List<(int spec, int sheet, int order, UssSelector sel)>();
            var seen = new HashSet<StyleSheet>();
            for (int s = 0; s < sheets.Count; s++)
            {
                StyleSheet sh = sheets[s];
                if (!seen.Add(sh)) continue;
                void Try(List<UssSelector> list)
                {
                    if (list == null) return;
                    foreach (UssSelector sel in list)
                        if (sel.Matches(this)) hits.Add((sel.specificity, s, sel.order, sel));
                }
                Try(sh.m_Universal);
                if (m_Name != null) { sh.m_ById.TryGetValue(m_Name, out List<UssSelector> l); Try(l); }
                { sh.m_ByType.TryGetValue(GetType().Name, out List<UssSelector> l); Try(l); }
                foreach (string c in m_Classes) { sh.m_ByClass.TryGetValue(c, out List<UssSelector> l); Try(l); }
            }
            hits.Sort((a, b) => a.spec != b.spec ? a.spec.CompareTo(b.spec) : a.sheet != b.sheet ? a.sheet.CompareTo(b.sheet) : a.order.CompareTo(b.order));
            var values = new Dictionary<string, string>();
            foreach (var h in hits)
                foreach (var d in h.sel.decls) values[d.Key] = d.Value;
            m_Computed = values;
            m_ComputedVersion = s_MatchVersion;
            return values;
        }
    }

    public partial interface IResolvedStyle
    {
        DisplayStyle display { get; }
        float opacity { get; }
        Color color { get; }
        Color backgroundColor { get; }
        Background backgroundImage { get; }
        float width { get; }
        float height { get; }
    }

    /// <summary>Inline style first, then the matched USS value, then (for inherited properties) the parent's.</summary>
    internal sealed partial class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement e;
        public ResolvedStyle(VisualElement e) { this.e = e; }

        public DisplayStyle display => Uss.Display(e);
        public float opacity => Uss.Float(e, "opacity", 1f);
        public Color color => Uss.Color(e, "color", Color.black, true);
        public Color backgroundColor => Uss.Color(e, "background-color", Color.clear, false);
        public Background backgroundImage => Uss.BackgroundImage(e);
        public float width => e.layout.width;
        public float height => e.layout.height;
    }

    /// <summary>Value lookup and USS value parsing for the resolved style and the plain layout.</summary>
    internal static partial class Uss
    {
        /// <summary>The set value of a property: the inline Style* value (keyword Undefined), or the USS text with var() replaced.</summary>
        internal static bool Raw(VisualElement e, string prop, out object value)
        {
            if (e.m_Style.values.TryGetValue(prop, out value))
            {
                if (((IStyleKeywordValue)value).keyword == StyleKeyword.Undefined) return true;
                value = ((IStyleKeywordValue)value).keyword.ToString().ToLowerInvariant();
                return true;
            }
            if (e.ComputedSheetValues().TryGetValue(prop, out string s))
            {
                value = s.Contains("var(") ? ReplaceVars(e, s) : s;
                return true;
            }
            value = null;
            return false;
        }

        private static string ReplaceVars(VisualElement e, string s) =>
            Regex.Replace(s, @"var\(\s*(--[-\w]+)\s*(?:,\s*([^)]*))?\)", m => FindVar(e, m.Groups[1].Value) ?? m.Groups[2].Value.Trim());

        private static string FindVar(VisualElement e, string name)
        {
            for (VisualElement a = e; a != null; a = a.hierarchy.parent)
                if (a.ComputedSheetValues().TryGetValue(name, out string v))
                    return v.Contains("var(") ? ReplaceVars(a, v) : v;
            return null;
        }

        /// <summary>Inline image, or a USS resource("path") / url("path") loaded as a Texture2D from Resources.</summary>
        internal static Background BackgroundImage(VisualElement e)
        {
            if (!Raw(e, "background-image", out object o)) return default;
            if (o is StyleBackground b) return b.value;
            // url() is treated here like resource(), as a path loaded through Resources. In Unity,
            // url() names an asset path that is resolved when the sheet is imported.
            Match m = Regex.Match((string)o, @"^(?:resource|url)\(\s*[""']?([^""')]+)[""']?\s*\)$");
            return m.Success ? Background.FromTexture2D(Resources.Load<Texture2D>(System.IO.Path.ChangeExtension(m.Groups[1].Value, null))) : default;
        }

        internal static DisplayStyle Display(VisualElement e)
        {
            if (!Raw(e, "display", out object o)) return DisplayStyle.Flex;
            if (o is StyleEnum<DisplayStyle> d) return d.value;
            return (string)o == "none" ? DisplayStyle.None : DisplayStyle.Flex;
        }

        internal static Visibility Visibility(VisualElement e)
        {
            for (VisualElement a = e; a != null; a = a.hierarchy.parent)
            {
                if (!Raw(a, "visibility", out object o)) continue;
                if (o is StyleEnum<Visibility> v) return v.value;
                if ((string)o == "hidden") return UIElements.Visibility.Hidden;
                if ((string)o == "visible") return UIElements.Visibility.Visible;
            }
            return UIElements.Visibility.Visible;
        }

        internal static float Float(VisualElement e, string prop, float def)
        {
            if (!Raw(e, prop, out object o)) return def;
            if (o is StyleFloat f) return f.value;
            return float.TryParse((o as string)?.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out float r)
                ? ((string)o).EndsWith("%") ? r / 100f : r : def;
        }

        internal static Color Color(VisualElement e, string prop, Color def, bool inherited)
        {
            for (VisualElement a = e; a != null; a = inherited ? a.hierarchy.parent : null)
            {
                if (!Raw(a, prop, out object o)) continue;
                if (o is StyleColor c) return c.value;
                if (ParseColor((string)o, out Color col)) return col;
                if (!inherited) break;
            }
            return def;
        }

        /// <summary>A length in px (percent of the given base); set tells whether the property is given.</summary>
        internal static float Length(VisualElement e, string prop, float percentBase, out bool set)
        {
            set = false;
            if (!Raw(e, prop, out object o)) return 0f;
            Length l;
            if (o is StyleLength sl) l = sl.value;
            else if (!ParseLength((string)o, out l)) return 0f;
            if (l.IsAuto()) return 0f;
            set = true;
            return l.unit == LengthUnit.Percent ? l.value * percentBase / 100f : l.value;
        }

        internal static bool ParseLength(string s, out Length l)
        {
            l = default;
            if (string.IsNullOrEmpty(s)) return false;
            s = s.Trim();
            if (s == "auto") { l = UIElements.Length.Auto(); return true; }
            LengthUnit unit = s.EndsWith("%") ? LengthUnit.Percent : LengthUnit.Pixel;
            string num = s.TrimEnd('%');
            if (num.EndsWith("px")) num = num.Substring(0, num.Length - 2);
            if (!float.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) return false;
            l = new Length(v, unit);
            return true;
        }

        /// <summary>
        /// Only these names are recognised. Unity's USS accepts the full set of CSS color keywords,
        /// so other names fail to parse here and fall back to the default.
        /// </summary>
        private static readonly Dictionary<string, Color> Named = new Dictionary<string, Color>
        {
            { "transparent", new Color(0, 0, 0, 0) }, { "clear", new Color(0, 0, 0, 0) }, { "white", new Color(1, 1, 1, 1) },
            { "black", new Color(0, 0, 0, 1) }, { "red", new Color(1, 0, 0, 1) }, { "green", new Color(0, 0.5f, 0, 1) },
            { "lime", new Color(0, 1, 0, 1) }, { "blue", new Color(0, 0, 1, 1) }, { "yellow", new Color(1, 1, 0, 1) },
            { "gray", new Color(0.5f, 0.5f, 0.5f, 1) }, { "grey", new Color(0.5f, 0.5f, 0.5f, 1) },
        };

        internal static bool ParseColor(string s, out Color c)
        {
            c = default;
            if (string.IsNullOrEmpty(s)) return false;
            s = s.Trim().ToLowerInvariant();
            if (Named.TryGetValue(s, out c)) return true;
            if (s.StartsWith("#"))
            {
                string h = s.Substring(1);
                if (h.Length == 3 || h.Length == 4) h = string.Concat(Array.ConvertAll(h.ToCharArray(), ch => new string(ch, 2)));
                if ((h.Length != 6 && h.Length != 8) || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
                if (h.Length == 6) v = (v << 8) | 0xFF;
                c = new Color((v >> 24 & 0xFF) / 255f, (v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
                return true;
            }
            Match m = Regex.Match(s, @"^rgba?\(([^)]*)\)$");
            if (!m.Success) return false;
            string[] p = m.Groups[1].Value.Split(',');
            if (p.Length < 3) return false;
            var f = new float[4] { 0, 0, 0, 1 };
            for (int k = 0; k < p.Length && k < 4; k++)
                if (!float.TryParse(p[k].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out f[k])) return false;
            c = new Color(f[0] / 255f, f[1] / 255f, f[2] / 255f, f[3]);
            return true;
        }

        /// <summary>Plain layout: left/top and width/height as given (px or % of the parent), else 0;
        /// with no width but both left and right given, the width between them (the same for height).
        /// A panel's root has the panel's size.</summary>
        internal static Rect Layout(VisualElement e)
        {
            // Unity computes layout with flexbox, stacking children and applying margins, padding,
            // borders and min or max sizes. This layout places each element on its own from the
            // offsets and sizes alone, so children overlap unless positioned.
            VisualElement p = e.hierarchy.parent;
            if (p == null && e.panel is RuntimePanel rp && rp.visualTree == e) { Vector2 s = rp.Size; return new Rect(0, 0, s.x, s.y); }
            Rect pr = p != null ? p.layout : new Rect(0, 0, 0, 0);
            float w = Length(e, "width", pr.width, out bool hasW), h = Length(e, "height", pr.height, out bool hasH);
            float x = Length(e, "left", pr.width, out bool hasL), y = Length(e, "top", pr.height, out bool hasT);
            float r = Length(e, "right", pr.width, out bool hasR), b = Length(e, "bottom", pr.height, out bool hasB);
            if (!hasW && hasL && hasR) w = Mathf.Max(0f, pr.width - x - r);
            if (!hasH && hasT && hasB) h = Mathf.Max(0f, pr.height - y - b);
            if (!hasL && hasR && hasW) x = pr.width - r - w;
            if (!hasT && hasB && hasH) y = pr.height - b - h;
            return new Rect(x, y, w, h);
        }

        /// <summary>Displayed up the hierarchy and not hidden.</summary>
        internal static bool IsShown(VisualElement e)
        {
            for (VisualElement a = e; a != null; a = a.hierarchy.parent)
                if (Display(a) == DisplayStyle.None) return false;
            return Visibility(e) == UIElements.Visibility.Visible;
        }
    }
}
