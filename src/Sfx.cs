/*
 * Init synthesises every clip once into the clips dictionary and adds one 2D AudioSource to the
 * given object, so it must run before Play. Add builds each clip by stepping a phase accumulator
 * through a frequency curve, and Note turns note sequences into such curves. Play looks clips up
 * by name and fires them as one-shots, gated by Settings.Sound and a per-name repeat throttle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// Procedural 8-bit sound effects — no audio assets, everything synthesised
/// at Init. Play("dot") and friends keep game code at one call per event.
public static class Sfx
{
    const int SR = 22050;
    static AudioSource src;
    static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
    static readonly Dictionary<string, float> last = new Dictionary<string, float>();

    enum Wave { Square, Tri, Saw, Noise }

    public static void Init(GameObject go) {
        src = go.AddComponent<AudioSource>();
        src.playOnAwake = false; src.spatialBlend = 0f; src.volume = 0.55f;

        // name, duration, frequency curve (Hz at time t), wave, volume
        Add("dot", 0.05f, t => 700 + 4000 * t, Wave.Square, 0.18f);
        Add("power", 0.45f, t => 220f + 900f * Mathf.Repeat(t * 6f, 1), Wave.Square, 0.25f);
        Add("eatbug", 0.4f, t => 260 + 2400 * t, Wave.Tri, 0.45f);
        Add("die", 1.3f, t => (900 - 650 * t) * (1 + 0.08f * Mathf.Sin(t * 60)), Wave.Square, 0.3f);
        Add("bonus", 0.32f, t => Note(new[] { 72, 76, 79, 84 }, t, 0.08f), Wave.Square, 0.25f);
        Add("shoot", 0.12f, t => 1500 - 9000 * t, Wave.Square, 0.16f);
        Add("hit", 0.08f, t => 400 + 1600 * t, Wave.Square, 0.2f);
        Add("boom", 0.45f, t => 1400f - 2400f * t, Wave.Noise, 0.45f);
        Add("bigboom", 1.1f, t => 900f - 700f * t, Wave.Noise, 0.6f);
        Add("bomb", 0.5f, t => 1800f - 2600f * t, Wave.Tri, 0.25f);
        Add("dive", 0.35f, t => 1200f - 1800f * t, Wave.Tri, 0.2f);
        Add("bounce", 0.16f, t => 180f + 1500f * t, Wave.Tri, 0.4f);
        Add("door", 0.14f, t => 300 - 900 * t, Wave.Noise, 0.35f);
        Add("stun", 0.3f, t => Note(new[] { 84, 79, 84, 79 }, t, 0.07f), Wave.Square, 0.2f);
        Add("wave", 0.7f, t => 300f + 200f * Mathf.Sin(t * 40), Wave.Saw, 0.25f);
        Add("bump", 0.09f, t => 160 - 400 * t, Wave.Square, 0.35f);
        Add("dash", 0.18f, t => 300 + 1200 * t, Wave.Noise, 0.25f);
        Add("fall", 0.9f, t => 900 - 900 * t, Wave.Tri, 0.35f);
        Add("item", 0.2f, t => Note(new[] { 76, 83, 88 }, t, 0.06f), Wave.Square, 0.22f);
        Add("extra", 0.7f, t => Note(new[] { 84, 88, 84, 88, 84, 88, 91 }, t, 0.09f), Wave.Square, 0.22f);
        Add("select", 0.05f, t => 990, Wave.Square, 0.15f);
        Add("move", 0.035f, t => 620, Wave.Square, 0.12f);
        Add("clear", 1f, t => Note(new[] { 60, 64, 67, 72, 67, 72, 76, 79 }, t, 0.12f), Wave.Square, 0.22f);
        Add("start", 1.6f, t => Note(new[] { 67, 0, 67, 71, 74, 0, 72, 71, 69, 71, 79, 0, 74 }, t, 0.12f), Wave.Square, 0.22f);
        Add("hurry", 0.6f, t => Note(new[] { 81, 77, 81, 77, 81, 77 }, t, 0.1f), Wave.Square, 0.2f);
        Add("pause", 0.12f, t => 500f, Wave.Tri, 0.25f);
    }

    static float Note(int[] seq, float t, float len) {
        // Steps through seq every len seconds and holds the last entry past the end. An entry of 0
        // is a rest returning 0 Hz, which Add renders as silence. Other entries use equal
        // temperament with 69 = 440 Hz, so 72 gives about 523.3 Hz.
        int i = Mathf.Clamp((int)(t / len), 0, seq.Length - 1);
        if (seq[i] == 0) return 0;
        return 440f * Mathf.Pow(2, (seq[i] - 69) / 12f);
    }

    static void Add(string name, float dur, Func<float, float> freq, Wave w, float vol) {
        // For "dot", 0.05 s yields (int)1102.5 = 1102 samples; a zero duration still makes one
        // sample.
        int n = Mathf.Max(1, (int)(dur * SR));
        var data = new float[n];
        double phase = 0;
        // The seed depends only on the name, so each noise clip comes out identical on every run.
        var rng = new System.Random(name.Length * 7919 + name[0]);
        float noise = 0;
        for (int i = 0; i < n; i++) {
            float t = i / (float)SR;
            float f = Mathf.Max(0, freq(t));
            phase += f / SR;
            float s;
            if (f <= 0) s = 0;
            else if (w == Wave.Noise) {
                // Noise holds one random level per completed phase cycle, so the frequency curve
                // sets its pitch.
                if (phase >= 1) { phase -= Math.Floor(phase); noise = (float)(rng.NextDouble() * 2 - 1); }
                s = noise;
            } else {
                float p = (float)(phase - Math.Floor(phase));
                s = w == Wave.Tri ? 4 * Mathf.Abs(p - 0.5f) - 1
                  : w == Wave.Square ? (p < 0.5f ? 1f : -1f)
                  : 2 * p - 1;
            }
            // A 4 ms linear attack times a linear fade to zero at dur; at t = 0.002 the attack
            // factor is 0.5.
            float env = Mathf.Min(1f, t / 0.004f) * Mathf.Clamp01(1f - t / dur);
            data[i] = s * env * vol;
        }
        var clip = AudioClip.Create(name, n, 1, SR, false);
        clip.SetData(data, 0);
        clips[name] = clip;
    }

    public static void Play(string name, float vol = 1) {
        if (!Settings.Sound || src == null) return;
        if (!clips.TryGetValue(name, out var c)) return;
        float now = Time.unscaledTime;
        // Same-name calls less than 0.035 s apart are dropped, so two "dot" calls 20 ms apart play
        // once. Different names are throttled independently.
        if (last.TryGetValue(name, out float t) && now - t < 0.035f) return;
        last[name] = now;
        src.PlayOneShot(c, vol);
    }
}
