// Stand-in for UnityEngine.UIElements (not Unity's code): the host's UI commands (not a Unity API).
//   click TEXT|.class   first visible, enabled element (panels topmost first, tree order) whose text equals
//                       TEXT (else contains it) or that has the class: pointer down/up (focus, Button.clicked)
//                       and a click, bubbling, at the element a pointer there would hit; on a phone the next
//                       frame also sees a touch.
//   type .class TEXT    focuses the first visible TextField with the class, sets its value (ChangeEvent), presses Return.
//   dump                the visible UI tree: type, #name, .classes (not the built-in unity-*), "text".
// Registered with the .uss reader before each boot.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.UIElements
{
    internal static partial class UIHostCommands
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            UIRuntime.Reset();
            Resources.Readers[".uss"] = file => StyleSheet.Parse(File.ReadAllText(file));
            EngineHost.Commands["click"] = Click;
            EngineHost.Commands["type"] = TypeInto;
            EngineHost.Commands["dump"] = _ => Dump();
        }

        private static string Rest(string[] args, int from) => string.Join(" ", args, from, Math.Max(0, args.Length - from));

        /// <summary>Elements of the live panels, topmost panel first, in tree order, skipping hidden subtrees.</summary>
        private static IEnumerable<VisualElement> Shown()
        {
            foreach (RuntimePanel p in UIRuntime.LivePanels())
                foreach (VisualElement e in Shown(p.visualTree)) yield return e;
        }

        private static IEnumerable<VisualElement> Shown(VisualElement e)
        {
            if (Uss.Display(e) == DisplayStyle.None || Uss.Visibility(e) != Visibility.Visible) yield break;
            yield return e;
            foreach (VisualElement c in e.hierarchy.Children())
                foreach (VisualElement d in Shown(c)) yield return d;
        }

        private static string TextOf(VisualElement e) =>
            e is TextElement t ? t.text : e is TextField f ? (f.isPasswordField ? new string(f.maskChar, f.value.Length) : f.value) : null;

        private static VisualElement Find(string what)
        {
            if (what.StartsWith(".") && what.Length > 1)
            {
                foreach (VisualElement e in Shown())
                    if (e.enabledInHierarchy && e.ClassListContains(what.Substring(1))) return e;
                return null;
            }
            VisualElement contains = null;
            foreach (VisualElement e in Shown())
            {
                string t = TextOf(e);
                if (t == null || !e.enabledInHierarchy) continue;
                if (t == what) return e;
                if (contains == null && t.Contains(what)) contains = e;
            }
            return contains;
        }

        private static string Click(string[] args)
        {
            string what = Rest(args, 1);
            if (what.Length == 0) throw new ArgumentException("usage: click TEXT|.class");
            return Press(Find(what) ?? throw new InvalidOperationException("click: no visible element matches \"" + what + "\""), 0f);
        }

        /// <summary>
        /// Pointer down at the element a pointer there would hit (the element itself or its nearest pickable
        /// ancestor), focus (or blur when nothing there takes focus), SECONDS of game time, pointer up and click.
        /// </summary>
        private static string Press(VisualElement found, float seconds)
        {
            VisualElement target = found;
            while (target.pickingMode == PickingMode.Ignore && target.hierarchy.parent != null) target = target.hierarchy.parent;
            Rect r = target.worldBound;
            Vector3 pos = new Vector3(r.x + r.width / 2f, r.y + r.height / 2f, 0f);

            using (PointerDownEvent e = PointerDownEvent.GetPooled(pos)) { e.target = target; target.SendEvent(e); }
            FocusController fc = target.focusController;
            if (fc != null)
            {
                VisualElement f = target;
                while (f != null && !f.canGrabFocus) f = f.hierarchy.parent;
                if (f != null) f.Focus(); else (fc.focusedElement as VisualElement)?.Blur();
            }
            if (seconds > 0f) EngineHost.Run(seconds);
            using (PointerUpEvent e = PointerUpEvent.GetPooled(pos)) { e.target = target; target.SendEvent(e); }
            using (ClickEvent e = ClickEvent.GetPooled(pos)) { e.target = target; target.SendEvent(e); }
            EngineHost.QueueTouch();
            return (seconds > 0f ? "held " : "clicked ") + Describe(found);
        }

        private static string TypeInto(string[] args)
        {
            if (args.Length < 2 || !args[1].StartsWith(".")) throw new ArgumentException("usage: type .class TEXT");
            string cls = args[1].Substring(1);
            TextField field = null;
            foreach (VisualElement e in Shown())
                if (e is TextField tf && tf.ClassListContains(cls) && tf.enabledInHierarchy) { field = tf; break; }
            if (field == null) throw new InvalidOperationException("type: no visible text field with class ." + cls);
            return Type(field, Rest(args, 2));
        }

        /// <summary>Focus, set the value (a ChangeEvent), then Enter.</summary>
        private static string Type(TextField field, string text)
        {
            field.Focus();
            if (field.maxLength >= 0 && text.Length > field.maxLength) text = text.Substring(0, field.maxLength);
            field.value = text;
            using (KeyDownEvent k = KeyDownEvent.GetPooled('\n', KeyCode.Return, EventModifiers.None))
            {
                k.target = field;
                field.SendEvent(k);
            }
            return "typed into " + Describe(field);
        }

        private static string Describe(VisualElement e)
        {
            var sb = new StringBuilder(e.GetType().Name);
            if (!string.IsNullOrEmpty(e.name)) sb.Append(" #").Append(e.name);
            foreach (string c in e.GetClasses())
                if (!c.StartsWith("unity-")) sb.Append(" .").Append(c);
            string t = TextOf(e);
            if (!string.IsNullOrEmpty(t)) sb.Append(" \"").Append(t.Replace("\n", "\\n")).Append('"');
            return sb.ToString();
        }

        private static string Dump()
        {
            var sb = new StringBuilder();
            foreach (RuntimePanel p in UIRuntime.LivePanels())
            {
                sb.Append("[panel ").Append(p.settings.name).Append(" sortingOrder=").Append(p.settings.sortingOrder).Append("]\n");
                foreach (VisualElement root in p.visualTree.hierarchy.Children()) Dump(root, 1, sb);
            }
            return sb.ToString().TrimEnd('\n');
        }

        private static void Dump(VisualElement e, int depth, StringBuilder sb)
        {
            if (Uss.Display(e) == DisplayStyle.None || Uss.Visibility(e) != Visibility.Visible) return;
            sb.Append(' ', depth * 2).Append(Describe(e)).Append('\n');
            foreach (VisualElement c in e.hierarchy.Children()) Dump(c, depth + 1, sb);
        }
    }
}
