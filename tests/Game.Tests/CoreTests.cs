/*
 * Xunit tests that boot the game in fresh temp folders through GameRun and check the core
 * services. They cover the boot event, session counting and the save file, values that survive a
 * restart, and falling back to the backup when the save is damaged. They also cover a handler that
 * unsubscribes itself during Publish, and Services and Registry dropping destroyed objects.
 * BootProbe subscribes when assemblies load, so it sees the boot event. Tests that simulate a
 * restart reuse one data folder across successive GameRun boots.
 */
using System.Collections.Generic;
using System.IO;
using Game.Contracts;
using Game.Core;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>Records what a booted game publishes, subscribed before the scene loads.</summary>
    public static class BootProbe
    {
        /// <summary>
        /// Filled by the handler that Listen installs. The boot test only asserts that an entry is
        /// present, so entries left by other boots do no harm.
        /// </summary>
        public static readonly List<string> Seen = new List<string>();

        /// <summary>
        /// AfterAssembliesLoaded runs before the first scene loads, so the subscription exists when
        /// boot publishes GameBooted. A subscription made inside a test would miss that event.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        static void Listen()
        {
            Seen.Clear();
            // Entries take the form "booted:<scene>", so the default scene Main gives
            // "booted:Main".
            Events.Subscribe<GameBooted>(e => Seen.Add("booted:" + e.scene));
        }
    }

    public class CoreTests
    {
        [Fact]
        public void StartPublishesGameBootedAndCountsSessions()
        {
            var data = GameRun.NewFolder();
            using (new GameRun(data)) Assert.Contains("booted:Main", BootProbe.Seen);
            // The second boot in the same folder reads the saved count back, and the next
            // assertion finds 2 written in save.json.
            using (new GameRun(data)) Assert.Equal(2, SaveGame.Sessions);
            Assert.Contains("\"sessions\": 2", File.ReadAllText(Path.Combine(data, "Save", "save.json")));
        }

        [Fact]
        public void SavedValuesSurviveARestart()
        {
            var data = GameRun.NewFolder();
            using (new GameRun(data))
            {
                SaveGame.SetInt("t.count", 5);
                Persistence.SetString("t.name", "x");
                Modes.SetBusy(true);
                // Mini is set only so the reload can show that it comes back false while Busy
                // comes back true.
                Modes.SetMini(true);
            }
            using (new GameRun(data))
            {
                Assert.Equal(5, SaveGame.GetInt("t.count"));
                Assert.Equal("x", Persistence.GetString("t.name", ""));
                // Modes is read back explicitly after the restart, before its flags are checked.
                Modes.Load();
                Assert.True(Modes.Busy);
                Assert.False(Modes.Mini);   // the mini window is never saved
            }
        }

        [Fact]
        public void DamagedSaveIsRenamedAndTheBackupRead()
        {
            var data = GameRun.NewFolder();
            using (new GameRun(data)) SaveGame.SetInt("t.count", 7);
            using (new GameRun(data)) { }   // the second write leaves the first as save.json.bak
            var save = Path.Combine(data, "Save", "save.json");
            // Overwrites the current save with unparseable text. The next boot must then read
            // save.json.bak, which still holds 7.
            File.WriteAllText(save, "{ not json");
            using (new GameRun(data)) Assert.Equal(7, SaveGame.GetInt("t.count"));
            // The damaged file is kept under a save.corrupt-*.json name, and exactly one such file
            // must exist.
            Assert.Single(Directory.GetFiles(Path.Combine(data, "Save"), "save.corrupt-*.json"));
        }

        [Fact]
        public void HandlerMayUnsubscribeItselfDuringPublish()
        {
            using var run = new GameRun();
            var calls = new List<string>();
            System.Action<CharacterSaid> once = null;
            // Removes itself while Publish is running its handlers. The expected list shows it
            // runs on the first publish only, and the other handler runs both times.
            once = e => { calls.Add("once"); Events.Unsubscribe(once); };
            Events.Subscribe(once);
            Events.Subscribe<CharacterSaid>(e => calls.Add("always"));
            Events.Publish(new CharacterSaid());
            Events.Publish(new CharacterSaid());
            Assert.Equal(new[] { "once", "always", "always" }, calls);
        }

        [Fact]
        public void DestroyedObjectsLeaveServicesAndRegistry()
        {
            using var run = new GameRun();
            var point = new GameObject("Center_Idle").AddComponent<InteractionPoint>();
            Services.Register(point);
            Registry<InteractionPoint>.Add(point);
            Object.Destroy(point.gameObject);
            // Object.Destroy takes effect later in the frame, so the run advances 0.1 s before
            // both lookups must come back empty.
            run.Wait(0.1f);
            Assert.Null(Services.Get<InteractionPoint>());
            Assert.Null(Registry<InteractionPoint>.First);
        }
    }
}
