// Stand-in for Unity's audio, particle, animation, playables, event-system, scene and collider
// types: plain holders that keep what is set (an AudioClip keeps its samples) and play or draw
// nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0 : samples / (float)frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        /// <summary>
        /// Copies only as many values as fit after offset and always returns true; Unity's SetData
        /// can instead report failure, for example for a streamed clip.
        /// </summary>
        public bool SetData(float[] values, int offset) { Array.Copy(values, 0, data, offset, Math.Min(values.Length, data.Length - offset)); return true; }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        public float pitch { get; set; } = 1;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float panStereo { get; set; }
        public float maxDistance { get; set; } = 500;
        public int priority { get; set; } = 128;
        public float spread { get; set; }
        public bool isPlaying { get; private set; }
        public float time { get; set; }
        public void Play() => isPlaying = clip != null;
        /// <summary>
        /// The delay is ignored and playback starts at once, whereas Unity waits that many samples
        /// before starting.
        /// </summary>
        public void Play(ulong delay) => Play();
        /// <summary>
        /// The scheduled time is ignored and playback starts at once, unlike Unity, which starts
        /// when the DSP clock reaches the given time.
        /// </summary>
        public void PlayScheduled(double at) => Play();
        public void PlayOneShot(AudioClip c, float scale = 1) { }
        public void Stop() => isPlaying = false;
        public void Pause() => isPlaying = false;
    }
    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1;
        public static bool pause { get; set; }
    }
    public static class AudioSettings
    {
        /// <summary>The audio clock follows the game's real-time clock.</summary>
        public static double dspTime => Time.realtimeSinceStartupAsDouble;
    }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve, curveMin;
            public MinMaxCurve(float c) : this() { constant = constantMax = c; mode = ParticleSystemCurveMode.Constant; }
            public MinMaxCurve(float min, float max) : this() { constantMin = min; constantMax = max; mode = ParticleSystemCurveMode.TwoConstants; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { curveMultiplier = multiplier; this.curve = curve; mode = ParticleSystemCurveMode.Curve; }
            public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c);
            /// <summary>
            /// TwoCurves mode falls through to the constant here, while Unity evaluates its curves;
            /// TwoConstants always gives the midpoint of the two constants.
            /// </summary>
            public float Evaluate(float t) => mode == ParticleSystemCurveMode.Curve ? curve.Evaluate(t) * curveMultiplier : mode == ParticleSystemCurveMode.TwoConstants ? Mathf.Lerp(constantMin, constantMax, 0.5f) : constant;
        }
        public struct MinMaxGradient
        {
            public Color color, colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color c) : this() { color = colorMax = c; }
            public MinMaxGradient(Color min, Color max) : this() { colorMin = min; colorMax = max; color = max; }
            public MinMaxGradient(Gradient g) : this() { gradient = g; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient(g);
        }
        public struct Burst { public float time; public MinMaxCurve count; public Burst(float time, short count) { this.time = time; this.count = count; } public Burst(float time, MinMaxCurve count) { this.time = time; this.count = count; } }
        public struct EmitParams
        {
            public Vector3 position, velocity, rotation3D;
            public float startSize, startLifetime, rotation;
            public Color32 startColor;
        }
        internal sealed class Settings
        {
            public bool playOnAwake = true, loop = true, emission = true, shape = true, sizeOverLifetime, colorOverLifetime, velocityOverLifetime, noise;
            public float duration = 5, gravityModifier, simulationSpeed = 1, rateOverTime = 10, rateOverDistance, angle = 25, radius = 1, randomizeDirection, arc = 360, radiusThickness = 1;
            public MinMaxCurve startLifetime = 5, startSpeed = 5, startSize = 1, startRotation = 0, size = 1, x, y, z, strength = 1;
            public MinMaxGradient startColor = Color.white, color = Color.white;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public Vector3 position, rotation, scale = Vector3.one;
            public Mesh mesh;
        }
        internal Settings settings = new Settings();
        bool playing;
        public int particleCount { get; private set; }
        public bool isPlaying => playing;
        public float time { get; set; }
        public void Play(bool withChildren = true) => playing = true;
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior behavior = ParticleSystemStopBehavior.StopEmitting)
        {
            playing = false;
            if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }
        public void Pause(bool withChildren = true) => playing = false;
        public void Clear(bool withChildren = true) => particleCount = 0;
        /// <summary>
        /// Particles never expire here, so the count only grows until it reaches maxParticles; in
        /// Unity particles die when their lifetime ends. With maxParticles 1000 and 990 alive,
        /// Emit(20) leaves 1000.
        /// </summary>
        public void Emit(int count) => particleCount = Math.Min(settings.maxParticles, particleCount + count);
        public void Emit(EmitParams p, int count) => Emit(count);
        /// <summary>
        /// Does nothing, unlike Unity, which advances the particle simulation by t seconds.
        /// </summary>
        public void Simulate(float t, bool withChildren = true, bool restart = true) { }
        internal override Component Duplicate() { var c = (ParticleSystem)base.Duplicate(); c.settings = (Settings)settings.GetType().GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(settings, null); return c; }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);

        public struct MainModule
        {
            readonly Settings s;
            internal MainModule(ParticleSystem p) { s = p.settings; }
            public float duration { get => s.duration; set => s.duration = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            /// <summary>
            /// Only the constant is kept, so a curve or two-constant value set here reads back as a
            /// plain constant, unlike Unity, which keeps the full curve.
            /// </summary>
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value.constant; }
            public float simulationSpeed { get => s.simulationSpeed; set => s.simulationSpeed = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
        }
        public struct EmissionModule
        {
            readonly Settings s;
            internal EmissionModule(ParticleSystem p) { s = p.settings; }
            public bool enabled { get => s.emission; set => s.emission = value; }
            /// <summary>
            /// As with gravityModifier, only the constant survives, so curve-driven rates are lost.
            /// </summary>
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value.constant; }
            public MinMaxCurve rateOverDistance { get => s.rateOverDistance; set => s.rateOverDistance = value.constant; }
        }
        public struct ShapeModule
        {
            readonly Settings s;
            internal ShapeModule(ParticleSystem p) { s = p.settings; }
            public bool enabled { get => s.shape; set => s.shape = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float angle { get => s.angle; set => s.angle = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public float radiusThickness { get => s.radiusThickness; set => s.radiusThickness = value; }
            public float arc { get => s.arc; set => s.arc = value; }
            public Vector3 position { get => s.position; set => s.position = value; }
            public Vector3 rotation { get => s.rotation; set => s.rotation = value; }
            public Vector3 scale { get => s.scale; set => s.scale = value; }
            public Mesh mesh { get => s.mesh; set => s.mesh = value; }
        }
        public struct SizeOverLifetimeModule
        {
            readonly Settings s;
            internal SizeOverLifetimeModule(ParticleSystem p) { s = p.settings; }
            public bool enabled { get => s.sizeOverLifetime; set => s.sizeOverLifetime = value; }
            public MinMaxCurve size { get => s.size; set => s.size = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly Settings s;
            internal ColorOverLifetimeModule(ParticleSystem p) { s = p.settings; }
            public bool enabled { get => s.colorOverLifetime; set => s.colorOverLifetime = value; }
            public MinMaxGradient color { get => s.color; set => s.color = value; }
        }
        public struct VelocityOverLifetimeModule
        {
            readonly Settings s;
            internal VelocityOverLifetimeModule(ParticleSystem p) { s = p.settings; }
            public bool enabled { get => s.velocityOverLifetime; set => s.velocityOverLifetime = value; }
            public MinMaxCurve x { get => s.x; set => s.x = value; }
            public MinMaxCurve y { get => s.y; set => s.y = value; }
            public MinMaxCurve z { get => s.z; set => s.z = value; }
            /// <summary>
            /// Each access to velocityOverLifetime builds a new struct, so a value set on this
            /// auto-property is lost; Unity stores the space on the particle system.
            /// </summary>
            public ParticleSystemSimulationSpace space { get; set; }
        }
        public struct NoiseModule
        {
            readonly Settings s;
            internal NoiseModule(ParticleSystem p) { s = p.settings; }
            public bool enabled { get => s.noise; set => s.noise = value; }
            public MinMaxCurve strength { get => s.strength; set => s.strength = value; }
            /// <summary>
            /// As with space above, a frequency set here is lost on the next access, while Unity
            /// keeps it.
            /// </summary>
            public float frequency { get; set; }
        }
    }
    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
    }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum HumanBodyBones { Hips = 0, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, UpperChest = 54, LeftMiddleProximal = 30, RightMiddleProximal = 45 }
    public class Motion : Object { }
    public sealed class AnimationClip : Motion
    {
        public float length { get; set; } = 1;
        public WrapMode wrapMode { get; set; }
    }
    public sealed class Avatar : Object { public bool isHuman => false; }
    public sealed class Animator : Behaviour
    {
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public Avatar avatar { get; set; }
        public float speed { get; set; } = 1;
        public bool isHuman => avatar != null && avatar.isHuman;
        readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        /// <summary>Without a humanoid avatar no bone is mapped; a child named after the bone stands for it.</summary>
        public Transform GetBoneTransform(HumanBodyBones bone) =>
            gameObject.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == bone.ToString());
        public void SetFloat(string n, float v) => parameters[n] = v;
        public void SetInteger(string n, int v) => parameters[n] = v;
        public float GetFloat(string n) => parameters.TryGetValue(n, out var v) && v is float f ? f : 0;
        /// <summary>
        /// Does nothing, so no state changes and no clip plays, unlike Unity's Animator.Play.
        /// </summary>
        public void Play(string state, int layer = -1, float t = 0) { }
        public void Update(float dt) { }
    }

    [Serializable]
    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    /// <summary>A graph of playables that keeps its nodes, weights and times; evaluation moves their clocks.</summary>
    public struct PlayableGraph
    {
        internal sealed class Data { public bool valid = true, playing; public DirectorUpdateMode mode; public readonly List<Node> nodes = new List<Node>(); }
        internal sealed class Node { public double time, speed = 1; public float[] weights = new float[0]; public object source; }
        internal Data data;
        public static PlayableGraph Create(string name = null) => new PlayableGraph { data = new Data() };
        public bool IsValid() => data != null && data.valid;
        public void Destroy() { if (data != null) data.valid = false; }
        public void Play() => data.playing = true;
        public void Stop() => data.playing = false;
        public void SetTimeUpdateMode(DirectorUpdateMode mode) => data.mode = mode;
        /// <summary>
        /// Advances every node by dt times its speed whether or not Play was called, and nothing
        /// advances between calls; a Unity graph that is playing also advances on its own each
        /// frame.
        /// </summary>
        public void Evaluate(float dt = 0) { foreach (var n in data.nodes) n.time += dt * n.speed; }
        /// <summary>
        /// Nothing is linked here, and the call always returns true.
        /// </summary>
        public bool Connect<U, V>(U source, int sourcePort, V destination, int destinationPort) where U : struct, IPlayable where V : struct, IPlayable => true;
        internal Node Add(object source, int inputs) { var n = new Node { weights = new float[inputs], source = source }; data.nodes.Add(n); return n; }
    }
    public interface IPlayable { }
    public interface IPlayableOutput { }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;
    public struct AnimationMixerPlayable : IPlayable
    {
        internal PlayableGraph.Node node;
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0) => new AnimationMixerPlayable { node = graph.Add(null, inputCount) };
        public void SetInputWeight(int input, float weight) { if (input < node.weights.Length) node.weights[input] = weight; }
    }
    public struct AnimationClipPlayable : IPlayable
    {
        internal PlayableGraph.Node node;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable { node = graph.Add(clip, 0) };
        public void SetTime(double t) => node.time = t;
        public void SetSpeed(double s) => node.speed = s;
        /// <summary>
        /// Pausing sets the speed to 0, and Play below does not restore it, so a paused clip stays
        /// still until SetSpeed is called; in Unity, Play resumes at the speed the clip had before.
        /// </summary>
        public void Pause() => node.speed = 0;
        public void Play() { }
    }
    public struct AnimationPlayableOutput : IPlayableOutput
    {
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput();
        /// <summary>
        /// The playable is ignored, so the target Animator is never driven.
        /// </summary>
        public void SetSourcePlayable<V>(V playable, int port = 0) where V : struct, IPlayable { }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
    public class BaseInputModule : UIBehaviour { }
    public sealed class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T>(T arg);
    public class UnityEvent
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction a) => calls.Add(a);
        public void RemoveListener(UnityAction a) => calls.Remove(a);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke() { foreach (var c in calls.ToList()) c(); }
    }
    public class UnityEvent<T>
    {
        readonly List<UnityAction<T>> calls = new List<UnityAction<T>>();
        public void AddListener(UnityAction<T> a) => calls.Add(a);
        public void RemoveListener(UnityAction<T> a) => calls.Remove(a);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke(T arg) { foreach (var c in calls.ToList()) c(arg); }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// The name is always "Main", and the roots are taken from Player.objects rather than from a
    /// loaded scene.
    /// </summary>
    public struct Scene { public string name => "Main"; public GameObject[] GetRootGameObjects() => Player.objects.Where(g => g && g.transform.parent == null).ToArray(); }
    public enum LoadSceneMode { Single, Additive }
    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene();
        /// <summary>
        /// Only logs the name; no scene is loaded and no objects are destroyed, unlike Unity.
        /// </summary>
        public static void LoadScene(string name, LoadSceneMode mode = LoadSceneMode.Single) => Debug.Log("LoadScene: " + name);
        public static void LoadScene(int index, LoadSceneMode mode = LoadSceneMode.Single) => Debug.Log("LoadScene: " + index);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : EventSystems.UIBehaviour { public Color color { get; set; } = Color.white; }
    public class Text : Graphic { public string text { get; set; } = ""; public int fontSize { get; set; } = 14; public Font font { get; set; } public TextAnchor alignment { get; set; } }
    public class Button : EventSystems.UIBehaviour { }
}
