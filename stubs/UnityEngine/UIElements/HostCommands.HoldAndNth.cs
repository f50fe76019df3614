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
        private static void RegisterHoldAndNthCommands()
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

        private static string TypeNth(string[] args) => Type(Nth<TextField>(args, "typen .class N TEXT"), Rest(args, 3));
    }
}
