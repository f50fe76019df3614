/*
 * Finds script lines inside arbitrary text and returns their voice ids in order. On the first
 * Match call, a JSON index is loaded once. Plain entries become whitespace-free strings sorted
 * longest first, and template entries become regexes whose placeholders match any text. Match
 * walks the normalized input, takes the longest entry that starts at each position, and skips one
 * character when nothing fits.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Game.Presentation.Audio
{
    /// <summary>把文本里的片段按剧本台词匹配（空白无关）；把 "…{city}…" 这类含变量的条目编译成正则，
    /// 这样就可以在固定句式里夹实时填入的变量。</summary>
    internal static class VoiceIndex
    {
        /// <summary>
        /// Field names must match the JSON keys, because JsonUtility fills public fields by name.
        /// </summary>
        [System.Serializable] class Item { public string id; public string zh; public bool template; }
        [System.Serializable] class Root { public Item[] items; }

        private static readonly List<KeyValuePair<string, string>> exact = new List<KeyValuePair<string, string>>();
        private static readonly List<KeyValuePair<Regex, string>> templates = new List<KeyValuePair<Regex, string>>();
        private static bool loaded;
        /// <summary>
        /// Matches a placeholder after Regex.Escape, which turns "{" into "\{" but leaves "}" as it
        /// is.
        /// </summary>
        private static readonly Regex Var = new Regex(@"\\\{[^}]*\}");

        private static void Load()
        {
            // Set before loading, so a missing or empty asset is not retried on later calls.
            loaded = true;
            var ta = Resources.Load<TextAsset>("Voice/rusk_voice_index");
            if (!ta) return;
            var root = JsonUtility.FromJson<Root>(ta.text);
            if (root?.items == null) return;
            foreach (var it in root.items)
            {
                if (string.IsNullOrEmpty(it.zh)) continue;
                if (!it.template) { exact.Add(new KeyValuePair<string, string>(Norm(it.zh), it.id)); continue; }
                // \G anchors the match to the start index passed to Regex.Match, so a template
                // only counts when it begins exactly at the scan position.
                string pat = "\\G" + Var.Replace(Regex.Escape(Norm(it.zh)), "(.+?)");
                templates.Add(new KeyValuePair<Regex, string>(new Regex(pat), it.id));
            }
            // Longest-first order lets the scan in Match stop at its first hit.
            exact.Sort((a, b) => b.Key.Length.CompareTo(a.Key.Length));
        }

        private static string Norm(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char c in s) if (!char.IsWhiteSpace(c)) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>扫描 text，最长优先；同长度时 exact 优先，模板须更长才胜出。</summary>
        public static List<string> Match(string text)
        {
            if (!loaded) Load();
            var ids = new List<string>();
            string norm = Norm(text);
            int i = 0;
            while (i < norm.Length)
            {
                string bestId = null; int bestLen = 0;
                foreach (var kv in exact)
                {
                    // Keys only get shorter from here, so none can beat the current best, and
                    // empty keys never match with length zero.
                    if (kv.Key.Length <= bestLen) break;
                    if (string.CompareOrdinal(norm, i, kv.Key, 0, kv.Key.Length) == 0) { bestId = kv.Value; bestLen = kv.Key.Length; }
                }
                foreach (var kv in templates)
                {
                    var m = kv.Key.Match(norm, i);
                    // A template wins only if it is strictly longer: a 7-character template hit
                    // replaces a 5-character exact hit, but a 5-character one does not.
                    if (m.Success && m.Length > bestLen) { bestId = kv.Value; bestLen = m.Length; }
                }
                // With no hit, the character is skipped, so text that matches nothing yields an
                // empty list.
                if (bestId != null)
                {
                    ids.Add(bestId);
                    i += bestLen;
                }
                else i++;
            }
            return ids;
        }
    }
}
