/*
 * Translates Chinese source UI text into the chosen language using a tab-separated table loaded
 * from Resources. Init runs lazily on first use: it reads the saved setting, resolves "auto" from
 * the system language and loads the table. Add splits each entry into an exact phrase or a
 * template with numbered holes, compiled into a whole-string regex and a position-anchored prefix
 * regex. T caches results; Translate tries an exact match, then trimmed text, then whole
 * templates, then each line, and finally Segment's sentence-by-sentence scan. Template arguments
 * are translated recursively. SetLanguage and Reload rebuild the tables, bump Version and raise
 * Changed.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Game.Core
{
    public static class Loc
    {
        /// <summary>
        /// Codes and Names are parallel arrays; index 0 means follow the system, and index 1 is the
        /// source language, which is returned untranslated.
        /// </summary>
        public static readonly string[] Codes = { "auto", "zh-CN", "zh-TW", "en", "ja" };
        public static readonly string[] Names = { "跟随系统", "简体中文", "繁體中文", "English", "日本語" };

        /// <summary>
        /// SaveGame key holding the chosen entry of Codes.
        /// </summary>
        const string SaveKey = "lang";

        /// <summary>
        /// setting is what the player picked and may be "auto"; lang is the concrete code it
        /// resolves to.
        /// </summary>
        static string setting = "auto";
        static string lang = "zh-CN";
        public static string Setting { get { Init(); return setting; } }
        public static string Lang { get { Init(); return lang; } }
        /// <summary>
        /// When true, T returns every input unchanged.
        /// </summary>
        public static bool IsSource => Lang == Loc.Codes[1];

        /// <summary>
        /// Incremented after each table reload so holders of translated text can tell it is stale.
        /// </summary>
        public static int Version { get; private set; }

        public static event System.Action Changed;

        static bool inited;

        // ── 整句（无占位符）精确匹配 ──
        static readonly Dictionary<string, string> exact = new Dictionary<string, string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Exact keys grouped by first character so Segment can find candidates at any position;
        /// Load sorts each list longest first.
        /// </summary>
        static readonly Dictionary<char, List<string>> exactByFirst = new Dictionary<char, List<string>>();

        sealed class Tpl
        {
            public string key, target;
            public Regex full, prefix;   // full：整句匹配；prefix：从位置0起的前缀匹配（分句用，捕获组与 full 一致）
            /// <summary>
            /// lits are the literal pieces around the holes, so n holes give n+1 pieces, possibly
            /// empty; litLen is their total length and serves as the specificity order.
            /// </summary>
            public string[] lits;
            public int litLen;
            public bool startsWithHole;
        }
        // 含占位符的模板 / 带「句子」占位{N}（捕获组自匹配到句号止）：
        static readonly Dictionary<char, List<Tpl>> tplByFirst = new Dictionary<char, List<Tpl>>();
        /// <summary>
        /// Templates with an empty first literal cannot be indexed by first character, so MatchFull
        /// tries them after the indexed list.
        /// </summary>
        static readonly List<Tpl> tplHoleFirst = new List<Tpl>();

        /// <summary>
        /// Only characters in U+3400–U+9FFF count, so "OK 123" returns false and skips translation.
        /// </summary>
        static bool HasHan(string s)
        {
            foreach (char c in s) if (c >= '\u3400' && c <= '\u9fff') return true;
            return false;
        }

        /// <summary>翻译一段 UI 文本。key 格式：{0}、{1}… 为参数占位符。整句模板中的参数会递归翻译。</summary>
        static readonly Dictionary<string, string> cache = new Dictionary<string, string>(System.StringComparer.Ordinal);

        /// <summary>
        /// Results are cached by input; the source language and strings with no Han characters
        /// return the same instance.
        /// </summary>
        public static string T(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            Init();
            if (lang == Loc.Codes[1]) return s;
            if (!HasHan(s)) return s;
            if (cache.TryGetValue(s, out var hit)) return hit;
            var r = Translate(s, 0);
            // Past 6000 entries the whole cache is emptied, not trimmed, before the new result is
            // stored.
            if (cache.Count > 6000) cache.Clear();
            cache[s] = r;
            return r;
        }

        /// <summary>
        /// If formatting the translated pattern throws, for example because it names an index
        /// beyond args, the source pattern is formatted instead.
        /// </summary>
        public static string F(string zhFormat, params object[] args)
        {
            var f = T(zhFormat);
            try { return string.Format(CultureInfo.InvariantCulture, f, args); }
            catch { return string.Format(CultureInfo.InvariantCulture, zhFormat, args); }
        }

        /// <summary>
        /// depth counts nested argument and line translations; past 3 the text is returned as is,
        /// which bounds recursion on self-referencing templates.
        /// </summary>
        static string Translate(string s, int depth)
        {
            if (exact.TryGetValue(s, out var t)) return t;
            if (!HasHan(s) || depth > 3) return s;

            // 首尾空白留原样。
            var core = s.Trim();
            // Example: "  开始 " translates "开始" at the same depth and keeps the surrounding spaces;
            // IndexOf finds the core right after the leading whitespace.
            if (core.Length != s.Length && core.Length > 0)
            {
                int start = s.IndexOf(core, System.StringComparison.Ordinal);
                var c = Translate(core, depth);
                return c != core ? s.Substring(0, start) + c + s.Substring(start + core.Length) : s;
            }

            var whole = MatchFull(s, depth);
            if (whole != null) return whole;

            // 段落：逐行翻译（Rule 行会含 \n）。
            if (s.IndexOf('\n') >= 0)
            {
                // Each line goes through the full pipeline at depth+1, and the original instance
                // is returned if no line changed.
                var lines = s.Split('\n');
                bool changed = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    var x = Translate(lines[i], depth + 1);
                    if (!ReferenceEquals(x, lines[i]) && x != lines[i]) changed = true;
                    lines[i] = x;
                }
                return changed ? string.Join("\n", lines) : s;
            }

            return Segment(s, depth);
        }

        /// <summary>
        /// Returns null when no template matches the whole string.
        /// </summary>
        static string MatchFull(string s, int depth)
        {
            List<Tpl> list = null;
            if (s.Length > 0) tplByFirst.TryGetValue(s[0], out list);
            var r = TryList(list, s, depth);
            if (r != null) return r;
            return TryList(tplHoleFirst, s, depth);
        }

        static string TryList(List<Tpl> l, string s, int depth)
        {
            if (l == null) return null;
            foreach (var t in l)
            {
                // Each hole needs at least one character, so a template whose literals already
                // fill the string cannot match.
                if (t.litLen >= s.Length) continue;
                bool ok = true;
                // Cheap pre-check: every non-empty literal must occur somewhere before the regex
                // is run.
                foreach (var lit in t.lits) if (lit.Length > 0 && s.IndexOf(lit, System.StringComparison.Ordinal) < 0) { ok = false; break; }
                if (!ok) continue;
                // Lists are sorted by litLen descending, so the first success is the most specific
                // template.
                var m = t.full.Match(s);
                if (m.Success) return Fill(t.target, m, depth);
            }
            return null;
        }

        /// <summary>
        /// Walks the target: "{{" and "}}" emit single braces, and "{n}" becomes capture group n+1
        /// translated at depth+1, since group 0 is the whole match. Braces with a non-numeric or
        /// out-of-range index are copied as text.
        /// </summary>
        static string Fill(string target, Match m, int depth)
        {
            var sb = new StringBuilder(target.Length + 16);
            for (int i = 0; i < target.Length; i++)
            {
                char c = target[i];
                if (c == '{' && i + 1 < target.Length && target[i + 1] == '{') { sb.Append('{'); i++; continue; }
                if (c == '}' && i + 1 < target.Length && target[i + 1] == '}') { sb.Append('}'); i++; continue; }
                if (c == '{')
                {
                    int end = target.IndexOf('}', i);
                    if (end > i && int.TryParse(target.Substring(i + 1, end - i - 1), out int n) && n + 1 < m.Groups.Count)
                    {
                        var part = Translate(m.Groups[n + 1].Value, depth + 1);
                        // English only: lowercases an argument that lands mid-sentence.
                        if (lang == Loc.Codes[3]) part = MidSentence(sb, part);
                        sb.Append(part);
                        i = end; continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        // 专有名词开头的词（首字母大写保留）
        static readonly string[] Proper = { "Earth", "Christmas", "Lunar", "Mid-Autumn", "Lantern", "New Year", "Google", "Pomodoro", "Monstera", "I ", "I'", "Quadrantids", "Lyrids", "Eta ", "Southern Delta", "Perseids", "Draconids", "Orionids", "Leonids", "Geminids", "Ursids", "Lesson", "Chapter", "Week", "Day ", "JLPT" };

        /// <summary>
        /// 英文模式下，若本参数前面是「小写字母 + 空格」（即它嵌在一个句子的中间），
        /// 就把本参数的「大写开头 + 带小写词」改成小写开头（"Stand"→"stand"，"Rest"→"take a moment to rest"—不动，因为第二个字母大写就说明可能是专名；
        /// 判据只动 "Stand"/"Miku"/"The" 这类大写 + 小写词伊开头的）。
        /// 首字母缩写（GPM、GTD、BPM 等）与专名（Miku、Google、Earth…）保持原样。
        /// </summary>
        static string MidSentence(StringBuilder sb, string arg)
        {
            // Only a capital followed by a lowercase letter qualifies, so acronyms such as "GPM"
            // are never changed.
            if (arg.Length < 2 || !char.IsUpper(arg[0]) || !char.IsLower(arg[1])) return arg;
            // 往回找掏 sb 最后一个非空格字符
            int p = sb.Length - 1;
            while (p >= 0 && sb[p] == ' ') p--;
            if (p < 0) return arg;                    // 开头
            // A preceding sentence end, opening quote, dash or newline means the argument starts a
            // sentence, so it keeps its capital.
            if (".!?:\"“(—…~～\n".IndexOf(sb[p]) >= 0) return arg;   // 原句本就从这儿开始
            foreach (var pn in Proper) if (arg.StartsWith(pn, System.StringComparison.Ordinal)) return arg;
            return char.ToLowerInvariant(arg[0]) + arg.Substring(1);
        }

        /// <summary>
        /// 兜底：句子级逐句翻译。Unity 一个 Text/TMP 短语常常把多句拼一起（"收获五枚。十七位朋友在互动。//己编辑于四月二十七号。" 多行），
        /// 按「句号/叹号/问号/换行」切出一句，单独查表（带占位模板的自匹配到句末，如「储存笔记至今九十二次。」），命中就译。
        /// </summary>
        const string SentenceEnd = "。！？!?～…\n";   // 句末/分句点
        /// <summary>
        /// Closing brackets and quotes right after a sentence end stay in the same piece.
        /// </summary>
        const string Closers = "」』）)”’";           // 紧贴句号的关闭符都带上，别独立成段
        /// <summary>
        /// At each position, candidates starting with that character are tried and the longest one
        /// ending on a sentence boundary wins; unmatched stretches are kept sentence by sentence.
        /// </summary>
        static string Segment(string s, int depth)
        {
            var outs = new System.Collections.Generic.List<string>();
            int i = 0; bool any = false;
            while (i < s.Length)
            {
                int matched = 0; string repl = null;
                // 整句精确表
                if (exactByFirst.TryGetValue(s[i], out var candsE))
                {
                    foreach (var key in candsE)
                    {
                        // The first key that fits, matches and ends on a boundary wins, because
                        // keys are sorted longest first.
                        if (key.Length > s.Length - i || key.Length <= matched) continue;
                        if (string.CompareOrdinal(s, i, key, 0, key.Length) != 0) continue;
                        if (!EndsSentence(s, i + key.Length)) continue;
                        matched = key.Length; repl = exact[key]; break;
                    }
                }
                // 带参数的模板：从本句首行前缀匹配（捕获组自匹配到句末——所以「储存笔记至今{0}次。」也能命中）
                if (tplByFirst.TryGetValue(s[i], out var candsT))
                {
                    // There is no break here: every template is tried, and a longer anchored match
                    // replaces the current one, including an exact match.
                    foreach (var t in candsT)
                    {
                        if (t.litLen <= matched) continue;
                        // The \G anchor ties the match to position i, and Index is checked as
                        // well.
                        var p = t.prefix.Match(s, i);
                        if (!p.Success || p.Index != i || p.Length <= matched) continue;
                        if (!EndsSentence(s, i + p.Length)) continue;
                        matched = p.Length; repl = Fill(t.target, p, depth);
                    }
                }
                if (matched > 0) { outs.Add(repl); i += matched; any = true; continue; }
                // 没匹上：截出本句（换行/句号类/关闭符一起吃）原样留
                int stop = i;
                while (stop < s.Length && SentenceEnd.IndexOf(s[stop]) < 0) stop++;
                while (stop < s.Length && (SentenceEnd.IndexOf(s[stop]) >= 0 || Closers.IndexOf(s[stop]) >= 0)) stop++;     // 紧贴的关闭符并入
                if (stop == i) stop = i + 1;
                var seg = s.Substring(i, stop - i);
                // The leftover sentence is tried as a whole template, including hole-first ones;
                // if none matches it is kept verbatim.
                var sub = depth < 3 ? MatchFull(seg, depth + 1) : null;
                if (sub != null) any = true;
                outs.Add(sub ?? seg);
                i = stop;
            }
            // If no piece was translated, the original instance is returned.
            if (!any) return s;
            // English pieces need separating spaces; other languages are joined as is.
            if (lang != Loc.Codes[3]) return string.Concat(outs);
            // 英文：句与句之间补空格（跳过已有空格、跳过以中文标点开头的句子）
            var sb = new System.Text.StringBuilder();
            foreach (var o in outs)
            {
                if (o.Length == 0) continue;
                // No space is added when either side already has whitespace or the next piece
                // starts with closing punctuation.
                if (sb.Length > 0 && !char.IsWhiteSpace(sb[sb.Length - 1]) && !char.IsWhiteSpace(o[0])
                    && ".,!?~)…:;”’".IndexOf(o[0]) < 0) sb.Append(' ');
                sb.Append(o);
            }
            return sb.ToString();
        }

        /// <summary>
        /// end is exclusive: a match counts if it reaches the end of the string or its own last
        /// character is a sentence end or closer. Key "开始" inside "开始吧。" therefore fails.
        /// </summary>
        static bool EndsSentence(string s, int end)
        {
            if (end >= s.Length) return true;
            char c = s[end - 1];
            return SentenceEnd.IndexOf(c) >= 0 || Closers.IndexOf(c) >= 0;
        }

        /// <summary>
        /// inited is set first; a failed read or an unknown saved code falls back to "auto".
        /// </summary>
        static void Init()
        {
            if (inited) return;
            inited = true;
            try { setting = SaveGame.GetString(SaveKey, "auto"); } catch { setting = "auto"; }
            if (System.Array.IndexOf(Codes, setting) < 0) setting = "auto";
            lang = Resolve(setting);
            Load();
        }

        /// <summary>
        /// Plain and simplified Chinese map to Codes[1], traditional to Codes[2], Japanese to
        /// Codes[4], and every other system language to English.
        /// </summary>
        static string Resolve(string s)
        {
            if (s != "auto") return s;
            switch (Application.systemLanguage)
            {
                case SystemLanguage.ChineseSimplified:
                case SystemLanguage.Chinese: return Loc.Codes[1];
                case SystemLanguage.ChineseTraditional: return Loc.Codes[2];
                case SystemLanguage.Japanese: return Loc.Codes[4];
                default: return Loc.Codes[3];
            }
        }

        /// <summary>
        /// Unknown codes become "auto" and save failures are ignored. If the resolved language is
        /// unchanged, for example "auto" to its own resolution, the setting is saved but nothing
        /// reloads or fires.
        /// </summary>
        public static void SetLanguage(string code)
        {
            Init();
            if (System.Array.IndexOf(Codes, code) < 0) code = "auto";
            setting = code;
            try { SaveGame.SetString(SaveKey, code); SaveGame.Flush(false); } catch { }
            var prev = lang;
            lang = Resolve(code);
            if (lang == prev) return;
            Load();
            Version++;
            Changed?.Invoke();
        }

        /// <summary>
        /// Clears every table and the cache; the source language stays empty. Lines are
        /// "key&lt;TAB&gt;value" split at the first tab; blank lines, lines starting with '#',
        /// lines with no tab or with the tab first, and empty values are skipped.
        /// </summary>
        static void Load()
        {
            exact.Clear(); exactByFirst.Clear(); tplByFirst.Clear(); tplHoleFirst.Clear(); cache.Clear();
            if (lang == Loc.Codes[1]) return;
            var ta = Resources.Load<TextAsset>("Loc/" + lang);
            if (ta == null) { Debug.LogWarning("[Loc] 没有语言表：" + lang); return; }
            int n = 0;
            foreach (var raw in ta.text.Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                if (line.Length == 0 || line[0] == '#') continue;
                int tab = line.IndexOf('\t');
                if (tab <= 0) continue;
                var k = Unescape(line.Substring(0, tab));
                var v = Unescape(line.Substring(tab + 1));
                if (v.Length == 0) continue;
                Add(k, v); n++;
            }
            // 长句优先（避免「智识的森江」抢在「智识的森江，{0}。」之前）
            foreach (var kv in exactByFirst) kv.Value.Sort((a, b) => b.Length.CompareTo(a.Length));
            // Sorting templates by literal length puts the more specific ones first for TryList
            // and Segment.
            foreach (var kv in tplByFirst) kv.Value.Sort((a, b) => b.litLen.CompareTo(a.litLen));
            tplHoleFirst.Sort((a, b) => b.litLen.CompareTo(a.litLen));
        }

        /// <summary>
        /// Handles only \n, \t and \\, and returns the input untouched when it has no backslash.
        /// </summary>
        static string Unescape(string s) => s.IndexOf('\\') < 0 ? s : s.Replace("\\n", "\n").Replace("\\t", "\t").Replace("\\\\", "\\");

        /// <summary>
        /// Example: "储存笔记至今{0}次。" gives lits ["储存笔记至今", "次。"], litLen 8 and full pattern
        /// ^储存笔记至今(.+?)次。$; a key without holes becomes an exact entry.
        /// </summary>
        static void Add(string key, string val)
        {
            var lits = new List<string>();
            var sb = new StringBuilder();
            bool hasHole = false, starts = false;
            for (int i = 0; i < key.Length; i++)
            {
                char c = key[i];
                if (c == '{' && i + 1 < key.Length && key[i + 1] == '{') { sb.Append('{'); i++; continue; }
                if (c == '}' && i + 1 < key.Length && key[i + 1] == '}') { sb.Append('}'); i++; continue; }
                if (c == '{')
                {
                    int end = key.IndexOf('}', i);
                    // Only numeric braces are holes, so "{name}" stays literal. The number is
                    // discarded: Fill's {n} refers to the n-th hole in key order, not the number
                    // written in the key.
                    if (end > i && int.TryParse(key.Substring(i + 1, end - i - 1), out _))
                    {
                        if (i == 0) starts = true;
                        lits.Add(sb.ToString()); sb.Clear();
                        hasHole = true;
                        i = end; continue;
                    }
                }
                sb.Append(c);
            }
            lits.Add(sb.ToString());
            if (!hasHole)
            {
                var c0 = lits[0]; exact[c0] = val;
                if (c0.Length > 0)
                {
                    if (!exactByFirst.TryGetValue(c0[0], out var l)) exactByFirst[c0[0]] = l = new List<string>();
                    l.Add(c0);
                }
                return;
            }
            var t = new Tpl { key = key, target = val, lits = lits.ToArray(), startsWithHole = starts };
            var fullPat = new StringBuilder("^"); var prefPat = new StringBuilder(@"\G");   // 捕获组顺序保持一致
            for (int i = 0; i < lits.Count; i++)
            {
                t.litLen += lits[i].Length;
                fullPat.Append(Regex.Escape(lits[i])); prefPat.Append(Regex.Escape(lits[i]));
                if (i < lits.Count - 1)
                {
                    // Whole-string holes may span newlines because of Singleline; prefix holes
                    // never cross a newline.
                    fullPat.Append("(.+?)");
                    // When the key ends in a hole, that prefix capture runs greedily to the next
                    // sentence end or newline.
                    bool last = i == lits.Count - 2 && lits[lits.Count - 1].Length == 0;   // 「… {0}。」→ 参数自匹配到句末
                    prefPat.Append(last ? @"([^。！？!?\n]+)" : @"([^\n]+?)");
                }
            }
            fullPat.Append("$");
            t.full = new Regex(fullPat.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant);
            t.prefix = new Regex(prefPat.ToString(), RegexOptions.CultureInvariant);
            // Segment's position scan only consults tplByFirst; hole-first templates are reached
            // through MatchFull.
            if (starts || lits[0].Length == 0) { tplHoleFirst.Add(t); return; }
            if (!tplByFirst.TryGetValue(lits[0][0], out var tl)) tplByFirst[lits[0][0]] = tl = new List<Tpl>();
            tl.Add(t);
        }

        /// <summary>编辑上次保存的翻译表之后，可在运行时重读（可选）。</summary>
        public static void Reload()
        {
            // Always reloads the current table and notifies, even when nothing changed.
            Init();
            Load();
            Version++;
            Changed?.Invoke();
        }
    }
}
