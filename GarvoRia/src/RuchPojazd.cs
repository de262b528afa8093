/*
 * Drives a vehicle's effects on request: lights, wheel spin, wipers, spray, sounds and a speech
 * bubble. Awake caches the materials of each light renderer that have an emission property,
 * together with their original colour. Glow then switches those materials between a lit colour and
 * the cached one. Timed effects such as the turn signal, wipers and bubble store an end time, and
 * Update or LateUpdate switches them off once it passes. SetVisible and ResetFx shut effects down.
 * The wipers run through a PlayableGraph, which is destroyed when they stop or when the component
 * is destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace GarvoRia
{
    /// <summary>
    /// Pojazd ruchu: model z kołami + efekty. Światła (hamulec, długie,
    /// kierunkowskazy) przez kolor emisji materiałów, wycieraczki przez
    /// AnimationClip, spray spod kół, dźwięki i dymek nad pojazdem.
    /// </summary>
    public class RuchPojazd : MonoBehaviour
    {
        [Header("Model (builder)")]
        public Transform model;
        public Transform[] wheels;
        public Renderer brakeRenderer;
        public Renderer[] headRenderers;
        public Renderer[] signalLeft, signalRight;
        public Animator animator;
        public AnimationClip wiperClip;

        [Header("Efekty")]
        public ParticleSystem[] spray;
        public AudioSource engine, oneShot;
        public AudioClip clipHorn, clipYell, clipSpray, clipEngine;
        public GameObject bubbleRoot;
        public TMP_Text bubbleText;

        public float wheelRadius = 0.31f;
        public float length = 4.43f, width = 1.72f;

        bool brakeOn, highOn;
        /// <summary>
        /// blinkSide's sign picks the side, blinkT counts time since the last toggle, and blinkLit
        /// holds the current phase.
        /// </summary>
        int blinkSide; float blinkUntil, blinkT; bool blinkLit;
        float bubbleUntil;

        /// <summary>
        /// Camera.main lookup is cached and refreshed at most once per second of unscaled time.
        /// </summary>
        Camera cam; float camT;

        /// <summary>
        /// Property names are tried in order; the first one a material has is the one that gets
        /// written.
        /// </summary>
        static readonly string[] EmissiveProps = { "emissiveFactor", "_EmissionColor", "_EmissiveColor" };
        /// <summary>
        /// Components above 1 make HDR emission colours, brighter than plain white.
        /// </summary>
        static readonly Color BrakeColor = new Color(1.8f, 0.06f, 0.02f), HighColor = new Color(2.2f, 2.0f, 1.5f), BlinkColor = new Color(2f, 0.9f, 0.1f);

        /// <summary>
        /// Holds every prepared renderer, even one left with an empty list, so Prepare runs once
        /// per renderer.
        /// </summary>
        readonly Dictionary<Renderer, List<Material>> lightMats = new Dictionary<Renderer, List<Material>>();
        /// <summary>
        /// Colour each material had when prepared; used to restore it when a light turns off.
        /// </summary>
        readonly Dictionary<Material, Color> baseColor = new Dictionary<Material, Color>();
        readonly Dictionary<Material, string> propOf = new Dictionary<Material, string>();
        /// <summary>
        /// Preparation must run before any Glow call, because Glow ignores renderers missing from
        /// lightMats.
        /// </summary>
        void Awake()
        {
            Prepare(brakeRenderer);
            if (headRenderers != null) foreach (var r in headRenderers) Prepare(r);
            if (signalLeft != null) foreach (var r in signalLeft) Prepare(r);
            if (signalRight != null) foreach (var r in signalRight) Prepare(r);
            if (engine != null)
            {
                engine.loop = true;
                engine.playOnAwake = false;
                if (clipEngine != null && engine.clip == null) engine.clip = clipEngine;
            }
            if (oneShot != null) oneShot.playOnAwake = false;
            if (bubbleRoot != null) bubbleRoot.SetActive(false);
            // Stops any spray systems that started playing on their own.
            Spray(false);
        }

        void OnDestroy()
        {
            // Releases the graph if the vehicle is destroyed while the wipers are still running.
            if (wiperGraph.IsValid()) wiperGraph.Destroy();
        }

        void Prepare(Renderer r)
        {
            if (r == null || lightMats.ContainsKey(r)) return;
            var mats = new List<Material>();
            // Renderer.materials gives this renderer its own material instances, so emission
            // changes affect only this vehicle.
            foreach (var m in r.materials)
            {
                if (m == null) continue;
                string nm = m.name;
                // karoseria, opony i felgi nie świecą
                if (nm.Contains("Body") || nm.Contains("Black") || nm.Contains("Misc") || nm.Contains("Rims") || nm.Contains("Wheels")) continue;
                string prop = null;
                foreach (var p in EmissiveProps) if (m.HasProperty(p)) { prop = p; break; }
                if (prop != null) { mats.Add(m); propOf[m] = prop; baseColor[m] = m.GetColor(prop); }
            }
            lightMats[r] = mats;
        }

        void Glow(Renderer r, Color c, bool on)
        {
            List<Material> mats;
            // Renderers that were never prepared are silently ignored.
            if (r == null || !lightMats.TryGetValue(r, out mats)) return;
            foreach (var m in mats) m.SetColor(propOf[m], on ? c : baseColor[m]);
        }

        void Glow(Renderer[] rs, Color c, bool on)
        {
            if (rs == null) return;
            foreach (var r in rs) Glow(r, c, on);
        }

        public void SetBrake(bool on)
        {
            // Unchanged state returns early without rewriting colours.
            if (brakeOn == on) return;
            brakeOn = on;
            Glow(brakeRenderer, BrakeColor, on);
        }

        Coroutine flashCo;
        public void SetHigh(bool on)
        {
            if (highOn == on) return;
            highOn = on;
            Glow(headRenderers, HighColor, on);
        }

        public void FlashHigh(int n)
        {
            // Coroutines cannot start on an inactive object, so the call does nothing then.
            if (!isActiveAndEnabled || headRenderers == null || headRenderers.Length == 0) return;
            if (flashCo != null) StopCoroutine(flashCo);
            // n is limited to 1..6 flashes of 0.3 s each, so 3 flashes take 0.9 s. A new call
            // replaces a running flash.
            flashCo = StartCoroutine(FlashCo(Mathf.Clamp(n, 1, 6)));
        }
        IEnumerator FlashCo(int n)
        {
            for (int i = 0; i < n; i++)
            {
                SetHigh(true);
                yield return new WaitForSeconds(0.15f);
                SetHigh(false);
                yield return new WaitForSeconds(0.15f);
            }
            // Clearing the handle tells SetVisible and ResetFx that no flash is running.
            flashCo = null;
        }

        // side: <0 lewy, >0 prawy, 0 = off
        public void SetBlink(int side, float sec)
        {
            // A zero side or a non-positive duration turns both sides off.
            if (side == 0 || sec <= 0f)
            {
                if (blinkSide != 0) { Glow(signalLeft, BlinkColor, false); Glow(signalRight, BlinkColor, false); }
                blinkSide = 0; blinkLit = false;
                return;
            }
            // Switching sides darkens both and restarts the phase, so the new side lights after
            // the first 0.4 s. Repeating the same side only extends the deadline.
            if (blinkSide != side)
            {
                Glow(signalLeft, BlinkColor, false); Glow(signalRight, BlinkColor, false);
                blinkLit = false; blinkT = 0f;
            }
            blinkSide = side;
            // Deadline is in scaled game time, matching the Time.time check in Update.
            blinkUntil = Time.time + sec;
        }

        PlayableGraph wiperGraph;
        AnimationClipPlayable wiperPlayable;
        bool wipersOn;
        float wiperUntil;
        public void SetWipers(bool on, float sec)
        {
            if (on)
            {
                // Duration is at least 0.5 s. Calling again while the wipers run only moves the
                // deadline.
                wiperUntil = Time.time + Mathf.Max(0.5f, sec);
                if (wipersOn || animator == null || wiperClip == null) return;
                try
                {
                    wiperGraph = PlayableGraph.Create("Wycieraczki");
                    // GameTime mode makes the wiper animation follow the game's time scale.
                    wiperGraph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
                    var outp = AnimationPlayableOutput.Create(wiperGraph, "wiper", animator);
                    wiperPlayable = AnimationClipPlayable.Create(wiperGraph, wiperClip);
                    outp.SetSourcePlayable(wiperPlayable);
                    wiperGraph.Play();
                    wipersOn = true;
                }
                catch (Exception e) { Debug.LogWarning("[ruch] wycieraczki: " + e.Message); }
            }
            else
            {
                if (!wipersOn) return;
                wipersOn = false;
                if (wiperGraph.IsValid()) wiperGraph.Destroy();
            }
        }

        public void ShowBubble(string text, float sec)
        {
            if (bubbleRoot == null || bubbleText == null || string.IsNullOrEmpty(text)) return;
            bubbleText.text = text;
            bubbleRoot.SetActive(true);
            bubbleUntil = Time.time + Mathf.Max(0.5f, sec);
        }

        void Update()
        {
            if (blinkSide != 0)
            {
                // On expiry SetBlink turns both sides off and clears the state.
                if (Time.time > blinkUntil) SetBlink(0, 0f);
                else
                {
                    blinkT += Time.deltaTime;
                    // Toggles every 0.4 s, so a full on/off cycle takes 0.8 s.
                    if (blinkT >= 0.4f)
                    {
                        blinkT = 0f;
                        blinkLit = !blinkLit;
                        Glow(blinkSide < 0 ? signalLeft : signalRight, BlinkColor, blinkLit);
                    }
                }
            }
            if (wipersOn)
            {
                // The clip loops by rewinding just before its end, within a 0.02 s margin.
                if (Time.time > wiperUntil) SetWipers(false, 0f);
                else if (wiperPlayable.IsValid() && wiperClip != null && wiperPlayable.GetTime() >= wiperClip.length - 0.02f)
                    wiperPlayable.SetTime(0);
            }
        }

        void LateUpdate()
        {
            // Runs in LateUpdate, after the frame's movement, so the bubble turns toward the
            // camera's latest position.
            if (bubbleRoot == null || !bubbleRoot.activeSelf) return;
            if (Time.time > bubbleUntil) { bubbleRoot.SetActive(false); return; }
            if (cam == null || Time.unscaledTime > camT) { cam = Camera.main; camT = Time.unscaledTime + 1f; }
            if (cam == null) return;
            // Zeroing y turns the bubble only around the vertical axis, with its forward pointing
            // away from the camera.
            var d = bubbleRoot.transform.position - cam.transform.position; d.y = 0f;
            // Skips the turn when bubble and camera nearly coincide, where the direction is too
            // short to normalize.
            if (d.sqrMagnitude > 1e-3f) bubbleRoot.transform.rotation = Quaternion.LookRotation(d.normalized, Vector3.up);
        }

        // obrót kół = prędkość / promień
        public void Spin(float v, float dt, Vector3 rightAxisWorld)
        {
            if (wheels == null || wheelRadius <= 0.01f || dt <= 0f) return;
            // Degrees turned this step: v / r rad/s × 57.3 × dt. For v = 10, r = 0.31 and dt =
            // 0.02, that is about 37 degrees.
            float angle = v / wheelRadius * Mathf.Rad2Deg * dt;
            foreach (var w in wheels)
                if (w != null) w.Rotate(rightAxisWorld, angle, Space.World);
        }

        public void Spray(bool on)
        {
            if (spray == null) return;
            foreach (var p in spray)
            {
                if (p == null) continue;
                if (on)
                {
                    // Play(true) includes child systems. Systems already emitting are left alone,
                    // so repeated calls do not restart them.
                    if (!p.isEmitting) p.Play(true);
                }
                else if (p.isEmitting || p.isPlaying)
                {
                    // StopEmitting lets particles already in the air finish.
                    p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }

        public void PlayOneShot(AudioClip clip, float vol)
        {
            if (oneShot == null || clip == null || vol <= 0.001f) return;
            // Volume scale is limited to 0..2.
            oneShot.PlayOneShot(clip, Mathf.Clamp(vol, 0f, 2f));
        }

        public void SetVisible(bool on)
        {
            if (model != null && model.gameObject.activeSelf != on) model.gameObject.SetActive(on);
            if (!on)
            {
                Spray(false);
                if (engine != null && engine.isPlaying) engine.Stop();
                if (bubbleRoot != null) bubbleRoot.SetActive(false);
                SetBlink(0, 0f);
                SetWipers(false, 0f);
                // Only an interrupted flash turns the high beams off here; a beam set directly
                // with SetHigh keeps its state while hidden.
                if (flashCo != null) { StopCoroutine(flashCo); flashCo = null; SetHigh(false); }
            }
        }

        // reset wszystkich efektów
        public void ResetFx()
        {
            // Unlike SetVisible, this leaves the model and engine untouched, and it always turns
            // the high beams off.
            SetBrake(false);
            SetBlink(0, 0f);
            SetWipers(false, 0f);
            if (flashCo != null) { StopCoroutine(flashCo); flashCo = null; }
            SetHigh(false);
            Spray(false);
            if (bubbleRoot != null) bubbleRoot.SetActive(false);
        }
    }
}
