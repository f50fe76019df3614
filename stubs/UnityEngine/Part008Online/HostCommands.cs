// Stand-in for UnityEngine.UIElements (not Unity's code): more host commands (not a Unity API).
//   hold TEXT|.class SECONDS   a long press on the element click would press: pointer down, SECONDS of game time, pointer up, click.
//   clickn .class N            click on the Nth (from 1) visible, enabled element with the class.
//   typen .class N TEXT        type into the Nth (from 1) visible TextField with the class (as type does into the first).
using System;
using System.Globalization;
using System.Linq;

namespace UnityEngine.UIElements
{
    internal static partial class UIHostCommands
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void RegisterOnline()
        {
            EngineHost.Commands["hold"] = Hold;
            EngineHost.Commands["clickn"] = args => Press(Nth<VisualElement>(args, "clickn .class N"), 0f);
            EngineHost.Commands["typen"] = TypeNth;
        }

        private static string Hold(string[] args)
        {
            if (args.Length < 3) throw new ArgumentException("usage: hold TEXT|.class SECONDS");
            string what = string.Join(" ", args, 1, args.Length - 2);
            return Press(Find(what) ?? throw new InvalidOperationException("hold: no visible element matches \"" + what + "\""),
                float.Parse(args[args.Length - 1], CultureInfo.InvariantCulture));
        }

        private static T Nth<T>(string[] args, string usage) where T : VisualElement
        {
            if (args.Length < 3 || !args[1].StartsWith(".") || !int.TryParse(args[2], out int n)) throw new ArgumentException("usage: " + usage);
            string cls = args[1].Substring(1);
            return Shown().OfType<T>().Where(e => e.ClassListContains(cls) && e.enabledInHierarchy).Skip(n - 1).FirstOrDefault()
                ?? throw new InvalidOperationException(args[0] + ": fewer than " + n + " visible elements with class ." + cls);
        }

        /// <summary>Pointer down at the element a pointer there would hit, focus, SECONDS of game time, pointer up and click.</summary>
        private static string Press(VisualElement found, float seconds)
        {
            VisualElement target = found;
            while (target.pickingMode == PickingMode.Ignore && target.hierarchy.parent != null) target = target.hierarchy.parent;
            Rect r = target.worldBound;
            Vector3 pos = new Vector3(r.x + r.width / 2f, r.y + r.height / 2f, 0f);
            using (PointerDownEvent e = PointerDownEvent.GetPooled(pos)) { e.target = target; target.SendEvent(e); }
            VisualElement f = target;
            while (f != null && !f.canGrabFocus) f = f.hierarchy.parent;
            f?.Focus();
            if (seconds > 0f) EngineHost.Run(seconds);
            using (PointerUpEvent e = PointerUpEvent.GetPooled(pos)) { e.target = target; target.SendEvent(e); }
            using (ClickEvent e = ClickEvent.GetPooled(pos)) { e.target = target; target.SendEvent(e); }
            return (seconds > 0f ? "held " : "clicked ") + Describe(found);
        }

        private static string TypeNth(string[] args)
        {
            TextField field = Nth<TextField>(args, "typen .class N TEXT");
            string text = Rest(args, 3);
            field.Focus();
            if (field.maxLength >= 0 && text.Length > field.maxLength) text = text.Substring(0, field.maxLength);
            field.value = text;
            using (KeyDownEvent k = KeyDownEvent.GetPooled('\n', KeyCode.Return, EventModifiers.None)) { k.target = field; field.SendEvent(k); }
            return "typed into " + Describe(field);
        }
    }
}
