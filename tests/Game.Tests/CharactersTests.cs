/*
 * Drives the character system through a full GameRun and checks what it does: she spawns, walks,
 * sits, holds and returns props, reaches with IK, shows faces and blinks, dresses, and has her
 * legs and stockings meshes rebuilt. Most tests start with Boot, which builds the scene from
 * InteractionPoint lines and then switches off her day plan. Until then steps the run in 0.1 s
 * slices while polling a condition, and Walk is built on it. State lives in static registries
 * (Registry, Services, Events, Hud, SaveGame). Each test reaches her through Actor, and tests that
 * care about a restart pass the first run's Data string into a second Boot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Game.Characters;
using Game.Characters.Body;
using Game.Characters.Life;
using Game.Characters.Props;
using Game.Contracts;
using Game.Core;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The characters part (Game.Characters): her body, motion, walk, props and wardrobe, booted the way the
    /// Player boots, then the rules those jobs rest on.</summary>
    public sealed class CharactersTests
    {
        /// <summary>
        /// Takes the first registered CharacterActor. This stays her even while a cover dancer
        /// exists, because CoverDancerComesAndGoes checks that the dancer has no CharacterActor
        /// component.
        /// </summary>
        static CharacterActor Actor() => Registry<ICharacter>.All.OfType<CharacterActor>().First();

        /// <summary>Boots with the points ("Id x z yaw[ seat]") as the scene's add lines, turns them, and
        /// stops her day plan so only the test moves her.</summary>
        static GameRun Boot(string data, params string[] points)
        {
            // Center_Idle at the origin is put ahead of every list, so each scene has it as the
            // spawn point. Each entry splits on spaces into id, x, z, yaw and an optional seat
            // height. For example, "Bed_SitEdge -1.5 1.5 270 0.45" becomes the add line
            // "Bed_SitEdge … -1.5 0 1.5" with y fixed at 0, then gets yaw 270 and seatHeight 0.45.
            var fields = points.Prepend("Center_Idle 0 0 0").Select(p => p.Split(' ')).ToArray();
            var run = new GameRun(data, content: fields.Select(f => $"add {f[0]} Game.Contracts.InteractionPoint {f[1]} 0 {f[2]}").ToArray());
            foreach (var f in fields)
            {
                var point = InteractionPoint.Find(f[0]);
                // The numbers are parsed with the invariant culture so that "0.45" reads the same
                // whatever the machine's locale is.
                point.transform.rotation = Quaternion.Euler(0, float.Parse(f[3], CultureInfo.InvariantCulture), 0);
                if (f.Length > 4) point.seatHeight = float.Parse(f[4], CultureInfo.InvariantCulture);
            }
            // This runs after the GameRun exists, so the LifeDirector is already on her. The run
            // is then stepped 0.3 s before the test takes over.
            Actor().GetComponent<LifeDirector>().SetAuto(false);
            run.Wait(0.3f);
            return run;
        }

        /// <summary>Steps until done() or the time is up; true if done.</summary>
        static bool Until(GameRun run, Func<bool> done, float seconds = 20f)
        {
            // The condition is checked before each 0.1 s step and once more after the loop. With
            // the default 20 s that is about 200 steps, and a condition that becomes true on the
            // last step still counts.
            for (float t = 0; t < seconds; t += 0.1f) { if (done()) return true; run.Wait(0.1f); }
            return done();
        }

        static void Walk(GameRun run, CharacterActor a, string point)
        {
            a.StartCoroutine(a.GoTo(point));
            // Arrival needs both the place name and an idle walker. Place alone can already be set
            // while the walk is still finishing.
            Assert.True(Until(run, () => a.Place == point && !a.Walk.Busy), "did not arrive at " + point);
        }

        /// <summary>
        /// Looks the blend shape up by name on the shared mesh and reads its weight on this
        /// renderer. The tests compare these weights against thresholds on a 0–100 scale (50, 95,
        /// 100).
        /// </summary>
        static float Shape(SkinnedMeshRenderer r, string name) => r.GetBlendShapeWeight(r.sharedMesh.GetBlendShapeIndex(name));

        // ------------------------------------------------------------ jobs

        [Fact]
        public void SpawnsPlayingTheIdleWithItsHudLine()
        {
            using var run = Boot(null);
            var a = Actor();
            Assert.Equal("[Characters]", a.transform.parent.name);
            // She is scaled to 1.26 in world height units.
            // LegsAreSubdividedAndStockingsCutBelowTheBand divides by this same lossy scale to get
            // back to mesh metres.
            Assert.Equal(1.26f, a.transform.lossyScale.y, 3);
            Assert.Equal(Vector3.zero, a.transform.position);
            Assert.Equal("KA_Idle01_breathing", a.Motion.Current.entry.id);
            // The HUD line under the key "20 Rusk" starts with the name, a full-width colon and
            // the current clip id.
            Assert.StartsWith("Rusk：KA_Idle01_breathing", Hud.Lines.First(l => l.Key == "20 Rusk").Value);
        }

        [Fact]
        public void StandsAtTheScenesSpawnPointOnTheFirstFrame()
        {
            // Built without Boot, so the spawn point is off the origin at (0.5, 0.3) and there is
            // no settling wait. Her position is checked right after the single command.
            using var run = new GameRun(content: new[] { "add Center_Idle Game.Contracts.InteractionPoint 0.5 0 0.3" });
            run.Do("key F1");
            Assert.Equal(new Vector3(0.5f, 0, 0.3f), Actor().transform.position);
            Assert.EndsWith("@Center_Idle", Hud.Lines.First(l => l.Key == "20 Rusk").Value);
        }

        [Fact]
        public void WalksToPlacesAndPutsPropsBack()
        {
            using var run = Boot(null, "Window_Look 2 2.5 90", "Kitchen_Cook 0.45 -0.64 90");
            var a = Actor();
            var transits = new List<CharacterTransit>();
            Action<CharacterTransit> seen = transits.Add;
            // Subscribing before GoTo and unsubscribing after arrival captures exactly this walk.
            // The expected list {true, false} means one transit start followed by one end.
            Events.Subscribe(seen);
            var studio = Services.Get<IPoseStudio>();             // PosePanel's Go to
            studio.GoTo("Window_Look");
            Assert.True(Until(run, () => !studio.Moving && studio.CurrentPlace == "Window_Look"));
            Events.Unsubscribe(seen);
            Assert.Equal(new[] { true, false }, transits.Select(t => t.start));
            // The x part of the arrival error is held under 0.05 here, looser than the 0.03 in the
            // gait test. The y part is held under 5.
            Assert.InRange(a.LastArrivalError.x, 0f, 0.05f);
            Assert.InRange(a.LastArrivalError.y, 0f, 5f);
            Assert.Equal("KA_Idle09_Waiting", a.Motion.Current.entry.id);

            studio.Release();                                      // hands her back to her day plan: stop it again
            a.GetComponent<LifeDirector>().SetAuto(false);
            var runner = a.GetComponent<ActivityRunner>();         // the activity runner's goto, pick, put
            var rack = PropRack.Current;
            // Cook is run as an activity. The test first waits for the spatula to be in her hand,
            // then for the whole activity to finish.
            a.StartCoroutine(runner.Run("Cook"));
            Assert.True(Until(run, () => a.Props.Holds("Spatula")));
            Assert.Equal("Kitchen_Cook", a.Place);
            // While she holds it, the rack reports no spot for the spatula.
            Assert.Equal("", rack.SpotOf("Spatula"));
            // The limit is 40 s because the whole Cook activity takes longer than a single walk's
            // 20 s default.
            Assert.True(Until(run, () => !runner.Busy, 40f));
            Assert.False(a.Props.Holds("Spatula"));
            Assert.Equal("Counter_Tools", rack.SpotOf("Spatula"));
            // Once put back, the spatula sits exactly on the Counter_Tools spot's position, not
            // just near it.
            Assert.Equal(rack.Spot("Counter_Tools").position, rack.Get("Spatula").position);
        }

        [Fact]
        public void FaceShowsExpressionsBlinksAndTalks()
        {
            using var run = Boot(null);
            var face = Actor().GetComponent<CharacterFace>();
            // Happy is shown for 1 s. It is checked after 0.1 s, and after another 1.2 s (1.3 s in
            // total) it must have gone.
            face.Show("happy", 1f);
            run.Wait(0.1f);
            Assert.Equal("happy", face.Current);
            Assert.True(Shape(face.face, "cheek") > 0f);
            run.Wait(1.2f);
            Assert.NotEqual("happy", face.Current);
            Assert.True(Until(run, () => Shape(face.face, "blink") > 50f, 10f), "no blink");
            // This publishes a 2 s spoken line. The mouth is the sum of the three vowel shapes,
            // which must rise above 5 within 1 s and fall under 1 within 1 s after the line ends.
            Events.Publish(new CharacterSaid { text = "今天也要加油哦", seconds = 2f });
            float Mouth() => Shape(face.face, "kuchi_A") + Shape(face.face, "kuchi_O") + Shape(face.face, "kuchi_I");
            Assert.True(Until(run, () => Mouth() > 5f, 1f), "mouth still while she says a line");
            run.Wait(2f);
            Assert.True(Until(run, () => Mouth() < 1f, 1f), "mouth open after the line");
        }

        [Fact]
        public void WardrobeDressesAndKeepsItAcrossRestart()
        {
            string data;
            using (var run = Boot(null))
            {
                // The first run's Data is kept so that the second Boot below starts from what this
                // run saved.
                data = run.Data;
                var w = Services.Get<IWardrobe>();
                var model = Actor().transform;
                SkinnedMeshRenderer R(string n) => model.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name == n);
                int tris = R("parker").sharedMesh.triangles.Length;
                string outfit = null;
                Action<OutfitChanged> seen = e => outfit = e.id;
                Events.Subscribe(seen);
                // Choosing by index turns Auto off and publishes OutfitChanged with the outfit id.
                // The parker mesh is swapped for one with fewer triangles.
                w.Choose(2);                                        // summer: short sleeves, anklet socks
                Events.Unsubscribe(seen);
                Assert.Equal("summer", outfit);
                Assert.False(w.Auto);
                Assert.True(R("parker").sharedMesh.triangles.Length < tris);
                Assert.Equal(100f, Shape(R("knee-socks"), "anklet-socks"));
                // With legwear choice 1, the sock renderer is switched off and the legwear is
                // drawn as a texture on body_2.
                w.ChooseLegwear(1);                                 // opaque tights: painted on, no socks
                Assert.False(R("knee-socks").enabled);
                Assert.Equal("Legwear_black_opaque", R("body_2").sharedMaterial.GetTexture("_MainTex").name);
                w.SetBarefoot(true);
                Assert.False(R("sneakers").enabled);
                // The wardrobe's HUD line, under key "26 衣服", must mention barefoot once
                // SetBarefoot is on.
                Assert.Contains("光脚", Hud.Lines.First(l => l.Key == "26 衣服").Value);
            }
            // After the restart the outfit index, the manual choice, the legwear and barefoot all
            // come back. Shoes reads false because she is barefoot.
            using (Boot(data))
            {
                var w = Services.Get<IWardrobe>();
                Assert.Equal(2, w.Current);
                Assert.False(w.Auto);
                Assert.Equal(1, w.LegwearChoice);
                Assert.True(w.Barefoot);
                Assert.False(w.Shoes);
            }
        }

        [Fact]
        public void CoverDancerComesAndGoes()
        {
            using var run = Boot(null);
            var dancer = Services.Get<ICoverDancer>();
            // The dancer is spawned with 7, and every one of its renderers is expected on layer 7
            // with forceRenderingOff set.
            var root = dancer.Spawn(7);
            dancer.Dancing = true;
            run.Wait(0.5f);
            Assert.NotNull(GameObject.Find("[CoverDancer]"));
            // The dancer carries an Animator and a face, but no CharacterActor or MotionPlayer, so
            // the Actor() lookup never picks it.
            Assert.Null(root.GetComponent<CharacterActor>());
            Assert.Null(root.GetComponent<Game.Characters.Motion.MotionPlayer>());
            Assert.NotNull(root.GetComponent<Animator>());
            Assert.All(root.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.forceRenderingOff && r.gameObject.layer == 7));
            Assert.Contains(root.GetComponent<CharacterFace>().Current, new[] { "smile", "happy" });
            dancer.Despawn();
            run.Wait(0.1f);
            Assert.Null(GameObject.Find("[CoverDancer]"));
            // After Despawn and one step, only one ICharacter remains registered: hers.
            Assert.Single(Registry<ICharacter>.All);
        }

        [Fact]
        public void StockingsAndClothRunOnThePlaceholder()
        {
            var log = new StringWriter();
            var stdout = Console.Out;
            // Console output is captured so the test can check that neither component logged a
            // failure. The finally block restores stdout even when an assert inside throws.
            Console.SetOut(log);
            try
            {
                // Because this using var lives inside the try, the run is disposed before finally
                // runs, so output written during disposal is captured too.
                using var run = Boot(null);
                var a = Actor();
                Assert.Equal(5, a.GetComponent<OutfitPhysics>().Running);   // hoodie, hair, ears, tail, strings
                var w = Services.Get<IWardrobe>();
                // The legwear is picked by its label containing "立体" rather than by index, so the
                // test still finds the 3D stockings if the list is reordered.
                w.ChooseLegwear(Enumerable.Range(0, w.LegwearCount).First(i => w.LegwearLabel(i).Contains("立体")));
                run.Wait(0.5f);
                var stockings = a.GetComponent<StockingMesh>();
                Assert.True(stockings.Renderer.enabled);
                Assert.True(stockings.Mesh.vertexCount > 100);
            }
            finally { Console.SetOut(stdout); }
            Assert.DoesNotContain("[OutfitPhysics]", log.ToString());
            Assert.DoesNotContain("[StockingMesh] 没找到", log.ToString());
        }

        // ------------------------------------------------------------ rules

        [Theory]
        [InlineData(0.7f)]
        [InlineData(5f)]
        public void GaitPlanFitsShortAndLongWalks(float distance)
        {
            // Desk_Far is placed straight ahead on z at the theory's distance. The two cases are a
            // 0.7 m walk and a 5 m walk.
            using var run = Boot(null, $"Desk_Far 0 {distance.ToString(CultureInfo.InvariantCulture)} 0");
            var a = Actor();
            float t0 = Time.time;
            Walk(run, a, "Desk_Far");
            // The stride is read from the plan text: the part after '×', cut at the first
            // full-width comma. For example, "a×0.55，b" gives 0.55.
            float stride = float.Parse(a.Walk.LastPlan.Split('×')[1].Split('，')[0], CultureInfo.InvariantCulture);
            Assert.InRange(stride, a.Walk.minStride, a.Walk.maxStride);
            if (distance < 2f) Assert.True(stride < 1f, a.Walk.LastPlan);   // short walks take small steps
            Assert.InRange(a.LastArrivalError.x, 0f, 0.03f);
            // The allowed time runs from distance/2 to 3 + distance/0.8 seconds. That is
            // 0.35–3.875 s for 0.7 m and 2.5–9.25 s for 5 m, measured with 0.1 s steps.
            Assert.InRange(Time.time - t0, distance / 2f, 3f + distance / 0.8f);   // about walking pace
        }

        sealed class Corner : INavigation
        {
            public bool Route(Vector3 from, Vector3 to, List<Vector3> path)
            {
                // The route runs along z first and then along x, with its corner at (from.x,
                // from.y, to.z). From the origin to (2, 0, 3), the corner is at (0, 0, 3).
                path.Add(from); path.Add(new Vector3(from.x, from.y, to.z)); path.Add(to);
                return true;
            }
        }

        [Fact]
        public void SteeringFollowsTheRouteToItsEnd()
        {
            using var run = Boot(null, "Window_Look 2 3 90");
            // Registered after Boot and before GoTo, so the walk below asks this route for its
            // path.
            Services.Register<INavigation>(new Corner());
            var a = Actor();
            a.StartCoroutine(a.GoTo("Window_Look"));
            float nearest = float.MaxValue;
            Until(run, () =>
            {
                nearest = Mathf.Min(nearest, Vector3.Distance(a.transform.position, new Vector3(0, 0, 3)));
                return a.Place == "Window_Look";
            });
            // The nearest approach to the corner at (0, 0, 3) must be within 0.45. She then has to
            // end within 3 cm of the point and within 5° of its 90° yaw.
            Assert.InRange(nearest, 0f, 0.45f);                                // cut the corner only a little
            Assert.InRange(Vector3.Distance(a.transform.position, new Vector3(2, 0, 3)), 0f, 0.03f);
            Assert.InRange(Mathf.Abs(Mathf.DeltaAngle(a.transform.eulerAngles.y, 90f)), 0f, 5f);
        }

        [Fact]
        public void GoToTransitsSitsAndLeaves()
        {
            // Door is only 0.5 away from the start. Bed_SitEdge has a 0.45 seat and faces 270.
            using var run = Boot(null, "Door 0 0.5 0", "Bed_SitEdge -1.5 1.5 270 0.45", "Window_Look 2 2 90");
            var a = Actor();
            var transits = new List<CharacterTransit>();
            Action<CharacterTransit> seen = transits.Add;
            Events.Subscribe(seen);
            Walk(run, a, "Door");                                              // a step: no transit
            Assert.Empty(transits);
            a.StartCoroutine(a.GoTo("Bed_SitEdge"));                           // enter clip: transit, then seated
            run.Wait(1f);
            // One second into the bed walk, Place is empty because she is inside the enter
            // transit. It becomes Bed_SitEdge only once she is seated.
            Assert.Equal("", a.Place);
            Assert.True(Until(run, () => a.Seated));
            Assert.Equal("Bed_SitEdge", a.Place);
            Assert.Equal(0.45f, a.Motion.surfaceHeight, 3);
            Assert.Equal("MC_SitChair_Idle_01", a.Motion.Current.entry.id);
            Walk(run, a, "Window_Look");                                       // leaves through the exit clip
            Events.Unsubscribe(seen);
            Assert.False(a.Seated);
            // Standing up clears surfaceHeight to NaN. The four transit flags are the enter clip's
            // start and end, then the exit clip's start and end.
            Assert.True(float.IsNaN(a.Motion.surfaceHeight));
            Assert.Equal(new[] { true, false, true, false }, transits.Select(t => t.start));
            a.StartCoroutine(a.GoTo("Window_Look"));                           // already there: nothing moves
            run.Wait(0.2f);
            Assert.False(a.Walk.Busy);
        }

        [Fact]
        public void GripsAndReaches()
        {
            var book = ScriptableObject.CreateInstance<PropBook>();
            // The PropBook is built and filled in memory before any run starts, so the grip checks
            // need no scene.
            book.FillDefaults();
            var can = book.FindProp("Can");
            var palm = can.GripFor(false, "palm");                             // only a right palm grip: mirrored
            Assert.Equal("L", palm.hand);
            var right = can.GripFor(true, "palm");
            // The left grip is the right grip with x negated. Mirroring it back gives the right
            // grip's yaw.
            Assert.Equal(new Vector3(-right.pos.x, right.pos.y, right.pos.z), palm.pos);
            Assert.Equal(right.euler.y, palm.Mirrored().euler.y);

            using var run = Boot(null);
            var a = Actor();
            var ik = a.IK;
            var anim = a.Animator;
            var prop = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
            prop.position = new Vector3(1, 0.8f, 1);
            // The can is held in the right hand with its grasp point. After a 0.5 s blend, that
            // point, taken into world space through the prop, must lie within 1 mm of the hand's
            // grip point.
            a.Props.Hold("Can", prop, true, right.pos, right.euler, can.grasp);
            run.Wait(0.5f);                                                    // blended into the palm
            Assert.True(a.Props.GripPoint(true, right.pos, out var grip));
            Assert.InRange(Vector3.Distance(prop.TransformPoint(can.grasp), grip), 0f, 0.001f);
            // Return puts the can back at its position from before Hold and unparents it.
            a.Props.Return("Can");
            Assert.Equal(new Vector3(1, 0.8f, 1), prop.position);
            Assert.Null(prop.parent);

            var handle = new GameObject("Handle").transform;
            handle.position = new Vector3(0.5f, 1f, 0.5f);
            // The reach is at full weight with a 0.5 s fade. After 0.25 s the weight is expected
            // around half, between 0.3 and 0.7.
            ik.Reach(AvatarIKGoal.RightHand, handle, 1f, 0.5f);
            run.Wait(0.25f);
            Assert.InRange(anim.GetIKPositionWeight(AvatarIKGoal.RightHand), 0.3f, 0.7f);   // fading in
            Assert.Equal(handle.position, anim.GetIKPosition(AvatarIKGoal.RightHand));
            Assert.True(ik.HandOnTarget(AvatarIKGoal.RightHand));
            // A 0.0001 s fade set inside BeforeIK reaches full weight within that same pass.
            // HandOnTarget is still false for the left hand at (1, 1, 1).
            Action<Animator> set = an => ik.ReachPoint(AvatarIKGoal.LeftHand, Vector3.one, 1f, 0.0001f);
            ik.BeforeIK += set;                                                // goals set in BeforeIK count that pass
            run.Wait(0.05f);
            ik.BeforeIK -= set;
            Assert.Equal(1f, anim.GetIKPositionWeight(AvatarIKGoal.LeftHand));
            Assert.False(ik.HandOnTarget(AvatarIKGoal.LeftHand));
            // A 0.2 s release fades the weight to exactly 0 within the 0.3 s wait.
            ik.Release(AvatarIKGoal.RightHand, 0.2f);
            run.Wait(0.3f);
            Assert.Equal(0f, anim.GetIKPositionWeight(AvatarIKGoal.RightHand));
            Assert.False(ik.HandOnTarget(AvatarIKGoal.RightHand));
        }

        [Fact]
        public void FaceChoiceAndBlinkTiming()
        {
            using var run = Boot(null);
            var a = Actor();
            var face = a.GetComponent<CharacterFace>();
            // The sleep clip drives the face by itself: sleepy at 0.5 s and asleep by 2 s.
            a.Motion.Play("KA_Sleep_Start", 0f);                               // lying down: sleepy, then asleep
            run.Wait(0.5f);
            Assert.Equal("sleepy", face.Current);
            run.Wait(1.5f);
            Assert.Equal("asleep", face.Current);
            a.Motion.Play("KA_Sleep_TurnToTheSide_Loop", 0f);
            // Surprised, shown for 0.5 s, overrides the clip's face. After 1.1 s the face is back
            // to asleep.
            face.Show("surprised", 0.5f);                                      // a shown face wins over the clip
            run.Wait(0.1f);
            Assert.Equal("surprised", face.Current);
            run.Wait(1f);
            Assert.Equal("asleep", face.Current);
            run.Wait(1f);
            Assert.True(Shape(face.face, "blink") > 95f);                      // eyes shut, no blinking

            a.Motion.Play("KA_Idle01_breathing", 0f);
            face.Show("neutral", 60f);                                         // blink rate 1
            // The eyes are held open for 3 s. The run then steps 1 s before sampling starts.
            face.HoldOpen(3f);
            run.Wait(1f);
            var starts = new List<float>();
            bool shut = false;
            // 1800 steps of 1/60 s cover 30 s. Each rise of the blink shape above 50 is recorded
            // as the start of a blink.
            for (int i = 0; i < 60 * 30; i++)
            {
                run.Wait(1f / 60f);
                bool now = Shape(face.face, "blink") > 50f;
                if (now && !shut) starts.Add(Time.time);
                shut = now;
            }
            Assert.True(starts.Count >= 3, $"{starts.Count} blinks in 30 s");
            // Sampling starts 1 s into the 3 s hold, so the first blink must come at least 1.9 s
            // into the samples. That is the remaining 2 s less a little slack.
            Assert.True(starts[0] > Time.time - 30f + 1.9f);                   // none while held open
            var gaps = starts.Zip(starts.Skip(1), (x, y) => y - x).ToList();
            // 2-6 s apart; each extra blink of a double (or triple) comes 0.3 s after the one before and
            // pushes the next one a further gap on
            Assert.All(gaps, g => Assert.True(g < 0.5f || g >= 1.9f && g <= 18.1f, g.ToString()));
        }

        [Fact]
        public void WardrobeSeasonRulesAndMigrations()
        {
            string data;
            using (var run = Boot(null))
            {
                data = run.Data;
                // A save is written with an old legwear id, a fixed outfit id that no longer
                // exists and winter as the current outfit. It is flushed so the next Boot loads
                // it.
                SaveGame.SetString("wardrobe", "{\"legwear\":\"thigh_3d\",\"fixedId\":\"gone\",\"current\":\"winter\"}");
                SaveGame.Flush(true);
            }
            // This boot adds a Wardrobe point, which the first boot did not have.
            using (var run = Boot(data, "Wardrobe 1 -1 90"))
            {
                var w = Services.Get<IWardrobe>();
                Assert.True(w.Auto);                                           // a lost fixed outfit goes back to the seasons
                Assert.Equal("黑色过膝丝袜（立体 · 可以拉）", w.LegwearLabel(w.LegwearChoice));   // old id moved on
                var calendar = Services.Get<ICalendar>();
                foreach (var (season, outfit) in new[] { (Season.Spring, "white"), (Season.Summer, "summer"), (Season.Autumn, "original"), (Season.Winter, "winter") })
                {
                    calendar.LockSeason(season);
                    // Choose(-1) picks the locked season's outfit: spring gives white, summer
                    // gives summer, autumn gives original and winter gives winter.
                    w.Choose(-1);
                    Assert.Equal(outfit, w.Id(w.Current));
                }
                calendar.LockSeason(Season.Summer);                            // a season change waits for ChangeClothes
                // The loop ended on winter. Locking summer and waiting 1.5 s leaves winter on, and
                // only the ChangeClothes activity (given up to 60 s) switches to summer.
                run.Wait(1.5f);
                Assert.Equal("winter", w.Id(w.Current));
                var a = Actor();
                var runner = a.GetComponent<ActivityRunner>();
                a.StartCoroutine(runner.Run("ChangeClothes"));
                Assert.True(Until(run, () => !runner.Busy, 60f));
                Assert.Equal("summer", w.Id(w.Current));
                Services.Unregister(calendar);                                  // no calendar: the original outfit
                w.Choose(-1);
                Assert.Equal("original", w.Id(w.Current));
            }
        }

        [Fact]
        public void LegsAreSubdividedAndStockingsCutBelowTheBand()
        {
            using var run = Boot(null);
            var a = Actor();
            var legs = a.GetComponent<LegDensify>();
            Mesh src = legs.Original, dense = legs.Dense;
            // The dense mesh must have more than four times the source's vertices, and every
            // triangle index must fall inside its vertex range.
            Assert.True(dense.vertexCount > 4 * src.vertexCount);
            Assert.True(dense.triangles.All(i => i >= 0 && i < dense.vertexCount));
            for (int i = 0; i < src.blendShapeCount; i++) Assert.Equal(src.GetBlendShapeName(i), dense.GetBlendShapeName(i));
            // The source's blend shapes keep their names and order. The reshape shape is added
            // after them.
            Assert.True(dense.GetBlendShapeIndex(LegDensify.ReshapeName) >= src.blendShapeCount);
            var counts = dense.GetBonesPerVertex();
            var weights = dense.GetAllBoneWeights();
            // The bone weights are one flat array, and k is the running offset of vertex v. For
            // counts [2, 3], vertex 0 reads weights 0–1 and vertex 1 reads weights 2–4. Each
            // vertex's weights must add up to 1 ± 0.001.
            for (int v = 0, k = 0; v < dense.vertexCount; k += counts[v], v++)
            {
                float sum = 0;
                for (int q = 0; q < counts[v]; q++) sum += weights[k + q].weight;
                Assert.InRange(sum, 0.999f, 1.001f);
            }

            var w = Services.Get<IWardrobe>();
            w.ChooseLegwear(Enumerable.Range(0, w.LegwearCount).First(i => w.LegwearLabel(i).Contains("立体")));
            run.Wait(0.3f);
            var stockings = a.GetComponent<StockingMesh>().Mesh;
            var bones = a.Animator;
            // World heights are divided by the 1.26 scale to get mesh metres. A world knee at 0.63
            // becomes 0.5, and the band is 0.154 / 1.26 ≈ 0.122.
            float knee = bones.GetBoneTransform(HumanBodyBones.LeftLowerLeg).position.y / a.transform.lossyScale.y;
            float band = (0.15f + 0.004f) / a.transform.lossyScale.y;          // bandAboveKnee + contactStrip, in mesh metres
            Assert.All(stockings.vertices, p => Assert.True(p.y <= knee + band + 0.002f, p.ToString()));
            Assert.True(stockings.vertices.Min(p => p.y) < 0.02f);             // down to the toes
            var sides = new List<Vector4>();
            stockings.GetUVs(2, sides);
            // UV channel 2 holds a side flag: x is 1 for vertices with positive x and 0 for the
            // rest.
            Assert.All(stockings.vertices.Zip(sides, (p, s) => (p, s)), x => Assert.Equal(x.p.x > 0 ? 1f : 0f, x.s.x));

            var parker = a.GetComponentsInChildren<SkinnedMeshRenderer>().First(r => r.name == "parker");
            w.Choose(2);                                                       // short sleeves: forearm triangles cut
            // The mesh is read after Choose(2), because choosing replaces the parker's mesh.
            var cut = parker.sharedMesh;
            var bw = cut.boneWeights;
            var arm = parker.bones.Select(b => b.name.Contains("LowerArm") || b.name.Contains("Hand")).ToArray();
            // For each of a vertex's four bone influences, the weight is added when the bone's
            // name contains LowerArm or Hand.
            float Arm(int v) => (arm[bw[v].boneIndex0] ? bw[v].weight0 : 0) + (arm[bw[v].boneIndex1] ? bw[v].weight1 : 0)
                              + (arm[bw[v].boneIndex2] ? bw[v].weight2 : 0) + (arm[bw[v].boneIndex3] ? bw[v].weight3 : 0);
            var t = cut.triangles;
            // No remaining triangle may have all three corners more than half weighted to the
            // forearm or hand.
            for (int i = 0; i < t.Length; i += 3) Assert.False(Arm(t[i]) > 0.5f && Arm(t[i + 1]) > 0.5f && Arm(t[i + 2]) > 0.5f);
        }
    }
}
