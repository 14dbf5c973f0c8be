/*
 * Runs the TimeFreeze mod end to end through Host. Each test resets static engine and menu state,
 * points MelonUtils.GameDirectory at a fresh temporary folder and may write sound files. It then
 * builds a level with Host commands, presses X and checks bodies, NPCs, time, screen effects,
 * lights and sounds. Console output and Host's own output both go to _log, so log checks see the
 * mod's messages and command errors together. Dispose puts the console back and deletes both sound
 * folders, so no test's files reach the next.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using NAudio.Wave;
using TimeFreeze.Example;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

// The stand-ins hold static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TimeFreeze.Tests
{
    // Each test builds a level and loads the mod through the example host, as MelonLoader would.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// This is the mod's own sound folder beside the test binaries, unlike the per-test user
        /// folder. It is shared by all tests, so Dispose must delete it.
        /// </summary>
        private static readonly string ModSounds = Path.Combine(AppContext.BaseDirectory, "Sounds");
        /// <summary>
        /// A new folder for every test instance; it becomes MelonUtils.GameDirectory, with user
        /// sounds under UserData/TimeFreeze/Sounds.
        /// </summary>
        private readonly string _gameDir = Path.Combine(Path.GetTempPath(), "timefreeze-" + Guid.NewGuid());
        private readonly string _userSounds;
        private readonly StringWriter _log = new StringWriter();
        private readonly TextWriter _console = Console.Out;
        private Host _host;

        public JobTests()
        {
            // FindObjectsOfTypeAll returns an array, so destroying objects inside the loop does
            // not disturb it. Destroying a GameObject also removes its children and components.
            foreach (var o in Resources.FindObjectsOfTypeAll<UnityEngine.Object>()) UnityEngine.Object.Destroy(o);
            Page.Root.RemoveAll();
            Time.timeScale = 1f;
            Time.fixedDeltaTime = 0.02f;
            RenderSettings.fog = false;
            // These statics outlive a test, so each one is reset to its starting value before a
            // new host is made.
            TimeManager.slowMoEnabled = true;
            _userSounds = Path.Combine(_gameDir, "UserData", "TimeFreeze", "Sounds");
            Directory.CreateDirectory(_userSounds);
            MelonUtils.GameDirectory = _gameDir;
            // The console is captured before the host exists, so messages from the mod's
            // initialization are caught too.
            Console.SetOut(_log);
        }

        public void Dispose()
        {
            Console.SetOut(_console);
            Directory.Delete(_gameDir, true);
            if (Directory.Exists(ModSounds)) Directory.Delete(ModSounds, true);
        }

        private Host Start(params string[] level)
        {
            // The host, and with it the mod, is created before any level command runs.
            _host = new Host(_log);
            Run(level);
            return _host;
        }

        private void Run(params string[] commands)
        {
            // The result of Execute is ignored, and errors in a command only reach _log, so a bad
            // level line fails no test by itself.
            foreach (var command in commands) _host.Execute(command);
        }

        private Rigidbody Body(string name) => _host.Body(name);

        private static void WriteWav(string path, int samples)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Silent 16-bit mono at 10000 Hz, two bytes per sample: 1000 samples last 0.1 s and
            // 5000 last 0.5 s.
            using var writer = new WaveFileWriter(path, new WaveFormat(10000, 16, 1));
            writer.Write(new byte[samples * 2], 0, samples * 2);
        }

        /// <summary>
        /// Single requires exactly one audio source, the mod's; the value is null until something
        /// has played.
        /// </summary>
        private string LastSound => Resources.FindObjectsOfTypeAll<AudioSource>().Single().lastPlayed?.name;

        private void AssertFrozen(string name, bool frozen)
        {
            // Frozen means kinematic and still; for a body not frozen only the kinematic flag is
            // checked.
            Assert.Equal(frozen, Body(name).isKinematic);
            if (frozen) Assert.Equal(Vector3.zero, Body(name).velocity);
        }

        [Fact]
        public void Load_CreatesTheModNamedByMelonInfoAndItsMenu()
        {
            Start();
            Assert.Equal("TimeFreezeController", _host.Info.SystemType.Name);
            Assert.Contains("[TimeFreeze] Initialized", _log.ToString());
            Assert.Equal("MOD: ON (Left X: Freeze)", _host.MenuPage.Elements.Single().Name);
            // A spatialBlend of 0 means the mod made its sound 2D.
            Assert.Equal(0f, Resources.FindObjectsOfTypeAll<AudioSource>().Single().spatialBlend);
        }

        [Fact]
        public void Sounds_FreezePlaysStopAndResumePlaysResume()
        {
            // The stop sound is in the mod folder and the resume sound, with a space in its name,
            // is in the user folder; both are expected to be found. The 0.1 s in the log comes
            // from 1000 samples at 10000 Hz.
            WriteWav(Path.Combine(ModSounds, "time-stop.wav"), 1000);
            WriteWav(Path.Combine(_userSounds, "time resume.wav"), 5000);
            Start("x");
            Assert.Equal("time-stop", LastSound);
            Assert.Contains("Played sound: time-stop, length: 0.1s", _log.ToString());
            Run("x");
            Assert.Equal("time resume", LastSound);
        }

        [Fact]
        public void Sounds_UndecodableIsPassedOver_ModFolderWins_Mp3Loads()
        {
            Directory.CreateDirectory(ModSounds);
            // A text file with a .wav name cannot be decoded, so LoadAudioClip gives null. The
            // test expects time stop from the same mod folder to be chosen over freeze_stop from
            // the user folder.
            File.WriteAllText(Path.Combine(ModSounds, "time-stop.wav"), "not a sound");
            WriteWav(Path.Combine(ModSounds, "time stop.wav"), 1000);
            WriteWav(Path.Combine(_userSounds, "freeze_stop.wav"), 1000);
            // tone.mp3 is copied from the test binaries' folder and should load through the MP3
            // path.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "tone.mp3"), Path.Combine(_userSounds, "freeze_resume.mp3"));
            Start("x");
            Assert.Equal("time stop", LastSound);
            Run("x");
            Assert.Equal("freeze_resume", LastSound);
        }

        [Fact]
        public void Sounds_NoneAtAllWarnsAndStillFreezes()
        {
            Start("body crate 2 1 0 0", "x");
            Assert.Contains("[Warning] [TimeFreeze] No sounds loaded!", _log.ToString());
            AssertFrozen("crate", true);
        }

        [Fact]
        public void LateInit_MakesAnOffGlobalVolumeAndTheMenuPage()
        {
            Start();
            // The mod is expected to add exactly one global volume at priority 100, switched off
            // until a freeze, with all four effects.
            var volume = Resources.FindObjectsOfTypeAll<Volume>().Single();
            Assert.True(volume.isGlobal);
            Assert.Equal(100f, volume.priority);
            Assert.False(volume.enabled);
            Assert.True(volume.profile.Has<ColorAdjustments>() && volume.profile.Has<Bloom>() && volume.profile.Has<Vignette>() && volume.profile.Has<ChromaticAberration>());
            Assert.Equal(Color.cyan, _host.MenuPage.Color);
            Assert.Equal(Color.green, _host.MenuPage.Elements.Single().Color);
        }

        [Fact]
        public void LateInit_ReusesAVolumeThatHasColorAdjustments()
        {
            // This scene volume has colour adjustments at saturation 20 and bloom at intensity 2.
            // The test expects the mod to reuse it rather than add a second volume, and to restore
            // these values on resume.
            var existing = new GameObject("SceneVolume").AddComponent<Volume>();
            existing.profile = ScriptableObject.CreateInstance<VolumeProfile>();
            var colour = existing.profile.Add<ColorAdjustments>();
            colour.saturation.value = 20f;
            existing.profile.Add<Bloom>().intensity.value = 2f;
            Start();
            Assert.True(existing.enabled);
            Run("x");
            Assert.Same(existing, Resources.FindObjectsOfTypeAll<Volume>().Single());
            Assert.Equal(-100f, colour.saturation.value);
            // Resume gives the scene's volume its own values back.
            Run("x");
            existing.profile.TryGet<Bloom>(out var bloom);
            Assert.Equal((true, 20f, true, 2f), (existing.enabled, colour.saturation.value, bloom.active, bloom.intensity.value));
        }

        [Fact]
        public void Freeze_StopsBodiesNpcsTimeAndTintsTheScreen()
        {
            // Slow motion at 0.5 is set before the freeze. The freeze is still expected to put
            // time scale and fixed step back to 1 and 0.02.
            Start("body crate 2 1 0 0", "npc grunt", "light lamp point 2", "light sun directional 1", "slowmo 0.5", "x");
            AssertFrozen("crate", true);
            AssertFrozen("pelvis", false);
            Assert.False(Resources.FindObjectsOfTypeAll<BehaviourPuppet>().Single().enabled);
            Assert.False(Resources.FindObjectsOfTypeAll<Animator>().Single().enabled);
            Assert.Equal((1f, 0.02f), (Time.timeScale, Time.fixedDeltaTime));
            Assert.False(TimeManager.slowMoEnabled);
            Assert.False(_host.Vitals.slowTimeEnabled);
            var volume = Resources.FindObjectsOfTypeAll<Volume>().Single();
            volume.profile.TryGet<ColorAdjustments>(out var colour);
            Assert.True(volume.enabled);
            Assert.Equal((-100f, 50f), (colour.saturation.value, colour.contrast.value));
            Assert.True(RenderSettings.fog);
            var lights = Resources.FindObjectsOfTypeAll<Light>();
            // lights[0] is the lamp because the live list keeps creation order. The point lamp's
            // intensity is expected to go from 2 to 2.3, while the directional sun keeps 1.
            Assert.Equal(2.3f, lights[0].intensity, 3);
            Assert.Equal(0.94f, lights[0].color.r, 3);
            Assert.Equal(1f, lights[1].intensity);
        }

        [Fact]
        public void Resume_PutsEverythingBack()
        {
            // max_timeScaleStep is a private static field set to 3 by reflection; after a freeze
            // and resume it must still be 3.
            var maxStep = typeof(TimeManager).GetField("max_timeScaleStep", BindingFlags.NonPublic | BindingFlags.Static);
            maxStep.SetValue(null, 3);
            Start("body crate 2 1 0 0", "npc grunt", "light lamp point 2", "x", "x");
            Assert.Equal(3, maxStep.GetValue(null));
            AssertFrozen("crate", false);
            // The crate gets back its starting velocity of (1, 0, 0).
            Assert.Equal(new Vector3(1, 0, 0), Body("crate").velocity);
            Assert.True(Resources.FindObjectsOfTypeAll<BehaviourPuppet>().Single().enabled);
            Assert.True(Resources.FindObjectsOfTypeAll<Animator>().Single().enabled);
            Assert.True(TimeManager.slowMoEnabled && _host.Vitals.slowTimeEnabled);
            var volume = Resources.FindObjectsOfTypeAll<Volume>().Single();
            volume.profile.TryGet<ColorAdjustments>(out var colour);
            Assert.Equal((false, 0f), (volume.enabled, colour.saturation.value));
            Assert.False(RenderSettings.fog);
            Assert.Equal((2f, Color.white), (Resources.FindObjectsOfTypeAll<Light>().Single().intensity, Resources.FindObjectsOfTypeAll<Light>().Single().color));
        }

        [Fact]
        public void Resume_DuringSlowMotionComesBackToIt()
        {
            Start("slowmo 0.5", "x", "x");
            Assert.Equal(0.5f, Time.timeScale);
        }

        [Fact]
        public void Resume_KinematicBodiesStayStillButLightOrShellLikeOnesMadeKinematicWhileFrozenAreFreed()
        {
            // anvil and pebble were kinematic before the freeze. chip (0.3 kg) and Shell (5 kg)
            // were made kinematic during it. grunt is an NPC body made kinematic and light during
            // the freeze.
            Start("body anvil 5 1 0 0 kinematic", "body pebble 0.3 0 0 0 kinematic", "x",
                "body chip 0.3 0 0 0 kinematic", "body Shell 5 0 0 0 kinematic", "npc grunt");
            Body("grunt").isKinematic = true;
            Body("grunt").mass = 0.1f;
            Run("x");
            AssertFrozen("anvil", true);
            AssertFrozen("pebble", true);
            AssertFrozen("chip", false);
            AssertFrozen("Shell", false);
            AssertFrozen("grunt", true);
        }

        [Fact]
        public void SlowMotion_IsBlockedOnlyWhileFrozen()
        {
            // While frozen, slowmo 0.3 must leave the time scale at 1; after the resume the same
            // command takes effect.
            Start("x", "slowmo 0.3");
            Assert.Equal(1f, Time.timeScale);
            Run("x", "slowmo 0.3");
            Assert.Equal(0.3f, Time.timeScale);
        }

        [Fact]
        public void Grab_HeldBodyMovesAndKeepsItsReleaseSpeedThroughResume()
        {
            // Grabbing while frozen frees the held bodies. The move sets a release speed of 3, and
            // three frames after the release the crate is frozen again.
            Start("body crate 2 1 0 0", "npc grunt", "x", "grab left crate", "grab right grunt", "frames 3");
            AssertFrozen("crate", false);
            Run("move crate 3 0 0", "release left", "frames 3");
            AssertFrozen("crate", true);
            Run("x");
            // Resume restores the speed at release, 3, not the crate's starting speed of 1.
            Assert.Equal(new Vector3(3, 0, 0), Body("crate").velocity);
            // An NPC still held at resume runs again.
            Assert.True(Resources.FindObjectsOfTypeAll<BehaviourPuppet>().Single().enabled);
            Assert.True(Resources.FindObjectsOfTypeAll<Animator>().Single().enabled);
        }

        [Fact]
        public void Grab_FreesJointChildAndParentBodiesButNeverThePlayers()
        {
            // The lid is jointed to the crate and part is the crate's child. The crate is a child
            // of handle and is jointed to the player's pelvis, while far is joined to nothing.
            Start("body crate 2 0 0 0", "body lid 1 0 0 0", "body part 1 0 0 0", "body handle 1 0 0 0", "body far 1 0 0 0",
                "joint crate lid", "parent part crate", "parent crate handle", "joint crate pelvis", "x", "grab right crate", "frames 3");
            foreach (var name in new[] { "crate", "lid", "part", "handle", "pelvis" }) AssertFrozen(name, false);
            AssertFrozen("far", true);
            Run("release right", "frames 3");
            foreach (var name in new[] { "crate", "lid", "part", "handle" }) AssertFrozen(name, true);
            // The pelvis belongs to the player, so it stays dynamic after the release while the
            // others freeze again.
            AssertFrozen("pelvis", false);
        }

        [Fact]
        public void GrabAhead_TriggerFreesTheHoveredBodyAndWhatIsJoinedToIt()
        {
            Start("body crate 2 1 0 0", "body lid 1 0 0 0", "joint crate lid", "x", "hover left crate");
            // A press on a frame that is not one of the every-third-frame checks.
            while ((Time.frameCount + 1) % 3 == 0) _host.Frame();
            // Because of the loop above, the trigger's frame is not a multiple of 3, so only the
            // trigger press can free the hovered crate and its jointed lid.
            Run("trigger left");
            AssertFrozen("crate", false);
            AssertFrozen("lid", false);
        }

        [Fact]
        public void MenuToggle_OffResumesAndIgnoresX_OnAgainFreezes()
        {
            Start("body crate 2 1 0 0", "x");
            ((FunctionElement)_host.MenuPage.Elements.Single()).Press();
            // After the menu toggle, the button reads MOD: OFF in red.
            Assert.Equal(("MOD: OFF", Color.red), (_host.MenuPage.Elements.Single().Name, _host.MenuPage.Elements.Single().Color));
            AssertFrozen("crate", false);
            Run("x");
            AssertFrozen("crate", false);
            // click 1 presses the same toggle through Host and turns the mod on again, so the next
            // X freezes.
            Run("click 1", "x");
            AssertFrozen("crate", true);
        }

        [Fact]
        public void Unload_ResumesAndDestroysItsObjects()
        {
            Start("body crate 2 1 0 0", "x");
            // Unload is expected to resume first and then destroy the mod's audio source and
            // volume.
            _host.Unload();
            AssertFrozen("crate", false);
            Assert.Empty(Resources.FindObjectsOfTypeAll<AudioSource>());
            Assert.Empty(Resources.FindObjectsOfTypeAll<Volume>());
        }
    }
}
