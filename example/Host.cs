// Stand-in for MelonLoader and the game around the mod: builds the player's rig and a level out of
// the stand-ins in stubs/, loads TimeFreeze.dll as MelonLoader does, and turns typed commands into
// frames, controller input and level changes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace TimeFreeze.Example
{
    /// <summary>
    /// Drives the mod as the game would. The constructor builds the player's rig and creates the
    /// mod. Execute turns one typed command into level objects, input or frames. Frame advances the
    /// clock and calls the mod's OnUpdate, and Show prints what the mod may have changed.
    /// </summary>
    public class Host
    {
        private readonly TextWriter _out;
        /// <summary>
        /// Only AddBody fills this, so lights and the mod's own objects are not in it. A repeated
        /// name replaces the entry: later commands reach the newer object, while the older one
        /// stays live and still appears in Show.
        /// </summary>
        private readonly Dictionary<string, GameObject> _level = new Dictionary<string, GameObject>();

        public Host(TextWriter output)
        {
            _out = output;
            // The rig is built first, so Player's rig, hands and controller are already set when
            // the mod initializes.
            BuildRig();

            // As MelonLoader does: the assembly's MelonInfo names the mod type to create.
            var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "TimeFreeze.dll"));
            // GetCustomAttribute gives null when the assembly has no MelonInfo, and the next line
            // then throws; a missing TimeFreeze.dll makes LoadFrom throw.
            Info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            Mod = (MelonMod)Activator.CreateInstance(Info.SystemType);
            // Initialize runs, then late initialize. The tests expect the menu page and the global
            // volume to exist right after these two calls.
            Mod.OnInitializeMelon();
            Mod.OnLateInitializeMelon();
        }

        public MelonInfoAttribute Info { get; }
        public MelonMod Mod { get; }
        public BodyVitals Vitals { get; private set; }

        /// <summary>
        /// The last match is taken, so the page made most recently wins; this is null when the mod
        /// has made none.
        /// </summary>
        public Page MenuPage => Page.Root.Elements.OfType<Page>().LastOrDefault(p => p.Name == "TimeFreeze");

        /// <summary>
        /// Every name in _level comes from AddBody, so a found object has a Rigidbody; an unknown
        /// name throws KeyNotFoundException from Find.
        /// </summary>
        public Rigidbody Body(string name) => Find(name).GetComponent<Rigidbody>();

        // The player's bodies are named pelvis, lefthand and righthand.
        private void BuildRig()
        {
            var rig = new GameObject("PlayerRig");
            var rigManager = rig.AddComponent<RigManager>();
            rigManager.physicsRig = rig.AddComponent<PhysicsRig>();
            Vitals = rig.AddComponent<BodyVitals>();
            // This starts on, so a freeze can be seen switching it off and a resume switching it
            // back on.
            Vitals.slowTimeEnabled = true;
            Player.RigManager = rigManager;
            Player.LeftController = new GameObject("LeftController").AddComponent<BaseController>();
            foreach (var name in new[] { "pelvis", "lefthand", "righthand" })
            {
                // Each rig body is dynamic, 10 kg and still, and is listed in selfRbs; the tests
                // expect these bodies to stay dynamic through freezes and grabs.
                var body = AddBody(name, 10f, Vector3.zero, false);
                body.transform.parent = rig.transform;
                rigManager.physicsRig.selfRbs.Add(body);
            }
            // The hands come after the loop, because Find only knows these names once AddBody has
            // registered them.
            Player.LeftHand = Find("lefthand").AddComponent<Hand>();
            Player.RightHand = Find("righthand").AddComponent<Hand>();
        }

        private Rigidbody AddBody(string name, float mass, Vector3 velocity, bool kinematic)
        {
            // Every body gets an InteractableHost and a Grip, so hover and grab can point a hand
            // at any of them by name.
            var go = new GameObject(name);
            _level[name] = go;
            var rb = go.AddComponent<Rigidbody>();
            rb.mass = mass;
            rb.velocity = velocity;
            rb.isKinematic = kinematic;
            go.AddComponent<InteractableHost>();
            go.AddComponent<Grip>();
            return rb;
        }

        /// <summary>
        /// Execute catches this exception and prints its message.
        /// </summary>
        private GameObject Find(string name) =>
            _level.TryGetValue(name, out var go) ? go : throw new KeyNotFoundException("Not in the level: " + name);

        /// <summary>
        /// A word of - gives no grip, so hover left - clears what the left hand hovers.
        /// </summary>
        private Grip GripOf(string name) => name == "-" ? null : Find(name).GetComponent<Grip>();

        /// <summary>
        /// Any other word throws FormatException, which Execute reports as a bad command.
        /// </summary>
        private static Hand HandOf(string side) =>
            side == "left" ? Player.LeftHand : side == "right" ? Player.RightHand : throw new FormatException("left or right");

        /// <summary>
        /// Invariant culture makes 0.5 parse the same on every machine; text that is not a number
        /// throws FormatException.
        /// </summary>
        private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>
        /// Reads three numbers starting at index at; with too few words, w[at + 2] throws
        /// IndexOutOfRangeException, which is reported as a bad command.
        /// </summary>
        private static Vector3 V(string[] w, int at) => new Vector3(F(w[at]), F(w[at + 1]), F(w[at + 2]));

        public void Frame()
        {
            // One 60 Hz frame, whatever Time.timeScale is. After three frames from the start,
            // frameCount is 3 and time is 0.05 s.
            Time.frameCount++;
            Time.time += 1f / 60f;
            Mod.OnUpdate();
        }

        public void Unload() => Mod.OnDeinitializeMelon();

        // Runs one command; false at quit.
        public bool Execute(string line)
        {
            // Empty entries are dropped, so repeated spaces are harmless; a blank line does
            // nothing and returns true.
            var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return true;
            try
            {
                switch (w[0])
                {
                    case "body":
                        // The form is body name mass vx vy vz [kinematic]. For example, body crate
                        // 2 1 0 0 makes a 2 kg dynamic crate moving at (1, 0, 0); only a seventh
                        // word of exactly kinematic makes it kinematic.
                        AddBody(w[1], F(w[2]), V(w, 3), w.Length > 6 && w[6] == "kinematic");
                        break;
                    case "joint":
                        // joint a b puts the Joint on a, connected to b's Rigidbody.
                        Find(w[1]).AddComponent<Joint>().connectedBody = Body(w[2]);
                        break;
                    case "parent":
                        Find(w[1]).transform.parent = Find(w[2]).transform;
                        break;
                    case "npc":
                        // An npc is a 1 kg body with an AIBrain, a BehaviourPuppet and an Animator
                        // on the same object.
                        AddBody(w[1], 1f, Vector3.zero, false);
                        Find(w[1]).AddComponent<AIBrain>();
                        Find(w[1]).AddComponent<BehaviourPuppet>();
                        Find(w[1]).AddComponent<Animator>();
                        break;
                    case "light":
                        // The type word is matched case-insensitively, so point gives
                        // LightType.Point; an unknown word throws ArgumentException.
                        var light = new GameObject(w[1]).AddComponent<Light>();
                        light.type = Enum.Parse<LightType>(w[2], true);
                        light.intensity = F(w[3]);
                        break;
                    case "x":
                        // The button is down for exactly one frame, so the mod's update sees one
                        // press.
                        Player.LeftController.aButtonDown = true;
                        Frame();
                        Player.LeftController.aButtonDown = false;
                        break;
                    case "hover":
                        // Only sets what the hand hovers; no frame runs.
                        HandOf(w[1]).HoveringReceiver = GripOf(w[2]);
                        break;
                    case "trigger":
                        HandOf(w[1]).indexButtonDown = true;
                        Frame();
                        HandOf(w[1]).indexButtonDown = false;
                        break;
                    case "grab":
                        // No frame runs here; frames or x afterwards let the mod react to the
                        // grab.
                        HandOf(w[1]).AttachedReceiver = GripOf(w[2]);
                        break;
                    case "release":
                        HandOf(w[1]).AttachedReceiver = null;
                        break;
                    case "move":
                        Body(w[1]).velocity = V(w, 2);
                        break;
                    case "frames":
                        // A count of zero or less runs no frame.
                        for (int i = int.Parse(w[1]); i > 0; i--) Frame();
                        break;
                    case "slowmo":
                        TimeManager.SET_TIMESCALE(F(w[1]));
                        break;
                    case "menu":
                        var elements = MenuPage.Elements;
                        for (int i = 0; i < elements.Count; i++) _out.WriteLine($"{i + 1}. {elements[i].Name} {elements[i].Color}");
                        break;
                    // click n presses the nth element, counting from 1 as menu prints them. An n
                    // out of range throws ArgumentOutOfRangeException, which is an
                    // ArgumentException and so is reported as a bad command.
                    case "click":
                        ((FunctionElement)MenuPage.Elements[int.Parse(w[1]) - 1]).Press();
                        break;
                    case "show":
                        Show();
                        break;
                    case "quit":
                        return false;
                    default:
                        _out.WriteLine("Unknown command: " + w[0]);
                        break;
                }
            }
            catch (KeyNotFoundException ex)
            {
                _out.WriteLine(ex.Message);
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException)
            {
                _out.WriteLine("Bad command: " + line);
            }
            return true;
        }

        private static string OnOff(bool on) => on ? "on" : "off";

        /// <summary>
        /// Lists every live object of each type, not just those in _level, so the player's bodies
        /// and the mod's own volume appear too.
        /// </summary>
        private void Show()
        {
            _out.WriteLine($"frame {Time.frameCount}, time scale {Time.timeScale:F2}, fixed step {Time.fixedDeltaTime:F3}, TimeManager slow motion {OnOff(TimeManager.slowMoEnabled)}, slow-motion buttons {OnOff(Vitals.slowTimeEnabled)}");
            _out.WriteLine($"fog {OnOff(RenderSettings.fog)} {RenderSettings.fogColor} density {RenderSettings.fogDensity:F3}");
            foreach (var volume in Resources.FindObjectsOfTypeAll<Volume>())
            {
                // TryGet leaves null for an effect the profile lacks. The ?. then prints its
                // values empty, and == true prints it as off.
                volume.profile.TryGet<ColorAdjustments>(out var color);
                volume.profile.TryGet<Bloom>(out var bloom);
                volume.profile.TryGet<Vignette>(out var vignette);
                volume.profile.TryGet<ChromaticAberration>(out var aberration);
                _out.WriteLine($"volume {OnOff(volume.enabled)}, saturation {color?.saturation.value}, contrast {color?.contrast.value}, bloom {OnOff(bloom?.active == true)}, vignette {OnOff(vignette?.active == true)}, chromatic aberration {OnOff(aberration?.active == true)}");
            }
            foreach (var light in Resources.FindObjectsOfTypeAll<Light>())
                _out.WriteLine($"light {light.gameObject.name} ({light.type}): {light.color} intensity {light.intensity:F2}");
            foreach (var rb in Resources.FindObjectsOfTypeAll<Rigidbody>())
                _out.WriteLine($"body {rb.gameObject.name}: {(rb.isKinematic ? "kinematic" : "dynamic")}, velocity {rb.velocity}, angular {rb.angularVelocity}");
            foreach (var puppet in Resources.FindObjectsOfTypeAll<BehaviourPuppet>())
                _out.WriteLine($"npc {puppet.gameObject.name}: puppet {OnOff(puppet.enabled)}, animator {OnOff(puppet.GetComponent<Animator>().enabled)}");
            // Only the first audio source is read; with none, or nothing played yet, this prints
            // none.
            var sound = Resources.FindObjectsOfTypeAll<AudioSource>().FirstOrDefault()?.lastPlayed;
            _out.WriteLine("last sound: " + (sound == null ? "none" : sound.name));
        }
    }
}
