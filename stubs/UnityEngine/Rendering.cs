// Stand-in for Unity's rendering components. There is no renderer: each component is plain state that
// code sets and reads back (renderers, lights, particle systems and their modules, LOD groups, cameras,
// quality settings).
using System;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        public bool enabled = true;
    }
    public partial class MeshRenderer : Renderer { }
    public partial class TrailRenderer : Renderer { }
    public partial class LineRenderer : Renderer { }
    public partial class ParticleSystemRenderer : Renderer { }

    public partial class Light : Behaviour { }

    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public partial class ParticleSystem : Component
    {
        internal int maxParticles = 1000;
        internal ParticleSystemCullingMode culling = ParticleSystemCullingMode.Automatic;
        internal float rateOverTime = 10f, rateOverDistance;
        internal bool emissionOn = true, collisionOn, lightsOn;
        public bool isPlaying { get; private set; } = true;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public LightsModule lights => new LightsModule(this);

        /// <summary>
        /// Only isPlaying changes and behavior is ignored in this stub, unlike Unity, where
        /// StopEmittingAndClear also removes the particles already alive.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior)
        {
            isPlaying = false;
            if (withChildren) foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true)) if (ps != this) ps.Stop(false, behavior);
        }

        // The modules are handles onto the system, as in the engine: setting a property writes the system.
        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = value; }
            public ParticleSystemCullingMode cullingMode { get => ps.culling; set => ps.culling = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.emissionOn; set => ps.emissionOn = value; }
            public float rateOverTimeMultiplier { get => ps.rateOverTime; set => ps.rateOverTime = value; }
            public float rateOverDistanceMultiplier { get => ps.rateOverDistance; set => ps.rateOverDistance = value; }
        }
        public struct CollisionModule
        {
            readonly ParticleSystem ps;
            internal CollisionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.collisionOn; set => ps.collisionOn = value; }
        }
        public struct LightsModule
        {
            readonly ParticleSystem ps;
            internal LightsModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.lightsOn; set => ps.lightsOn = value; }
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public partial class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        public LOD[] GetLODs() => (LOD[])lods.Clone();
        public void SetLODs(LOD[] value) => lods = (LOD[])value.Clone();
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which recomputes the group's bounds from its
        /// renderers.
        /// </summary>
        public void RecalculateBounds() { }
    }

    public static partial class QualitySettings
    {
        public static float lodBias = 1f;
        public static int maximumLODLevel;
        public static float shadowDistance = 150f;
    }

    public partial class Camera : Behaviour
    {
        float[] cull = new float[32];
        public static Camera main;
        /// <summary>Read and written as a whole copy, as in the engine.</summary>
        public float[] layerCullDistances { get => (float[])cull.Clone(); set => cull = (float[])value.Clone(); }
        /// <summary>
        /// Returns the point unchanged in this stub, unlike Unity, which projects it through the
        /// camera to pixel coordinates with depth in z.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 p) => p;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name; }
    public static partial class SceneManager { public static Scene GetActiveScene() => new Scene { name = "main" }; }
}

namespace UnityEngine.EventSystems
{
    public partial class EventSystem : MonoBehaviour { public static EventSystem current; }
}
