/*
 * Freezes the scene when the left controller's A button goes down, and resumes it on the next
 * press. A freeze makes every non-player rigidbody kinematic and saves its velocities, and
 * switches off NPC puppets and animators. It neutralises game slow motion through reflection and a
 * Harmony prefix, and gives the scene a grey, cool-tinted look with post-processing, fog and light
 * changes plus a sound. While frozen, a body a hand grabs, or hovers over while pulling the
 * trigger, is thawed along with bodies joined or parented to it, and a grabbed group is refrozen
 * on release. All state lives in fields of the single mod instance; a static reference lets the
 * Harmony prefix read the freeze flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.IO;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using AudioImportLib;

namespace TimeFreezeMod
{
    /// <summary>
    /// MelonLoader mod entry point; MelonLoader calls the overridden lifecycle methods, and each
    /// freeze or resume runs inside OnUpdate on the main thread.
    /// </summary>
    public class TimeFreezeController : MelonMod
    {
        /// <summary>
        /// Raised by OnUpdate when the button goes down and cleared right after ToggleFreeze runs
        /// in the same frame.
        /// </summary>
        private volatile bool _pendingToggleFreeze;
        /// <summary>
        /// Flipped by the BoneMenu button; while false, OnUpdate returns at once, so no input is
        /// read and no held-object checks run.
        /// </summary>
        private volatile bool _modEnabled = true;
        /// <summary>
        /// One entry per body frozen, holding its state from just before the freeze. A body leaves
        /// the list when grabbed and gets a new entry when released. UnfreezeRigidbodies restores
        /// every entry and empties the list.
        /// </summary>
        private readonly List<FrozenRigidbody> _frozenObjects = new List<FrozenRigidbody>(256);
        /// <summary>
        /// Player rig bodies, which are never frozen and never followed when
        /// GetAllConnectedRigidbodies walks joints and hierarchy.
        /// </summary>
        private readonly HashSet<Rigidbody> _playerRbs = new HashSet<Rigidbody>(32);
        /// <summary>
        /// True from the start of FreezeTime until the start of UnfreezeTime; the Harmony prefix
        /// reads it through _instance.
        /// </summary>
        private bool _isFrozen;
        /// <summary>
        /// While false, CachePlayerRigidbodies always rebuilds, so the first freeze never uses an
        /// empty player set.
        /// </summary>
        private bool _playerRbsCached;
        /// <summary>
        /// Time of the last player-set rebuild, compared with PlayerRbsCacheInterval.
        /// </summary>
        private float _lastCacheTime = -999f;
        /// <summary>
        /// Seconds a player-set rebuild stays valid before CachePlayerRigidbodies builds it again.
        /// </summary>
        private const float PlayerRbsCacheInterval = 2f;
        // Grab prediction: objects recently grabbed won't be refrozen until player lets go
        private const int RecentlyGrabbedGraceFrames = 10;
        // Held objects that should never be frozen
        private readonly Dictionary<Rigidbody, FrozenRigidbody> _heldObjects = new Dictionary<Rigidbody, FrozenRigidbody>(32);
        /// <summary>
        /// Bodies seen in a hand on the previous check; a body here but not in _currHeldObjects
        /// counts as released.
        /// </summary>
        private readonly HashSet<Rigidbody> _prevHeldObjects = new HashSet<Rigidbody>(32);
        /// <summary>
        /// Bodies found in a hand on the current check, filled by CheckHand after being cleared.
        /// </summary>
        private readonly HashSet<Rigidbody> _currHeldObjects = new HashSet<Rigidbody>(32);
        /// <summary>
        /// Body to remaining checks. Each HandleHeldObjects call subtracts one, and that call runs
        /// every third frame, so a count of 10 lasts about 30 frames. Entries go at zero or on
        /// release.
        /// </summary>
        private readonly Dictionary<Rigidbody, int> _recentlyGrabbed = new Dictionary<Rigidbody, int>(32);
        /// <summary>
        /// Looked up on the first freeze and reused by later freezes and resumes.
        /// </summary>
        private BodyVitals _cachedVitals;
        // Cached lights to restore
        private Light[] _cachedLights;
        /// <summary>
        /// Pre-freeze colour and intensity of every non-directional light, filled by
        /// BackupVisualState and emptied by RestoreVisualState.
        /// </summary>
        private readonly List<SavedLight> _savedLights = new List<SavedLight>(32);
        /// <summary>
        /// Keyed by each NPC body, so several bodies of one NPC map to the same puppet.
        /// </summary>
        private readonly Dictionary<Rigidbody, BehaviourPuppet> _npcPuppets = new Dictionary<Rigidbody, BehaviourPuppet>(32);
        /// <summary>
        /// Keyed like _npcPuppets; the animator is the nearest one found upward from the body.
        /// </summary>
        private readonly Dictionary<Rigidbody, Animator> _npcAnimators = new Dictionary<Rigidbody, Animator>(32);
        // Bodies that were kinematic before the freeze; the resume cleanup leaves them kinematic.
        private readonly HashSet<Rigidbody> _kinematicBeforeFreeze = new HashSet<Rigidbody>(256);

        /// <summary>
        /// Saved physics state of one body. As a struct it is copied on every list or dictionary
        /// read. Velocities are only written back when WasKinematic is false.
        /// </summary>
        private struct FrozenRigidbody
        {
            public Rigidbody Rb;
            public bool WasKinematic;
            public Vector3 Velocity;
            public Vector3 AngularVelocity;
        }

        /// <summary>
        /// Pre-freeze look of one light, written back on resume.
        /// </summary>
        private struct SavedLight
        {
            public Light Light;
            public float OrigIntensity;
            public Color OrigColor;
        }

        // Audio
        private AudioClip _stopSound;
        /// <summary>
        /// Loaded by LoadSounds and played when time resumes; stays null when no candidate file
        /// loads.
        /// </summary>
        private AudioClip _resumeSound;
        /// <summary>
        /// Loaded from the same folders as the other clips.
        /// </summary>
        private AudioClip _scrubSound;
        /// <summary>
        /// Host object for _audioSource; kept across scene loads and rebuilt by EnsureAudioSource
        /// if it goes away.
        /// </summary>
        private GameObject _audioObj;
        /// <summary>
        /// Non-spatial source that plays both freeze and resume clips as one-shots.
        /// </summary>
        private AudioSource _audioSource;

        // Post-process
        private Volume _postProcessVolume;
        /// <summary>
        /// Override found in or added to the chosen volume's profile by SetupPostProcessing; null
        /// only if that setup failed.
        /// </summary>
        private ColorAdjustments _colorAdjustments;
        /// <summary>
        /// Bloom override of the chosen profile, set to a faint cool glow during a freeze.
        /// </summary>
        private Bloom _bloom;
        /// <summary>
        /// Vignette override of the chosen profile, darkened at the edges during a freeze.
        /// </summary>
        private Vignette _vignette;
        /// <summary>
        /// Chromatic aberration override of the chosen profile, raised slightly during a freeze.
        /// </summary>
        private ChromaticAberration _chromaticAberration;
        /// <summary>
        /// The volume's enabled state when SetupPostProcessing chose it; RestoreVisualState writes
        /// it back after every freeze.
        /// </summary>
        private bool _origPostProcessEnabled;
        // The volume's values at the freeze, so a reused scene volume gets its own back
        private float _origSaturation;
        private float _origContrast;
        private float _origPostExposure;
        private Color _origColorFilter;
        private bool _origBloomActive;
        private float _origBloomIntensity;
        private float _origBloomThreshold;
        private float _origBloomScatter;
        private Color _origBloomTint;
        private bool _origVignetteActive;
        private float _origVignetteIntensity;
        private float _origVignetteSmoothness;
        private Color _origVignetteColor;
        private bool _origChromaticAberrationActive;
        private float _origChromaticAberrationIntensity;

        // Fog & visual state
        private bool _origFogEnabled;
        /// <summary>
        /// Fog colour from before the freeze, saved with the fog flag and density.
        /// </summary>
        private Color _origFogColor;
        /// <summary>
        /// Fog density from before the freeze, written back by RestoreVisualState.
        /// </summary>
        private float _origFogDensity;

        // BoneMenu
        private Page _boneMenuPage;

        // TimeManager for game time control
        private Type _timeManagerType;
        
        // Fields for forcing TimeManager to normal state
        private static FieldInfo _field_curTimeScale;
        /// <summary>
        /// Static non-public TimeManager fields found by CacheTimeManagerFields. Each stays null
        /// when its name is absent, and every write through it is then skipped.
        /// </summary>
        private static FieldInfo _field_tar_intensity;
        private static FieldInfo _field_lrp_time;
        private static FieldInfo _field_max_intensity;
        private static FieldInfo _field_cur_intensity;
        private static FieldInfo _field_tmp_intensity;
        private static FieldInfo _field_cur_timeScaleStep;
        private static FieldInfo _field_max_timeScaleStep;
        private static FieldInfo _field_slowMoEnabled;
        private static FieldInfo _field_isPaused;
        private static FieldInfo _field_controllingTime;

        // Save original TimeManager state
        private bool _origSlowTimeEnabled;
        /// <summary>
        /// Saved in FreezeTime and written back to Time.timeScale in UnfreezeTime.
        /// </summary>
        private float _origTimeScale;
        /// <summary>
        /// Saved in FreezeTime and written back to Time.fixedDeltaTime in UnfreezeTime.
        /// </summary>
        private float _origFixedDeltaTime;
        /// <summary>
        /// Boxed value as returned by FieldInfo.GetValue, so it can be written back whatever the
        /// field's type.
        /// </summary>
        private object _origMaxTimeScaleStep;

        // Singleton for Harmony patches
        private static TimeFreezeController _instance;

        /// <summary>
        /// Sets the static instance first, so the Harmony prefix can find it once patched. It then
        /// loads clips, finds a TimeManager class by reflection, and patches it. The search only
        /// looks at assemblies whose full name starts with Il2CppSLZ or Assembly-CSharp, in load
        /// order. Within each, it tries the exact candidate names first and then any class whose
        /// name contains TimeManager or TimeScale. The first hit anywhere wins, so an assembly
        /// loaded earlier with a TimeScale class beats an exact match in a later one.
        /// </summary>
        public override void OnInitializeMelon()
        {
            _instance = this;
            LoadSounds();
            MelonLogger.Msg("[TimeFreeze] Initialized. Left X: freeze, disables slow motion.");

            // Find TimeManager in Assembly-CSharp
            try
            {
                // Every assembly loaded into the domain at this point; assemblies loaded later are
                // not searched.
                System.Reflection.Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                foreach (System.Reflection.Assembly asm in assemblies)
                {
                    // Search in Il2cpp Marrow and Assembly-CSharp
                    if (!asm.FullName.StartsWith("Il2CppSLZ") && !asm.FullName.StartsWith("Assembly-CSharp"))
                        continue;

                    // Try to find by class name using various possible names
                    string[] possibleNames = new[] { "SLZ.Marrow.TimeManager", "TimeManager", "SLZ.Bonelab.TimeManager", "SLZ.TimeManager", "Marrow.TimeManager" };
                    // Candidate full names are tried in order, and the first class found stops the
                    // search in this assembly.
                    foreach (string name in possibleNames)
                    {
                        // Assembly.GetType returns null rather than throwing when the name is
                        // absent.
                        Type type = asm.GetType(name);
                        if (type != null && type.IsClass)
                        {
                            _timeManagerType = type;
                            break;
                        }
                    }

                    // An exact-name hit skips the slower full type scan.
                    if (_timeManagerType != null)
                        break;

                    // Search all types in this assembly for one containing "TimeManager"
                    if (_timeManagerType == null)
                    {
                        try
                        {
                            // GetTypes can throw ReflectionTypeLoadException when some types fail
                            // to load; the catch below still scans those that did.
                            Type[] types = asm.GetTypes();
                            foreach (Type type in types)
                            {
                                if (type.IsClass && (type.Name.Contains("TimeManager") || type.Name.Contains("TimeScale")))
                                {
                                    _timeManagerType = type;
                                    break;
                                }
                            }
                        }
                        catch (System.Reflection.ReflectionTypeLoadException ex)
                        {
                            // Try what we can
                            foreach (Type type in ex.Types)
                            {
                                // ex.Types holds null for each type that failed to load, hence the
                                // null check.
                                if (type != null && type.IsClass && (type.Name.Contains("TimeManager") || type.Name.Contains("TimeScale")))
                                {
                                    _timeManagerType = type;
                                    break;
                                }
                            }
                        }
                        catch { }
                    }

                    if (_timeManagerType != null)
                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors outside the per-assembly scan end the search; whatever was found before
                // stays set.
                MelonLogger.Error($"[TimeFreeze] Could not find TimeManager: {ex.Message}");
            }

            // Runs even when no type was found; ApplyTimeManagerPatch then returns without
            // patching.
            ApplyTimeManagerPatch();
        }

        /// <summary>
        /// Runs after OnInitializeMelon: it picks or creates the volume and builds the menu page.
        /// </summary>
        public override void OnLateInitializeMelon()
        {
            SetupPostProcessing();
            SetupBoneMenu();
        }

        /// <summary>
        /// Adds a prefix to SET_TIMESCALE so calls from the game do nothing while frozen, then
        /// caches the fields ForceTimeManagerNormal writes. Nothing is patched when no TimeManager
        /// type was found.
        /// </summary>
        private void ApplyTimeManagerPatch()
        {
            try
            {
                if (_timeManagerType == null) return;
                // Harmony instance whose identifier labels the patches applied here.
                var harmony = new HarmonyLib.Harmony("com.timefreeze.patch");

                // Patch SET_TIMESCALE to block time changes when frozen
                var setTimeScaleMethod = _timeManagerType.GetMethod("SET_TIMESCALE", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                if (setTimeScaleMethod != null)
                {
                    // Looked up by name string, so this must match the prefix method declared
                    // below.
                    var prefixMethod = typeof(TimeFreezeController).GetMethod("SetTimeScalePrefix", BindingFlags.NonPublic | BindingFlags.Static);
                    // Patched whether SET_TIMESCALE is public or non-public, since both flags were
                    // given to the lookup.
                    harmony.Patch(setTimeScaleMethod, prefix: new HarmonyMethod(prefixMethod));
                }
                else
                {
                    // Without the patch, the game can still change time scale during a freeze; the
                    // field writes in FreezeTime still run.
                    MelonLogger.Warning("[TimeFreeze] TimeManager.SET_TIMESCALE method not found");
                }

                // Cache fields for forcing TimeManager normal state
                CacheTimeManagerFields();
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"[TimeFreeze] Failed to patch TimeManager: {ex.Message}\n{ex.StackTrace}");
            }
        }

        // Prefix for SET_TIMESCALE - blocks time changes (pause/slow-mo) while frozen
        private static bool SetTimeScalePrefix(float intensity)
        {
            // Returning false makes Harmony skip SET_TIMESCALE. When _instance is null the ??
            // yields false, so the original runs. Harmony binds prefix parameters by name, so this
            // parameter is matched against the patched method's own parameters.
            if (TimeFreezeController._instance?._isFrozen ?? false)
            {
                // Block the original method from executing
                return false; // Skip original method
            }
            // When not frozen, the game's own time-scale change goes ahead untouched.
            return true; // Allow original method
        }

        // Static helper that forces TimeManager back to normal while frozen
        private static void ForceTimeManagerNormalStatic()
        {
            // Acts only while frozen and only when Time.timeScale has moved away from 1, so a
            // scale of exactly 1 costs no reflection writes.
            if (TimeFreezeController._instance?._isFrozen ?? false)
            {
                // Only force if time is being manipulated
                if (UnityEngine.Time.timeScale != 1f)
                {
                    TimeFreezeController._instance?.ForceTimeManagerNormal();
                }
            }
        }

        /// <summary>
        /// Resolves the static non-public fields once, so freezes do not repeat the reflection
        /// lookups. FieldInfo lookups return null instead of throwing when a name is absent.
        /// </summary>
        private void CacheTimeManagerFields()
        {
            if (_timeManagerType == null) return;

            try
            {
                // Each field is looked up on its own, so a missing name only disables its own
                // write.
                _field_curTimeScale = _timeManagerType.GetField("_curTimeScale", BindingFlags.Static | BindingFlags.NonPublic);
                _field_tar_intensity = _timeManagerType.GetField("tar_intensity", BindingFlags.Static | BindingFlags.NonPublic);
                _field_lrp_time = _timeManagerType.GetField("lrp_time", BindingFlags.Static | BindingFlags.NonPublic);
                _field_max_intensity = _timeManagerType.GetField("max_intensity", BindingFlags.Static | BindingFlags.NonPublic);
                _field_cur_intensity = _timeManagerType.GetField("cur_intensity", BindingFlags.Static | BindingFlags.NonPublic);
                _field_tmp_intensity = _timeManagerType.GetField("tmp_intensity", BindingFlags.Static | BindingFlags.NonPublic);
                _field_cur_timeScaleStep = _timeManagerType.GetField("cur_timeScaleStep", BindingFlags.Static | BindingFlags.NonPublic);
                _field_max_timeScaleStep = _timeManagerType.GetField("max_timeScaleStep", BindingFlags.Static | BindingFlags.NonPublic);
                _field_slowMoEnabled = _timeManagerType.GetField("_slowMoEnabled", BindingFlags.Static | BindingFlags.NonPublic);
                _field_isPaused = _timeManagerType.GetField("_isPaused", BindingFlags.Static | BindingFlags.NonPublic);
                _field_controllingTime = _timeManagerType.GetField("_controllingTime", BindingFlags.Static | BindingFlags.NonPublic);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning($"[TimeFreeze] Failed to cache TimeManager fields: {ex.Message}");
            }
        }

        /// <summary>
        /// Puts TimeManager into a neutral state. Intensity and scale fields become 1, lerp time 0,
        /// step counters 0, and the slow-mo, pause and control flags false. Time.timeScale is then
        /// set to 1 and fixedDeltaTime to 0.02, a 50 Hz physics step. The writes run in order
        /// inside one try, so an exception from any SetValue skips every write after it, including
        /// the Time values.
        /// </summary>
        private void ForceTimeManagerNormal()
        {
            try
            {
                if (_field_curTimeScale != null)   _field_curTimeScale.SetValue(null, 1f);
                if (_field_tar_intensity != null)    _field_tar_intensity.SetValue(null, 1f);
                if (_field_lrp_time != null)         _field_lrp_time.SetValue(null, 0f);
                if (_field_max_intensity != null)    _field_max_intensity.SetValue(null, 1f);
                if (_field_cur_intensity != null)    _field_cur_intensity.SetValue(null, 1f);
                if (_field_tmp_intensity != null)    _field_tmp_intensity.SetValue(null, 1f);
                // The step fields get a boxed int 0; SetValue throws if the field's type cannot
                // take an int.
                if (_field_cur_timeScaleStep != null) _field_cur_timeScaleStep.SetValue(null, 0);
                if (_field_max_timeScaleStep != null) _field_max_timeScaleStep.SetValue(null, 0);
                if (_field_slowMoEnabled != null)    _field_slowMoEnabled.SetValue(null, false);
                if (_field_isPaused != null)         _field_isPaused.SetValue(null, false);
                if (_field_controllingTime != null)  _field_controllingTime.SetValue(null, false);

                // Written after the fields, so Unity's clock ends at normal speed even if a field
                // write changed it.
                UnityEngine.Time.timeScale = 1f;
                UnityEngine.Time.fixedDeltaTime = 0.02f;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning($"[TimeFreeze] ForceTimeManagerNormal failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Only two fields are put back. The others keep the neutral values ForceTimeManagerNormal
        /// wrote until the game changes them.
        /// </summary>
        private void RestoreTimeManagerState()
        {
            try
            {
                // _origSlowTimeEnabled comes from BodyVitals.slowTimeEnabled, not from this field;
                // with no vitals found it holds its previous value, false at first.
                if (_field_slowMoEnabled != null) _field_slowMoEnabled.SetValue(null, _origSlowTimeEnabled);
                // Holds the value read in FreezeTime before it was set to 0.
                if (_field_max_timeScaleStep != null) _field_max_timeScaleStep.SetValue(null, _origMaxTimeScaleStep);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning($"[TimeFreeze] RestoreTimeManagerState failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Loads the freeze, resume and scrub clips, then makes a non-spatial AudioSource. Each
        /// clip list is tried in order, and the first file that exists and loads wins. The mod's
        /// own Sounds folder comes before UserData/TimeFreeze/Sounds. If the mod folder has
        /// time-stop.wav and UserData has freeze_stop.wav, the first is used. A file that exists
        /// but fails to load moves on to the next name.
        /// </summary>
        private void LoadSounds()
        {
            try
            {
                // Folder of this mod's assembly; the null-forgiving operator below assumes it has
                // a directory part.
                string modDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string modSoundsDir = Path.Combine(modDir!, "Sounds");
                // MelonUtils.GameDirectory is read through reflection as a public static property
                // and cast to string.
                string gameDir = (string)typeof(MelonUtils).GetProperty("GameDirectory", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)!.GetValue(null);
                string userDataSoundsDir = Path.Combine(gameDir, "UserData", "TimeFreeze", "Sounds");

                string[] stopNames = new[] {
                    Path.Combine(modSoundsDir, "time-stop.wav"),
                    Path.Combine(modSoundsDir, "freeze_stop.wav"),
                    Path.Combine(modSoundsDir, "time stop.wav"),
                    Path.Combine(modSoundsDir, "freeze_stop.mp3"),
                    Path.Combine(modSoundsDir, "time stop.mp3"),
                    Path.Combine(userDataSoundsDir, "freeze_stop.wav"),
                    Path.Combine(userDataSoundsDir, "freeze_stop.mp3"),
                    Path.Combine(userDataSoundsDir, "time stop.wav"),
                    Path.Combine(userDataSoundsDir, "time stop.mp3")
                };
                string[] resumeNames = new[] {
                    Path.Combine(modSoundsDir, "time-resume.wav"),
                    Path.Combine(modSoundsDir, "freeze_resume.wav"),
                    Path.Combine(modSoundsDir, "time resume.wav"),
                    Path.Combine(modSoundsDir, "freeze_resume.mp3"),
                    Path.Combine(modSoundsDir, "time resume.mp3"),
                    Path.Combine(userDataSoundsDir, "freeze_resume.wav"),
                    Path.Combine(userDataSoundsDir, "freeze_resume.mp3"),
                    Path.Combine(userDataSoundsDir, "time resume.wav"),
                    Path.Combine(userDataSoundsDir, "time resume.mp3")
                };
                string[] scrubNames = new[] {
                    Path.Combine(modSoundsDir, "freeze_scrub.wav"),
                    Path.Combine(modSoundsDir, "time scrub.wav"),
                    Path.Combine(modSoundsDir, "freeze_scrub.mp3"),
                    Path.Combine(modSoundsDir, "time scrub.mp3"),
                    Path.Combine(userDataSoundsDir, "freeze_scrub.wav"),
                    Path.Combine(userDataSoundsDir, "freeze_scrub.mp3"),
                    Path.Combine(userDataSoundsDir, "time scrub.wav"),
                    Path.Combine(userDataSoundsDir, "time scrub.mp3")
                };

                // A load that returns null does not break, so the loop goes on to the next
                // candidate.
                foreach (string f in stopNames)
                {
                    if (File.Exists(f))
                    {
                        _stopSound = AudioImportLib.API.LoadAudioClip(f, true);
                        if (_stopSound != null) break;
                    }
                }
                foreach (string f in resumeNames)
                {
                    if (File.Exists(f))
                    {
                        _resumeSound = AudioImportLib.API.LoadAudioClip(f, true);
                        if (_resumeSound != null) break;
                    }
                }
                foreach (string f in scrubNames)
                {
                    if (File.Exists(f))
                    {
                        _scrubSound = AudioImportLib.API.LoadAudioClip(f, true);
                        if (_scrubSound != null) break;
                    }
                }

                // Create audio source
                _audioObj = new GameObject("TimeFreezeAudio");
                // Keeps the audio object alive across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(_audioObj);
                _audioSource = _audioObj.AddComponent<AudioSource>();
                // A spatial blend of 0 plays the clip as 2D, at the same volume wherever the
                // player stands.
                _audioSource.spatialBlend = 0f;
                _audioSource.volume = 1f;
                _audioSource.playOnAwake = false;

                // Warns only when both freeze and resume clips are missing; a missing scrub clip
                // is not reported.
                if (_stopSound == null && _resumeSound == null)
                    MelonLogger.Warning("[TimeFreeze] No sounds loaded!");
            }
            catch (Exception ex)
            {
                // An exception here also stops the AudioSource from being made; EnsureAudioSource
                // makes it on the first play.
                MelonLogger.Error($"[TimeFreeze] Failed to load sounds: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Picks the first Volume whose profile has a ColorAdjustments override, or else creates a
        /// disabled global one at priority 100 with an empty profile. It then makes sure the
        /// profile holds all four overrides. FindObjectsOfTypeAll also returns inactive objects.
        /// When a scene volume is reused, the overrides are added to that existing profile.
        /// </summary>
        private void SetupPostProcessing()
        {
            try
            {
                var volumes = UnityEngine.Resources.FindObjectsOfTypeAll<Volume>();
                foreach (Volume vol in volumes)
                {
                    // A volume with no profile is skipped, as is one whose profile lacks
                    // ColorAdjustments.
                    if (vol.profile != null && vol.profile.Has<ColorAdjustments>())
                    {
                        _postProcessVolume = vol;
                        break;
                    }
                }

                // Reached when no loaded volume qualified, for instance when this runs before any
                // scene volume exists.
                if (_postProcessVolume == null)
                {
                    var pp = new GameObject("TimeFreezePostProcess");
                    UnityEngine.Object.DontDestroyOnLoad(pp);
                    _postProcessVolume = pp.AddComponent<Volume>();
                    _postProcessVolume.isGlobal = true;
                    // Priority 100 makes this global volume win over lower-priority volumes that
                    // set the same overrides.
                    _postProcessVolume.priority = 100f;
                    _postProcessVolume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
                    // Stays off until ApplyContrast enables it, so it has no effect outside a
                    // freeze.
                    _postProcessVolume.enabled = false;
                }

                var profile = _postProcessVolume.profile;
                // TryGet fills the field when the override exists; otherwise Add(true) creates it
                // with every parameter marked overridden.
                if (!profile.TryGet<ColorAdjustments>(out _colorAdjustments))
                    _colorAdjustments = profile.Add<ColorAdjustments>(true);
                if (!profile.TryGet<Bloom>(out _bloom))
                    _bloom = profile.Add<Bloom>(true);
                if (!profile.TryGet<Vignette>(out _vignette))
                    _vignette = profile.Add<Vignette>(true);
                if (!profile.TryGet<ChromaticAberration>(out _chromaticAberration))
                    _chromaticAberration = profile.Add<ChromaticAberration>(true);

                // A volume made here stays off until a freeze; a reused one keeps its state.
                // ApplyContrast turns it on, and the resume puts back the state saved here.
                _origPostProcessEnabled = _postProcessVolume.enabled;
            }
            catch (Exception ex)
            {
                // Any failure leaves some override fields null; ApplyContrast and the restore skip
                // null overrides.
                MelonLogger.Error($"[TimeFreeze] Post-processing setup failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Creates one root page and fills it through RebuildBoneMenu.
        /// </summary>
        private void SetupBoneMenu()
        {
            try
            {
                // Root-level page that RebuildBoneMenu later empties and refills.
                _boneMenuPage = Page.Root.CreatePage("TimeFreeze", Color.cyan, 0, true);
                RebuildBoneMenu();
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"[TimeFreeze] BoneMenu setup failed: {ex.Message}");
            }
        }

        private void RebuildBoneMenu()
        {
            if (_boneMenuPage == null) return;
            // Clears the old button, so each rebuild leaves exactly one status button.
            _boneMenuPage.RemoveAll();

            // Green label when enabled, red when disabled, so the button always reflects the
            // current state.
            Color c = _modEnabled ? Color.green : Color.red;
            string status = _modEnabled ? "MOD: ON (Left X: Freeze)" : "MOD: OFF";

            // The button flips the flag and rebuilds the page so its label and colour update.
            // Turning the mod off while frozen resumes time directly. ToggleFreeze cannot do this
            // because it returns once _modEnabled is false.
            _boneMenuPage.CreateFunction(status, c, () =>
            {
                _modEnabled = !_modEnabled;
                RebuildBoneMenu();
                if (!_modEnabled && _isFrozen)
                {
                    UnfreezeTime();
                }
            });
        }

        /// <summary>
        /// Runs every frame. It turns the button press into a freeze toggle, checks held objects
        /// every third frame while frozen, and reads both index triggers on every frame. The toggle
        /// runs before the held-object check, so a freeze started this frame can be checked in the
        /// same frame.
        /// </summary>
        public override void OnUpdate()
        {
            // Disabling also unfreezes via the menu, so returning here never leaves the scene
            // stuck frozen.
            if (!_modEnabled) return;

            // GetAButtonDown is true only on the frame the button goes down, so holding it toggles
            // once.
            if (Player.LeftController != null && Player.LeftController.GetAButtonDown())
            {
                _pendingToggleFreeze = true;
            }

            // Consumed in the same frame it was raised, so exactly one toggle happens per press.
            if (_pendingToggleFreeze)
            {
                ToggleFreeze();
                _pendingToggleFreeze = false;
            }
            
            // Check for held objects each frame while frozen (every 3rd frame for performance)
            if (_isFrozen && UnityEngine.Time.frameCount % 3 == 0)
            {
                // A grab is picked up up to two frames late, and a release is refrozen up to two
                // frames late.
                HandleHeldObjects();
            }

            // Grab prediction: when the index trigger is pressed, unfreeze a hovered object. The
            // trigger is down for one frame only, so it is read on every frame.
            foreach (var hand in new[] { Player.LeftHand, Player.RightHand })
            {
                // Check if hovering over a frozen object
                if (_isFrozen && hand != null && hand.GetIndexButtonDown())
                    TryUnfreezeForGrab(hand);
            }
        }

        /// <summary>
        /// Chooses freeze or resume from the current flag.
        /// </summary>
        private void ToggleFreeze()
        {
            // Also guarded here, so no path can start a freeze while the mod is off.
            if (!_modEnabled) return;

            if (!_isFrozen)
            {
                FreezeTime();
            }
            else
            {
                UnfreezeTime();
            }
        }

        /// <summary>
        /// Counts down the grab counters, collects bodies in either hand, and thaws new grabs
        /// through CheckHand. It refreezes the connected group of every body held last time but not
        /// now. Take a crate grabbed on one check: it goes into _currHeldObjects and _heldObjects,
        /// and its group is thawed. On the first check after release, it is in _prevHeldObjects but
        /// not in _currHeldObjects, so its group is refrozen and leaves _heldObjects.
        /// </summary>
        private void HandleHeldObjects()
        {
            if (!_isFrozen) return;

            // Decrement grab grace counters
            var toRemove = new List<Rigidbody>();
            foreach (var kvp in _recentlyGrabbed)
            {
                // Each counter drops by one per call; a counter at 1 reaches 0 and is queued for
                // removal.
                _recentlyGrabbed[kvp.Key] = kvp.Value - 1;
                if (_recentlyGrabbed[kvp.Key] <= 0)
                    toRemove.Add(kvp.Key);
            }
            // Removal happens after the loop, because a dictionary cannot lose keys while it is
            // enumerated.
            foreach (var rb in toRemove)
                _recentlyGrabbed.Remove(rb);

            // Emptied first, so only bodies found in a hand on this check count as held.
            _currHeldObjects.Clear();

            // Both hands are checked, so one body held in two hands is still a single entry in the
            // set.
            CheckHand(Player.LeftHand);
            CheckHand(Player.RightHand);

            // Release objects that are no longer held
            foreach (var rb in _prevHeldObjects)
            {
                // Only bodies recorded in _heldObjects are refrozen; a released body never thawed
                // is left alone.
                if (!_currHeldObjects.Contains(rb) && _heldObjects.TryGetValue(rb, out var frozen))
                {
                    // Release all connected rigidbodies, not just the grabbed one
                    var allConnected = GetAllConnectedRigidbodies(rb);
                    // The group is worked out again at release time, so bodies attached while held
                    // are refrozen too. RefreezeSingleObject records each body's current state, so
                    // release-time velocity is what returns on resume.
                    foreach (var connectedRb in allConnected)
                    {
                        // Adds a new _frozenObjects entry with the body's current state and then
                        // stops it.
                        RefreezeSingleObject(connectedRb);
                        _heldObjects.Remove(connectedRb);
                    }
                    // The release clears the countdown early, so the next grab of the same body
                    // starts fresh.
                    _recentlyGrabbed.Remove(rb);
                }
            }

            // Rebuild prev for next frame
            _prevHeldObjects.Clear();
            // Copied rather than swapped, so _currHeldObjects can be cleared on the next call.
            foreach (var rb in _currHeldObjects)
                _prevHeldObjects.Add(rb);
        }

        /// <summary>
        /// Reads the hand's attached receiver and its host's rigidbody. It marks the body as held
        /// on this check, and thaws its group only on the first check after it was grabbed.
        /// </summary>
        private void CheckHand(Hand hand)
        {
            if (hand == null) return;

            // Check if holding something (grabbed)
            var attached = hand.AttachedReceiver;
            if (attached != null)
            {
                var grippable = attached.Host;
                if (grippable != null && grippable.HasRigidbody)
                {
                    Rigidbody rb = grippable.Rb;
                    if (rb != null)
                    {
                        _currHeldObjects.Add(rb);

                        // Bodies already in _heldObjects are not thawed again, so their saved
                        // pre-freeze state is not overwritten.
                        if (!_heldObjects.ContainsKey(rb))
                        {
                            // Just grabbed - unfreeze this object AND all connected rigidbodies
                            UnfreezeHeldObjectWithConnected(rb);
                            // Starts or restarts the countdown of 10 checks for this body.
                            _recentlyGrabbed[rb] = RecentlyGrabbedGraceFrames;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Thaws the group of the body under the hand when that body is kinematic or still. Unity's
        /// Vector3 == compares within a small tolerance, so a body that never moved also passes. A
        /// body thawed here but never grabbed never enters _prevHeldObjects, so the release loop
        /// skips it and it stays dynamic until resume.
        /// </summary>
        private void TryUnfreezeForGrab(Hand hand)
        {
            if (hand == null) return;

            // Check the hand's hover receiver
            var hovering = hand.HoveringReceiver;
            if (hovering != null)
            {
                var grippable = hovering.Host;
                if (grippable != null && grippable.HasRigidbody)
                {
                    Rigidbody rb = grippable.Rb;
                    // Catches frozen bodies by their kinematic flag, and bodies still at rest by
                    // zero velocities.
                    if (rb != null && (rb.isKinematic || (rb.velocity == Vector3.zero && rb.angularVelocity == Vector3.zero)))
                    {
                        // Object is frozen - unfreeze it including connected rigidbodies
                        UnfreezeHeldObjectWithConnected(rb);
                        // Same countdown as a real grab, so a hover-thaw and a grab look alike to
                        // the counter.
                        _recentlyGrabbed[rb] = RecentlyGrabbedGraceFrames;
                    }
                }
            }
        }

        /// <summary>
        /// Thaws every body in the connected group, each one recorded in _heldObjects.
        /// </summary>
        private void UnfreezeHeldObjectWithConnected(Rigidbody rb)
        {
            var allConnected = GetAllConnectedRigidbodies(rb);
            foreach (var connectedRb in allConnected)
            {
                // Group members are thawed one by one; a member already thawed takes the fallback
                // path below.
                UnfreezeSingleHeldObject(connectedRb);
            }
        }

        /// <summary>
        /// Searches _frozenObjects from the end; the first match it finds is the last entry for the
        /// body. That entry is removed and its pre-freeze state restored, with velocities only if
        /// it was dynamic, and it moves into _heldObjects. A body not in the list, one spawned
        /// during the freeze or already thawed, takes the fallback. Its current state is saved and
        /// it is made dynamic. For an already-thawed body, this replaces its held entry with its
        /// current state.
        /// </summary>
        private void UnfreezeSingleHeldObject(Rigidbody rb)
        {
            // Restore from saved original state
            for (int i = _frozenObjects.Count - 1; i >= 0; i--)
            {
                if (_frozenObjects[i].Rb == rb)
                {
                    var f = _frozenObjects[i];
                    _frozenObjects.RemoveAt(i);
                    // A body kinematic before the freeze stays kinematic even while held.
                    rb.isKinematic = f.WasKinematic;
                    if (!f.WasKinematic)
                    {
                        rb.velocity = f.Velocity;
                        rb.angularVelocity = f.AngularVelocity;
                    }
                    _heldObjects[rb] = f;
                    return;
                }
            }

            // If not in frozen list, save current state and unfreeze
            var frozen = new FrozenRigidbody
            {
                Rb = rb,
                WasKinematic = rb.isKinematic,
                Velocity = rb.velocity,
                AngularVelocity = rb.angularVelocity
            };
            // The fallback makes the body dynamic even if it was kinematic; the saved flag still
            // records the truth for resume.
            rb.isKinematic = false;
            _heldObjects[rb] = frozen;
        }

        /// <summary>
        /// Breadth-first walk from the given body. From each body it follows the connected bodies
        /// of joints on that body, every rigidbody in its active children, and the rigidbody on its
        /// direct parent only. Player bodies are never added, apart from the root, which is not
        /// checked. Take A with a joint to C and a child body B: A is dequeued, C is queued by the
        /// joint and then B as a child, giving [A, C, B]. A joint on another body pointing at A is
        /// not seen, since only A's own joints are read.
        /// </summary>
        private List<Rigidbody> GetAllConnectedRigidbodies(Rigidbody rootRb)
        {
            var result = new List<Rigidbody>();
            var visited = new HashSet<Rigidbody>();
            var queue = new Queue<Rigidbody>();

            queue.Enqueue(rootRb);
            visited.Add(rootRb);

            while (queue.Count > 0)
            {
                Rigidbody current = queue.Dequeue();
                // The root is always first in the result, whatever it is connected to.
                result.Add(current);

                // Check all joints on this rigidbody
                var joints = current.GetComponents<Joint>();
                foreach (var joint in joints)
                {
                    // visited stops cycles, such as two bodies jointed to each other, from looping
                    // forever.
                    if (joint.connectedBody != null && !visited.Contains(joint.connectedBody) && !_playerRbs.Contains(joint.connectedBody))
                    {
                        visited.Add(joint.connectedBody);
                        queue.Enqueue(joint.connectedBody);
                    }
                }

                // Check child rigidbodies
                var childRbs = current.GetComponentsInChildren<Rigidbody>();
                foreach (var childRb in childRbs)
                {
                    if (!visited.Contains(childRb) && !_playerRbs.Contains(childRb))
                    {
                        visited.Add(childRb);
                        queue.Enqueue(childRb);
                    }
                }

                // Check parent rigidbody
                if (current.transform.parent != null)
                {
                    // Only the immediate parent transform is checked; a rigidbody higher up is
                    // reached only if the parent's own walk finds it.
                    var parentRb = current.transform.parent.GetComponent<Rigidbody>();
                    if (parentRb != null && !visited.Contains(parentRb) && !_playerRbs.Contains(parentRb))
                    {
                        visited.Add(parentRb);
                        queue.Enqueue(parentRb);
                    }
                }
            }

            // Includes the root plus every body reached; never empty.
            return result;
        }

        /// <summary>
        /// Same as the first branch of UnfreezeSingleHeldObject, without the fallback: a body not
        /// in _frozenObjects is left unchanged.
        /// </summary>
        private void UnfreezeHeldObject(Rigidbody rb)
        {
            // Restore from saved original state
            for (int i = _frozenObjects.Count - 1; i >= 0; i--)
            {
                if (_frozenObjects[i].Rb == rb)
                {
                    var f = _frozenObjects[i];
                    _frozenObjects.RemoveAt(i);
                    rb.isKinematic = f.WasKinematic;
                    if (!f.WasKinematic)
                    {
                        rb.velocity = f.Velocity;
                        rb.angularVelocity = f.AngularVelocity;
                    }
                    _heldObjects[rb] = f;
                    return;
                }
            }
        }

        /// <summary>
        /// Refreezes the whole connected group of the body; unlike the release loop, the bodies
        /// stay in _heldObjects.
        /// </summary>
        private void RefreezeObject(Rigidbody rb, FrozenRigidbody frozen)
        {
            // Refreeze this object AND all connected rigidbodies to prevent dragging
            var allConnected = GetAllConnectedRigidbodies(rb);
            foreach (var connectedRb in allConnected)
            {
                RefreezeSingleObject(connectedRb);
            }
        }

        /// <summary>
        /// Appends a new entry without checking for one that exists for the same body. On resume,
        /// entries are applied in list order, so the later duplicate sets the final kinematic flag.
        /// </summary>
        private void RefreezeSingleObject(Rigidbody rb)
        {
            _frozenObjects.Add(new FrozenRigidbody
            {
                Rb = rb,
                WasKinematic = rb.isKinematic,
                Velocity = rb.velocity,
                AngularVelocity = rb.angularVelocity
            });

            // Made kinematic first, then both velocities are zeroed so nothing carries over.
            rb.isKinematic = true;
            rb.velocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }

        /// <summary>
        /// Raises the frozen flag first, so the SET_TIMESCALE prefix blocks time changes for every
        /// later step. It saves and disables slow time on BodyVitals and saves the time scale, then
        /// pushes TimeManager to neutral. The max step value is read before ForceTimeManagerNormal
        /// zeroes it. The sound, visuals and rigidbody freeze come last, with visuals backed up
        /// inside ApplyContrast before any change.
        /// </summary>
        private void FreezeTime()
        {
            _isFrozen = true;
            MelonLogger.Msg("[TimeFreeze] Time FROZEN");

            // Disable slow motion buttons
            if (_cachedVitals == null)
                _cachedVitals = UnityEngine.Resources.FindObjectsOfTypeAll<BodyVitals>().FirstOrDefault();
            // With no BodyVitals in memory, slow time is left as is and _origSlowTimeEnabled keeps
            // its earlier value.
            if (_cachedVitals != null)
            {
                // Saved before being turned off, so the resume can put back the value the player
                // had.
                _origSlowTimeEnabled = _cachedVitals.slowTimeEnabled;
                _cachedVitals.slowTimeEnabled = false;
            }

            // Save original time scale
            _origTimeScale = UnityEngine.Time.timeScale;
            // Saved before the 0.02 write below, so a custom physics step returns on resume.
            _origFixedDeltaTime = UnityEngine.Time.fixedDeltaTime;

            // Force Time.timeScale to 1 to prevent UGC item slow-mo
            UnityEngine.Time.timeScale = 1f;
            // 0.02 s is Unity's default fixed step, 50 physics updates per second.
            UnityEngine.Time.fixedDeltaTime = 0.02f; // Reset to default

            // Saved before ForceTimeManagerNormal sets it to 0, so the resume can put it back
            if (_field_max_timeScaleStep != null) _origMaxTimeScaleStep = _field_max_timeScaleStep.GetValue(null);

            // Try to call TimeManager.RESET_TIMESCALE() to stop UGC slow-mo
            TryCallTimeManager("RESET_TIMESCALE");
            // Sets the public static slowMoEnabled property if it exists and is writable; this
            // differs from the private _slowMoEnabled field.
            TrySetTimeManagerSlowMo(false);
            
            // Force TimeManager to normal state
            ForceTimeManagerNormal();

            // A missing clip only logs a warning, and the freeze carries on.
            PlaySound(_stopSound);
            // Backs up fog, volume and lights before changing them; the resume writes back exactly
            // those values.
            ApplyContrast(true);
            // Runs last, after time is normal, so bodies freeze at a normal clock.
            FreezeRigidbodies();
        }

        /// <summary>
        /// Clears the flag first, so SET_TIMESCALE runs normally again during the resume. It
        /// restores held bodies, slow time and the time scale, then TimeManager, visuals and every
        /// still-frozen body, and ends with the cleanup pass. Held bodies are no longer in
        /// _frozenObjects, so each body is restored once.
        /// </summary>
        private void UnfreezeTime()
        {
            _isFrozen = false;
            MelonLogger.Msg("[TimeFreeze] Time UNFROZEN");

            // Restore any held objects that were unfrozen
            foreach (var kvp in _heldObjects)
            {
                // The saved value is a copy, so changes to the body since the grab do not alter
                // it.
                Rigidbody rb = kvp.Key;
                FrozenRigidbody f = kvp.Value;
                
                if (rb != null)
                {
                    // A body that was kinematic before the freeze is set kinematic again, even if
                    // the player moved it.
                    rb.isKinematic = f.WasKinematic;
                    // Saved velocities return only to a body that is now still. A crate saved at
                    // (0,0,3) and thrown to move at (2,0,0) keeps (2,0,0). The same crate set down
                    // at rest gets (0,0,3) back.
                    if (!f.WasKinematic && rb.velocity == Vector3.zero && rb.angularVelocity == Vector3.zero)
                    {
                        rb.velocity = f.Velocity;
                        rb.angularVelocity = f.AngularVelocity;
                    }

                    // A held NPC body left _frozenObjects, so its puppet and animator run again here
                    if (_npcPuppets.TryGetValue(rb, out var puppet) && puppet != null)
                        puppet.enabled = true;
                    if (_npcAnimators.TryGetValue(rb, out var animator) && animator != null)
                        animator.enabled = true;
                }
            }
            // Held bodies have been restored above, so UnfreezeRigidbodies then handles only the
            // bodies still in _frozenObjects.
            _heldObjects.Clear();
            _prevHeldObjects.Clear();

            // Restore slow motion buttons
            if (_cachedVitals != null)
            {
                // Skipped when no BodyVitals was found during the freeze.
                _cachedVitals.slowTimeEnabled = _origSlowTimeEnabled;
            }

            // Restore time scale
            UnityEngine.Time.timeScale = _origTimeScale;
            // Brings back the physics step saved at the freeze, replacing the 0.02 forced then.
            UnityEngine.Time.fixedDeltaTime = _origFixedDeltaTime;

            // The public property gets the BodyVitals value, not a value read from TimeManager.
            TrySetTimeManagerSlowMo(_origSlowTimeEnabled);
            
            // Restore TimeManager state
            RestoreTimeManagerState();

            // Played after time scale is restored.
            PlaySound(_resumeSound);
            // RestoreVisualState puts back the volume, fog and lights saved at the freeze.
            ApplyContrast(false);
            // Restores each remaining body's pre-freeze state and re-enables NPC puppets and
            // animators.
            UnfreezeRigidbodies();
            
            // Extra safety: Force unfreeze any rigidbodies that might still be stuck
            CleanupStuckKinematicObjects();
        }

        /// <summary>
        /// Runs after every saved state is back, so it only sees bodies still kinematic once all
        /// restores have run.
        /// </summary>
        private void CleanupStuckKinematicObjects()
        {
            // This runs after all saved states are restored. It makes any kinematic body outside
            // the player and NPCs dynamic if it weighs under 0.5 or its name contains "case",
            // "shell" or "debris" in any case, unless it was kinematic before the freeze. A 0.3
            // kg prop made kinematic while time stood still becomes dynamic here.
            var allRbs = UnityEngine.Resources.FindObjectsOfTypeAll<Rigidbody>();
            // Counts the bodies made dynamic, for the log line only.
            int cleaned = 0;
            
            // FindObjectsOfTypeAll includes inactive objects, so inactive bodies are checked too.
            foreach (Rigidbody rb in allRbs)
            {
                // Bodies already dynamic are never touched.
                if (rb == null || !rb.isKinematic) continue;
                
                // Skip player objects
                if (_playerRbs.Contains(rb)) continue;

                // Kinematic by design
                if (_kinematicBeforeFreeze.Contains(rb)) continue;
                
                // Check if this is an NPC
                if (IsNPCRigidbody(rb)) continue;
                
                // If kinematic but small-scale (like shell casings), unfreeze it
                if (rb.mass < 0.5f || rb.gameObject.name.ToLower().Contains("case") || 
                    rb.gameObject.name.ToLower().Contains("shell") || rb.gameObject.name.ToLower().Contains("debris"))
                {
                    // Only the kinematic flag is cleared; velocities are left as they are.
                    rb.isKinematic = false;
                    cleaned++;
                }
            }
            
            if (cleaned > 0)
                MelonLogger.Msg($"[TimeFreeze] Cleaned up {cleaned} stuck kinematic objects");
        }

        #region TimeManager Integration

        /// <summary>
        /// Calls a public static method with no parameters on TimeManager by name; missing methods
        /// and thrown exceptions are only logged.
        /// </summary>
        private void TryCallTimeManager(string methodName)
        {
            if (_timeManagerType == null) return;

            try
            {
                // Only public static methods are looked up, so a non-public one of the same name
                // counts as not found.
                var method = _timeManagerType.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public);
                if (method != null)
                {
                    method.Invoke(null, null);
                    MelonLogger.Msg($"[TimeFreeze] Called TimeManager.{methodName}()");
                }
                else
                {
                    MelonLogger.Warning($"[TimeFreeze] TimeManager.{methodName}() not found");
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning($"[TimeFreeze] Failed to call TimeManager.{methodName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes the public static slowMoEnabled property when present and writable; any exception
        /// is ignored.
        /// </summary>
        private void TrySetTimeManagerSlowMo(bool enabled)
        {
            if (_timeManagerType == null) return;

            try
            {
                var prop = _timeManagerType.GetProperty("slowMoEnabled", BindingFlags.Static | BindingFlags.Public);
                if (prop != null && prop.CanWrite)
                {
                    prop.SetValue(null, enabled);
                }
            }
            catch { }
        }

        #endregion

        /// <summary>
        /// With true, it saves the current look, enables the volume, and sets the overrides, fog
        /// and light tint. With false, it hands over to RestoreVisualState. One try wraps the whole
        /// path, so an exception part-way leaves the later steps undone and is only logged.
        /// </summary>
        private void ApplyContrast(bool enable)
        {
            try
            {
                if (enable)
                {
                    // Save original state before modifying
                    BackupVisualState();
                    
                    if (_postProcessVolume != null)
                        _postProcessVolume.enabled = true;

                    if (_colorAdjustments != null)
                    {
                        // In URP's ColorAdjustments, saturation runs from -100 to 100, and -100
                        // renders in greyscale.
                        _colorAdjustments.saturation.value = -100f;
                        _colorAdjustments.contrast.value = 50f;
                        _colorAdjustments.postExposure.value = 0.3f;
                        // The colour filter multiplies the image, so this slightly cuts red and
                        // green and leaves blue whole.
                        _colorAdjustments.colorFilter.value = new Color(0.85f, 0.9f, 1f);
                    }

                    if (_bloom != null)
                    {
                        _bloom.active = true;
                        _bloom.intensity.value = 0.3f;
                        _bloom.threshold.value = 0.9f;
                        _bloom.scatter.value = 0.5f;
                        _bloom.tint.value = new Color(0.9f, 0.95f, 1f);
                    }

                    if (_vignette != null)
                    {
                        _vignette.active = true;
                        _vignette.intensity.value = 0.35f;
                        _vignette.smoothness.value = 0.4f;
                        _vignette.color.value = Color.black;
                    }

                    if (_chromaticAberration != null)
                    {
                        _chromaticAberration.active = true;
                        _chromaticAberration.intensity.value = 0.15f;
                    }

                    // Fog is turned on even in scenes without it; the restore puts back the saved
                    // flag.
                    RenderSettings.fog = true;
                    RenderSettings.fogColor = new Color(0.15f, 0.2f, 0.3f);
                    RenderSettings.fogDensity = 0.015f;

                    // Change lights to blue
                    ApplyLightChanges(true);
                }
                else
                {
                    // Restore original visual state
                    RestoreVisualState();
                }
            }
            catch (Exception ex)
            {
                // A failure here is logged, and the freeze or resume goes on without the visual
                // change.
                MelonLogger.Error($"[TimeFreeze] ApplyContrast failed: {ex.Message}");
            }
        }

        /// <summary>
        /// This must run before any fog, light or volume change, because it captures what
        /// RestoreVisualState writes back. Directional lights are neither saved nor tinted.
        /// </summary>
        private void BackupVisualState()
        {
            // Fog is read on every freeze, so each resume writes back the values from just before
            // that freeze.
            _origFogEnabled = RenderSettings.fog;
            _origFogColor = RenderSettings.fogColor;
            _origFogDensity = RenderSettings.fogDensity;

            if (_colorAdjustments != null)
            {
                _origSaturation = _colorAdjustments.saturation.value;
                _origContrast = _colorAdjustments.contrast.value;
                _origPostExposure = _colorAdjustments.postExposure.value;
                _origColorFilter = _colorAdjustments.colorFilter.value;
            }
            if (_bloom != null)
            {
                _origBloomActive = _bloom.active;
                _origBloomIntensity = _bloom.intensity.value;
                _origBloomThreshold = _bloom.threshold.value;
                _origBloomScatter = _bloom.scatter.value;
                _origBloomTint = _bloom.tint.value;
            }
            if (_vignette != null)
            {
                _origVignetteActive = _vignette.active;
                _origVignetteIntensity = _vignette.intensity.value;
                _origVignetteSmoothness = _vignette.smoothness.value;
                _origVignetteColor = _vignette.color.value;
            }
            if (_chromaticAberration != null)
            {
                _origChromaticAberrationActive = _chromaticAberration.active;
                _origChromaticAberrationIntensity = _chromaticAberration.intensity.value;
            }
            
            // Backup all lights - including player lights for close-up effects
            _cachedLights = UnityEngine.Resources.FindObjectsOfTypeAll<Light>();
            // Cleared before refilling, so lights saved by an earlier freeze do not stay in the
            // list.
            _savedLights.Clear();
            if (_cachedLights != null)
            {
                foreach (var light in _cachedLights)
                {
                    // Directional lights are skipped here and in ApplyLightChanges, so saving and
                    // tinting cover the same lights.
                    if (light != null && light.type != LightType.Directional)
                    {
                        _savedLights.Add(new SavedLight
                        {
                            Light = light,
                            OrigIntensity = light.intensity,
                            OrigColor = light.color
                        });
                    }
                }
            }
        }

        /// <summary>
        /// The volume's parameters are set back to the values BackupVisualState read before the
        /// freeze.
        /// </summary>
        private void RestoreVisualState()
        {
            // Restore post-processing
            if (_postProcessVolume != null)
                _postProcessVolume.enabled = _origPostProcessEnabled;
            
            // Restore color adjustments (Volume may be enabled again)
            if (_colorAdjustments != null)
            {
                // Written whether or not the volume is enabled, so a reused scene volume gets its
                // own values back.
                _colorAdjustments.saturation.value = _origSaturation;
                _colorAdjustments.contrast.value = _origContrast;
                _colorAdjustments.postExposure.value = _origPostExposure;
                _colorAdjustments.colorFilter.value = _origColorFilter;
            }

            if (_bloom != null)
            {
                _bloom.active = _origBloomActive;
                _bloom.intensity.value = _origBloomIntensity;
                _bloom.threshold.value = _origBloomThreshold;
                _bloom.scatter.value = _origBloomScatter;
                _bloom.tint.value = _origBloomTint;
            }
            if (_vignette != null)
            {
                _vignette.active = _origVignetteActive;
                _vignette.intensity.value = _origVignetteIntensity;
                _vignette.smoothness.value = _origVignetteSmoothness;
                _vignette.color.value = _origVignetteColor;
            }
            if (_chromaticAberration != null)
            {
                _chromaticAberration.active = _origChromaticAberrationActive;
                _chromaticAberration.intensity.value = _origChromaticAberrationIntensity;
            }

            // Restore fog
            RenderSettings.fog = _origFogEnabled;
            RenderSettings.fogColor = _origFogColor;
            RenderSettings.fogDensity = _origFogDensity;

            // Restore lights to original state
            foreach (var saved in _savedLights)
            {
                // Unity's == treats a destroyed light as null, so lights removed during the freeze
                // are skipped.
                if (saved.Light != null)
                {
                    saved.Light.intensity = saved.OrigIntensity;
                    saved.Light.color = saved.OrigColor;
                }
            }
            // Emptied after restoring, so a later backup starts from a clean list.
            _savedLights.Clear();
            
            MelonLogger.Msg("[TimeFreeze] Visual state restored");
        }

        /// <summary>
        /// With true, it moves each non-directional light's colour 40% toward (0.85, 0.9, 1) and
        /// raises its intensity by 15%. A white light at intensity 2 becomes (0.94, 0.96, 1) at
        /// 2.3. With false, it writes back the values saved for each light. It works on
        /// _cachedLights, the array BackupVisualState filled.
        /// </summary>
        private void ApplyLightChanges(bool enable)
        {
            if (_cachedLights == null) return;

            foreach (var light in _cachedLights)
            {
                // The sun and other directional lights keep their colour and intensity.
                if (light == null || light.type == LightType.Directional) continue; // Keep sun

                if (enable)
                {
                    // Tint lights blue
                    light.color = Color.Lerp(light.color, new Color(0.85f, 0.9f, 1f), 0.4f);
                    // The factor applies to the current intensity, so the saved value is what gets
                    // the light back.
                    light.intensity *= 1.15f;
                }
                else
                {
                    // List.Find returns a default struct when no entry matches; its Light is null,
                    // so unsaved lights are skipped.
                    var saved = _savedLights.Find(s => s.Light == light);
                    if (saved.Light != null)
                    {
                        light.intensity = saved.OrigIntensity;
                        light.color = saved.OrigColor;
                    }
                }
            }
        }

        /// <summary>
        /// Empties the saved lists and refreshes the player set, at most once every two seconds. It
        /// then freezes every non-player rigidbody in memory, inactive ones included. Each body's
        /// pre-freeze state is recorded, and bodies already kinematic go into
        /// _kinematicBeforeFreeze for the cleanup pass. Bodies on an NPC also get their puppet and
        /// animator disabled.
        /// </summary>
        private void FreezeRigidbodies()
        {
            _frozenObjects.Clear();
            _kinematicBeforeFreeze.Clear();
            CachePlayerRigidbodies();

            // Find ALL rigidbodies (including NPCs)
            var allRbs = UnityEngine.Resources.FindObjectsOfTypeAll<Rigidbody>();

            foreach (var rb in allRbs)
            {
                // Unity's == treats destroyed bodies as null; player rig bodies are never frozen.
                if (rb == null || _playerRbs.Contains(rb)) continue;

                _frozenObjects.Add(new FrozenRigidbody
                {
                    Rb = rb,
                    WasKinematic = rb.isKinematic,
                    Velocity = rb.velocity,
                    AngularVelocity = rb.angularVelocity
                });
                // Read before the next line sets the flag, so this records the true pre-freeze
                // state.
                if (rb.isKinematic) _kinematicBeforeFreeze.Add(rb);

                // Made kinematic first, so zeroing the velocities leaves the body still.
                rb.isKinematic = true;
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;

                // Freeze NPC puppets specifically
                if (IsNPCRigidbody(rb))
                {
                    // GetComponentInParent searches the body's object and then its ancestors, and
                    // returns the nearest puppet.
                    var puppet = rb.GetComponentInParent<BehaviourPuppet>();
                    if (puppet != null)
                    {
                        _npcPuppets[rb] = puppet;
                        puppet.enabled = false;
                    }
                    
                    // Looked up separately from the puppet, so an NPC with only an animator still
                    // stops animating.
                    var animator = rb.GetComponentInParent<Animator>();
                    if (animator != null)
                    {
                        _npcAnimators[rb] = animator;
                        animator.enabled = false;
                    }
                }
            }

            MelonLogger.Msg($"[TimeFreeze] Froze {_frozenObjects.Count} rigidbodies");
        }

        /// <summary>
        /// Counts a body as NPC when any of four AI or puppet behaviours sits on its object or an
        /// ancestor. Four upward searches run per body checked.
        /// </summary>
        private bool IsNPCRigidbody(Rigidbody rb)
        {
            var go = rb.gameObject;
            // Guards the component searches below against a missing GameObject.
            if (go == null) return false;

            // Check for NPC indicators
            bool hasBrain = go.GetComponentInParent<Il2CppSLZ.Marrow.AI.AIBrain>() != null;
            bool hasPuppet = go.GetComponentInParent<BehaviourPuppet>() != null;
            bool hasNav = go.GetComponentInParent<BehaviourBaseNav>() != null;
            bool hasBase = go.GetComponentInParent<BehaviourBase>() != null;

            // Any single marker is enough, so a prop parented under an NPC also counts.
            return hasBrain || hasPuppet || hasNav || hasBase;
        }

        /// <summary>
        /// Restores every remaining entry in list order: the kinematic flag always, and velocities
        /// only for bodies that were dynamic. It re-enables any puppet or animator recorded for the
        /// body, then empties the list and both NPC maps.
        /// </summary>
        private void UnfreezeRigidbodies()
        {
            foreach (var f in _frozenObjects)
            {
                if (f.Rb != null)
                {
                    // Skip if held
                    if (_heldObjects.ContainsKey(f.Rb)) continue;

                    // For duplicate entries of one body, the later entry's flag is the one that
                    // remains.
                    f.Rb.isKinematic = f.WasKinematic;
                    if (!f.WasKinematic)
                    {
                        f.Rb.velocity = f.Velocity;
                        f.Rb.angularVelocity = f.AngularVelocity;
                    }

                    // Unfreeze NPC puppets
                    if (_npcPuppets.TryGetValue(f.Rb, out var puppet) && puppet != null)
                        puppet.enabled = true;
                    if (_npcAnimators.TryGetValue(f.Rb, out var animator) && animator != null)
                        animator.enabled = true;
                }
            }

            // Cleared after restoring, so a following freeze starts with empty lists.
            _frozenObjects.Clear();
            _npcPuppets.Clear();
            _npcAnimators.Clear();
        }

        /// <summary>
        /// Rebuilds the player set when nothing is cached yet, or when two seconds have passed
        /// since the last rebuild. Freezes at t=10, 11 and 12.5 rebuild, reuse, then rebuild. With
        /// no rig manager the set stays empty but is still marked cached. In that case no retry
        /// happens until the interval passes.
        /// </summary>
        private void CachePlayerRigidbodies()
        {
            // Only recache player RBs every 2 seconds
            if (_playerRbsCached && UnityEngine.Time.time - _lastCacheTime < PlayerRbsCacheInterval)
                return;

            _playerRbs.Clear();
            var rigManager = Player.RigManager;
            if (rigManager != null)
            {
                var physicsRig = rigManager.physicsRig;
                if (physicsRig != null && physicsRig.selfRbs != null)
                {
                    // Walks the rig's own body list by enumerator, adding each non-null entry.
                    var enumerator = physicsRig.selfRbs.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        var rb = enumerator.Current;
                        if (rb != null)
                            _playerRbs.Add(rb);
                    }
                }
                else
                {
                    // Fallback when the physics rig or its list is missing. The true argument
                    // includes inactive children, so hidden parts of the rig are also excluded
                    // from freezing.
                    var playerRbs = rigManager.GetComponentsInChildren<Rigidbody>(true);
                    foreach (var rb in playerRbs)
                    {
                        if (rb != null)
                            _playerRbs.Add(rb);
                    }
                }
            }
            // Marked cached even when no rig manager was found.
            _playerRbsCached = true;
            _lastCacheTime = UnityEngine.Time.time;
        }

        /// <summary>
        /// Rebuilds the audio object and source when either is missing or has been destroyed, using
        /// the same settings as LoadSounds.
        /// </summary>
        private void EnsureAudioSource()
        {
            if (_audioObj == null || _audioSource == null)
            {
                _audioObj = new GameObject("TimeFreezeAudio");
                UnityEngine.Object.DontDestroyOnLoad(_audioObj);
                _audioSource = _audioObj.AddComponent<AudioSource>();
                _audioSource.spatialBlend = 0f;
                _audioSource.volume = 1f;
                _audioSource.playOnAwake = false;
                _audioSource.loop = false;
                MelonLogger.Msg("[TimeFreeze] AudioSource created");
            }
        }

        /// <summary>
        /// PlayOneShot lets a new clip overlap one still playing, so a quick freeze and resume play
        /// both sounds.
        /// </summary>
        private void PlaySound(AudioClip clip)
        {
            if (clip != null)
            {
                EnsureAudioSource();
                if (_audioSource != null)
                {
                    // A one-shot does not replace the source's own clip.
                    _audioSource.PlayOneShot(clip);
                    MelonLogger.Msg($"[TimeFreeze] Played sound: {clip.name}, length: {clip.length}s");
                }
            }
            else
            {
                MelonLogger.Warning("[TimeFreeze] PlaySound called with null clip");
            }
        }

        /// <summary>
        /// Resumes time first, so bodies, time scale and visuals are back before the objects are
        /// destroyed.
        /// </summary>
        public override void OnDeinitializeMelon()
        {
            if (_isFrozen)
            {
                UnfreezeTime();
            }

            if (_audioObj != null) UnityEngine.Object.Destroy(_audioObj);
            // Destroys the GameObject of the volume SetupPostProcessing picked, whether it created
            // it or reused it.
            if (_postProcessVolume != null && _postProcessVolume.gameObject != null)
                UnityEngine.Object.Destroy(_postProcessVolume.gameObject);

            MelonLogger.Msg("[TimeFreeze] Deinitialized");
        }
    }
}
