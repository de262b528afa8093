// Stand-in for the Unity engine: Animator, Animation and clips keep their state and time; no pose is evaluated.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw, UpperChest = 54, LastBone = 55
    }

    public class AnimationClip : Object
    {
        public float length { get; set; }
        /// <summary>
        /// This body is empty, so no pose is written to the GameObject; Unity samples the clip at
        /// that time onto it.
        /// </summary>
        public void SampleAnimation(GameObject go, float time) { }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
        public int fullPathHash { get; internal set; }
        public float normalizedTime { get; internal set; }
    }
    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }
    public struct AnimatorTransitionInfo
    {
        public float normalizedTime { get; internal set; }
    }

    public class Animator : Behaviour
    {
        // Per layer: the state played, its normalised time when started and the game time then.
        class Layer { public int hash; public float from, at; public AnimationClip clip; }
        [NonSerialized] readonly Dictionary<int, Layer> layers = new Dictionary<int, Layer>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }
        public bool isHuman => false;   // no humanoid avatar is loaded here
        /// <summary>
        /// This is 1 whenever a controller is set and 0 otherwise, whatever the controller holds;
        /// Unity gives the controller's own layer count.
        /// </summary>
        public int layerCount => runtimeAnimatorController != null ? 1 : 0;
        /// <summary>
        /// This always gives null, even for a humanoid; Unity returns the mapped bone's transform
        /// for a humanoid avatar.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;

        public static int StringToHash(string name)
        {
            uint c = 0xFFFFFFFF;
            foreach (var b in System.Text.Encoding.UTF8.GetBytes(name))
            {
                c ^= b;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? (c >> 1) ^ 0xEDB88320 : c >> 1;
            }
            return (int)~c;
        }
        AnimationClip Clip(int hash) => runtimeAnimatorController?.animationClips.FirstOrDefault(c => c != null && StringToHash(c.name) == hash);
        public bool HasState(int layerIndex, int stateID) => Clip(stateID) != null;
        public void Play(string stateName) => Play(StringToHash(stateName), -1, 0f);
        public void Play(string stateName, int layer, float normalizedTime) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash) => Play(stateNameHash, -1, 0f);
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            if (runtimeAnimatorController == null) return;
            layers[Math.Max(0, layer)] = new Layer { hash = stateNameHash, from = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime, at = Time.time, clip = Clip(stateNameHash) };
        }
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration) => CrossFadeInFixedTime(StringToHash(stateName), fixedTransitionDuration, -1, 0f);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer, float fixedTimeOffset) => CrossFadeInFixedTime(StringToHash(stateName), fixedTransitionDuration, layer, fixedTimeOffset);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration) => CrossFadeInFixedTime(stateHashName, fixedTransitionDuration, -1, 0f);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer, float fixedTimeOffset)
        {
            var clip = Clip(stateHashName);
            // There is no blend: the state switches at once and fixedTransitionDuration is
            // ignored, whereas Unity fades over that many seconds. The offset in seconds becomes
            // normalised time, so an offset of 0.5 on a 2-second clip starts at 0.25.
            Play(stateHashName, layer, clip != null && clip.length > 0f ? fixedTimeOffset / clip.length : 0f);
        }
        /// <summary>
        /// Moving each layer's start time back by deltaTime adds deltaTime × speed ÷ length to the
        /// normalised time read later, because elapsed time is Time.time − at.
        /// </summary>
        public void Update(float deltaTime) { foreach (var l in layers.Values) l.at -= deltaTime; }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            if (!layers.TryGetValue(layerIndex, out var l)) return default;
            float len = l.clip != null && l.clip.length > 0f ? l.clip.length : 1f;
            // The time runs on Time.time whether or not the component is enabled, unlike Unity,
            // where a disabled Animator does not advance.
            return new AnimatorStateInfo { shortNameHash = l.hash, fullPathHash = l.hash, normalizedTime = l.from + (Time.time - l.at) * speed / len };
        }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex) => default;
        /// <summary>
        /// This is always false and the next-state and transition info above are always default,
        /// since the cross-fade here never blends; Unity reports true during a cross-fade.
        /// </summary>
        public bool IsInTransition(int layerIndex) => false;
        public int GetCurrentAnimatorClipInfoCount(int layerIndex) => layers.TryGetValue(layerIndex, out var l) && l.clip != null ? 1 : 0;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
            => layers.TryGetValue(layerIndex, out var l) && l.clip != null ? new[] { new AnimatorClipInfo { clip = l.clip, weight = 1f } } : new AnimatorClipInfo[0];
    }

    public sealed class AnimationState
    {
        public AnimationClip clip { get; internal set; }
        public string name { get; internal set; }
        public bool enabled { get; set; }
        public float normalizedTime { get; set; }
        public float speed { get; set; } = 1f;
        public float weight { get; set; }
    }

    // Legacy animation: one state per clip, named after it.
    public sealed class Animation : Behaviour, IEnumerable
    {
        [NonSerialized] readonly List<AnimationState> states = new List<AnimationState>();
        public AnimationClip clip { get; set; }
        public bool isPlaying => states.Any(s => s.enabled);
        public AnimationState this[string name] => States().FirstOrDefault(s => s.name == name);
        List<AnimationState> States()
        {
            if (clip != null && !states.Any(s => s.clip == clip)) states.Add(new AnimationState { clip = clip, name = clip.name });
            return states;
        }
        public IEnumerator GetEnumerator() => States().ToList().GetEnumerator();
        public bool Play(string animation)
        {
            var s = this[animation];
            if (s == null) return false;
            foreach (var o in states) o.enabled = o == s;
            s.weight = 1f;
            return true;
        }
        /// <summary>
        /// This body is empty, so nothing is posed; Unity samples the animation state into the
        /// object.
        /// </summary>
        public void Sample() { }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    public struct PlayableGraph
    {
        internal class State { public bool valid = true, playing; public DirectorUpdateMode mode = DirectorUpdateMode.GameTime; }
        internal State s;
        public static PlayableGraph Create(string name) => new PlayableGraph { s = new State() };
        public bool IsValid() => s != null && s.valid;
        public void Destroy() { if (s != null) s.valid = false; }
        public void Play() { if (IsValid()) s.playing = true; }
        public void SetTimeUpdateMode(DirectorUpdateMode value) { if (IsValid()) s.mode = value; }
        internal float Now => s.mode == DirectorUpdateMode.UnscaledGameTime ? Time.unscaledTime : Time.time;
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    // The clip's time runs with its graph's clock while the graph plays.
    public struct AnimationClipPlayable
    {
        class State { public PlayableGraph g; public AnimationClip clip; public double t0; public float at; }
        State s;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable { s = new State { g = graph, clip = clip, at = graph.Now } };
        public bool IsValid() => s != null && s.g.IsValid();
        public double GetTime() => s.t0 + (s.g.s.playing ? s.g.Now - s.at : 0f);
        public void SetTime(double value) { s.t0 = value; s.at = s.g.Now; }
    }

    public struct AnimationPlayableOutput
    {
        /// <summary>
        /// The target is ignored and nothing links the graph to the Animator, so the clip playable
        /// drives no pose, unlike Unity.
        /// </summary>
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput();
        public void SetSourcePlayable<T>(T value) where T : struct { }
    }
}
