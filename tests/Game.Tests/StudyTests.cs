using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace Game.Tests
{
    /// <summary>Writes the character's rest pose back before the rig samples, as its clip would every frame.</summary>
    public sealed class RestPose : MonoBehaviour
    {
        (Transform bone, Quaternion rotation)[] pose;
        void Start() => pose = GetComponentsInChildren<Transform>().Select(t => (t, t.localRotation)).ToArray();
        void Update() { foreach (var (bone, rotation) in pose) bone.localRotation = rotation; }
    }

    public class StudyTests
    {
        const string Cycle = "Assets/Study/Room_Day_Cycle.unity", LightStudy = "Assets/Study/Room_Day_LightStudy.unity";
        const string Viewer = "Study_Viewer", RealToon = "Study_RealToon";

        static StudySpaceMotion Rig => UnityEngine.Object.FindFirstObjectByType<StudySpaceMotion>();
        static StudyViewer View => UnityEngine.Object.FindFirstObjectByType<StudyViewer>();

        [Theory]
        [InlineData(Cycle, true, true, true)]
        [InlineData(LightStudy, true, false, false)]
        [InlineData("Assets/Study/Room_Day_SceneStudy.unity", true, true, false)]
        public void RoomComponentsAttachByScenePath(string scene, bool faceLight, bool feet, bool lens)
        {
            using var run = new GameRun(scene: scene);
            Assert.Equal(faceLight, Rig.GetComponent<StudyFaceRoomLight>() != null);
            Assert.Equal(feet, Rig.GetComponent<StudyFootGrounding>() != null);
            Assert.Equal(lens, Rig.GetComponent<StudyLensRuntime>() != null);
        }

        [Theory]
        [InlineData(Viewer, "--study-smoke", "result.txt")]
        [InlineData(Viewer, "--study-record --study-frame-dir {0}", "frame_0000.png")]
        [InlineData(Viewer, "--study-motion --study-frame-dir {0}", "frame_0000.png")]
        [InlineData(RealToon, "--realtoon-capture --realtoon-capture-dir {0}", "FAILED.txt")]
        [InlineData(Cycle, "--space-audit --capture-dir {0}", "report.json")]
        public void HeadlessRunsReportBlankFramesAndExitWithOne(string scene, string args, string file)
        {
            var dir = GameRun.NewFolder();
            using var run = new GameRun(scene: scene, args: string.Format(args, dir).Split(' '));
            run.Wait(60);
            Assert.True(EngineHost.QuitRequested);
            Assert.Equal(1, EngineHost.ExitCode);
            // The smoke run writes beside the player's data folder (Application.dataPath's parent).
            var written = File.ReadAllText(Path.Combine(args.Contains("{0}") ? dir : Path.Combine(AppContext.BaseDirectory, "RuntimeValidation"), file));
            if (file == "result.txt") Assert.Contains("Supported material slots: 3/3\nNonblank rendered frames: False\nErrors: 3", written);
            if (file == "FAILED.txt") Assert.Contains("Success=False saved=0 expected=9", written);
            if (file == "report.json") Assert.Contains("\"blank\": 36", written);
            Assert.False(File.Exists(Path.Combine(dir, "record.txt")));
        }

        [Fact]
        public void RoomKeysAndButtonsSwitchTheirStudies()
        {
            using var run = new GameRun(scene: Cycle);
            run.Wait(0.5f);
            var rig = Rig;
            var env = rig.GetComponent<StudyRoomEnvironment>();
            var bed = UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None).Single(r => r.name == "Furniture_Relax_Bed");
            Assert.Equal(ShadowCastingMode.Off, bed.shadowCastingMode);
            run.Do("key T", "key G", "key K", "key Y", "key X", "key I", "key B", "key L");
            Assert.False(rig.GetComponent<StudyDayCycle>().auto);
            Assert.False(rig.GetComponent<StudyFaceRoomLight>().active);
            Assert.False(rig.GetComponent<StudyFootGrounding>().active);
            Assert.Equal(ShadowCastingMode.On, bed.shadowCastingMode);
            Assert.Equal(1, rig.face.GetComponent<StudyRuskEyes>().preview);
            Assert.True(rig.GetComponent<StudyInteriorExposure>().active);
            Assert.True(RenderSettings.sun == env.oldKey && env.oldKey.enabled);
            Assert.False(rig.GetComponent<StudyRuskAlignment>().aligned);
            Assert.Equal("Rusk_Hair", rig.GetComponent<StudyRuskDetails>().slots[1].renderer.sharedMaterial.name);
            run.Do("click T Time of day");
            Assert.True(rig.GetComponent<StudyDayCycle>().auto);
        }

        [Fact]
        public void ViewerKeysChangeShotOrbitAndMaterials()
        {
            using var run = new GameRun(scene: Viewer);
            run.Wait(0.1f);
            var view = View;
            var hair = (SkinnedMeshRenderer)view.materials[1].renderer;
            run.Do("key 4");
            Assert.Equal(3, view.shot);
            Assert.Equal(30f, view.viewCamera.fieldOfView);
            Assert.Equal(-55f, view.orbitDegrees);
            run.Do("key O", "key B");
            Assert.True(view.automaticOrbit && view.originalMaterials);
            Assert.Same(view.materials[1].originalMesh, hair.sharedMesh);
            Assert.Equal("P05_hair_A", hair.sharedMaterial.name);
        }

        [Fact]
        public void DayCycleSetsLightsAndSkyFromItsKeys()
        {
            using var run = new GameRun(scene: Cycle);
            var cycle = Rig.GetComponent<StudyDayCycle>();
            cycle.auto = false;
            cycle.hour = 20f;
            run.Wait(0.02f);
            // 20:00 lies 1.5 h into evening (18.5) -> night (24), eased: t = 0.1826.
            float t = 0.18257f;
            Assert.Equal("20:00", cycle.Clock);
            Assert.Equal("evening->night 0.18", cycle.Segment);
            Assert.Equal(1.8f * (1 - t), cycle.sun.intensity, 3);
            Assert.Equal(Mathf.Lerp(1f, 0.3f, t), cycle.window.intensity, 3);
            Assert.Equal(Mathf.Lerp(0.6f, 0.15f, t), RenderSettings.skybox.GetFloat("_Exposure"), 3);
            Assert.Equal("Cycle sky (runtime)", RenderSettings.skybox.name);
            UnityEngine.Object.FindFirstObjectByType<Volume>().profile.TryGet(out ColorAdjustments color);
            Assert.Equal(Mathf.Lerp(0.3f, 0.6f, t), color.postExposure.value, 3);
            Assert.Equal(Mathf.Lerp(0.7f, 0.2f, t), Rig.GetComponent<StudyWindowHaze>().intensity, 3);
            Assert.Single(LightmapSettings.lightmaps);
        }

        [Theory]
        [InlineData(640, 360, true)]
        [InlineData(3840, 2160, true)]
        [InlineData(3856, 2169, false)]
        [InlineData(1280, 800, false)]
        [InlineData(656, 369, false)]
        public void CaptureSizeMustBeEven16By9WithinBounds(int width, int height, bool valid)
        {
            using var run = new GameRun(scene: Viewer);
            var view = View;
            if (valid) { view.SetCaptureSize(width, height); Assert.Equal(height, view.captureHeight); }
            else Assert.Throws<ArgumentException>(() => view.SetCaptureSize(width, height));
        }

        [Theory]
        [InlineData("Study_P05_skin", null)]
        [InlineData("Nope", "Preset material missing: Nope")]
        public void PresetOverridesViewerCameraAndMaterialCopies(string material, string error)
        {
            var file = Path.Combine(GameRun.NewFolder(), "preset.json");
            File.WriteAllText(file, "{\"roomBounce\":7.5,\"renderScale\":3,\"antialiasing\":\"smaa\",\"taaBlend\":0.8,\"captureWidth\":1280,\"captureHeight\":720," +
                "\"materials\":[{\"material\":\"" + material + "\",\"properties\":[{\"name\":\"_ShadowStrength\",\"value\":0.2}]}]}");
            using var run = new GameRun(scene: Viewer, args: new[] { "--study-preset", file });
            var logs = new List<string>();
            Application.logMessageReceived += (m, s, type) => logs.Add(m);
            run.Wait(0.02f);
            var view = View;
            var data = view.viewCamera.GetUniversalAdditionalCameraData();
            Assert.Equal(7.5f, view.bounce.intensity);
            Assert.Equal(2f, UniversalRenderPipeline.asset.renderScale);
            Assert.Equal(AntialiasingMode.SubpixelMorphologicalAntiAliasing, data.antialiasing);
            Assert.Equal(0.8f, data.taaSettings.baseBlendFactor);
            Assert.Equal(0.9f, data.taaSettings.varianceClampScale);
            Assert.Equal(1280, view.captureWidth);
            if (error != null) { Assert.Contains(logs, l => l.Contains(error)); return; }
            Assert.Contains("STUDY_PRESET_APPLIED preset.json", logs);
            Assert.Equal(0.2f, view.materials[0].renderer.sharedMaterials[0].GetFloat("_ShadowStrength"));
            Assert.Equal(0.35f, Resources.Load<Material>("Study/Viewer/Study_P05_skin").GetFloat("_ShadowStrength"));
        }

        [Theory]
        [InlineData(0f, "night->morning 0.00")]
        [InlineData(9.5f, "morning->noon 0.50")]
        [InlineData(12.5f, "noon->evening 0.00")]
        [InlineData(23.99f, "evening->night 1.00")]
        public void DayCycleFindsTheSegmentAroundTheHour(float hour, string segment)
        {
            using var run = new GameRun(scene: Cycle);
            run.Wait(0.02f);
            var cycle = Rig.GetComponent<StudyDayCycle>();
            cycle.hour = hour;
            cycle.Apply();
            Assert.Equal(segment, cycle.Segment);
        }

        [Fact]
        public void BindingValidatorCountsRecordsHairAndFailures()
        {
            using var run = new GameRun(scene: Viewer);
            run.Wait(0.02f);
            var view = View;
            var errors = new List<string>();
            StudySmokeBindings.Validate(view, false, "study", errors);
            Assert.Empty(errors);
            // The hair shows its original mesh (no UV2) and the body loses a slot while study is expected.
            ((SkinnedMeshRenderer)view.materials[1].renderer).sharedMesh = view.materials[1].originalMesh;
            view.materials[0].renderer.sharedMaterials = view.materials[0].study.Take(1).ToArray();
            StudySmokeBindings.Validate(view, false, "broken", errors);
            Assert.Equal(3, errors.Count);
            Assert.Contains("Binding broken: P05_Body material slot count differs.", errors);
        }

        [Fact]
        public void FootGroundingStepsWhenTheBodyTurnsAndKeepsFeetOnTarget()
        {
            using var run = new GameRun(scene: Cycle);
            Rig.animator.gameObject.AddComponent<RestPose>();
            run.Wait(1f);
            var feet = Rig.GetComponent<StudyFootGrounding>();
            Assert.Equal(0, feet.Steps);
            Rig.yaw += 30f;
            run.Wait(2f);
            Assert.Equal(2, feet.Steps);
            Assert.InRange(feet.MaxResidual, 0f, 0.001f);
            Assert.InRange(feet.MaxDrop, 0.001f, 0.05f);
            Assert.Contains("steps=2", feet.Status);
        }
    }
}
