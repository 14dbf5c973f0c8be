// Stand-in for the game's own assemblies (Il2CppSLZ.*): the player's hands and controller, its rig,
// the TimeManager that drives slow motion, body vitals, and the NPC components the mod looks for.
// The host sets button states for one frame; nothing here reads a device.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    // What a grip belongs to: the object and its body.
    public class InteractableHost : MonoBehaviour
    {
        public Rigidbody Rb => GetComponent<Rigidbody>();
        public bool HasRigidbody => Rb != null;
    }

    public class Grip : MonoBehaviour
    {
        public InteractableHost Host => GetComponentInParent<InteractableHost>();
    }

    public class Hand : MonoBehaviour
    {
        public Grip AttachedReceiver { get; set; }
        public Grip HoveringReceiver { get; set; }
        public bool indexButtonDown;

        public bool GetIndexButtonDown() => indexButtonDown;
    }

    public class BaseController : MonoBehaviour
    {
        public bool aButtonDown;

        public bool GetAButtonDown() => aButtonDown;
    }

    public class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;
    }

    public class PhysicsRig : MonoBehaviour
    {
        public List<Rigidbody> selfRbs = new List<Rigidbody>();
    }

    public static class TimeManager
    {
#pragma warning disable CS0649 // the mod writes these by reflection
        internal static float _curTimeScale = 1f, tar_intensity = 1f, lrp_time, max_intensity = 1f, cur_intensity = 1f, tmp_intensity = 1f;
        internal static int cur_timeScaleStep, max_timeScaleStep;
        internal static bool _slowMoEnabled = true, _isPaused, _controllingTime;
#pragma warning restore CS0649

        public static bool slowMoEnabled
        {
            get => _slowMoEnabled;
            set => _slowMoEnabled = value;
        }

        // Not inlined, so that a Harmony prefix on it is never bypassed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SET_TIMESCALE(float intensity)
        {
            Time.timeScale = intensity;
            _curTimeScale = intensity;
        }

        public static void RESET_TIMESCALE()
        {
            Time.timeScale = 1f;
            _curTimeScale = 1f;
        }
    }
}

namespace Il2CppSLZ.Bonelab
{
    public class BodyVitals : MonoBehaviour
    {
        public bool slowTimeEnabled;
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    public class AIBrain : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public class BehaviourBase : MonoBehaviour { }

    public class BehaviourBaseNav : BehaviourBase { }

    public class BehaviourPuppet : BehaviourBase { }
}
