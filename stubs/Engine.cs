// Engine stand-in (not the Unity engine): objects, components, the application, the screen,
// time and sound, with only the members that src/ calls. The frame loop that drives them is
// in Player.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None, HideAndDontSave }
    public enum RuntimePlatform { WindowsEditor, WindowsPlayer, LinuxPlayer }
    public enum FullScreenMode { FullScreenWindow, Windowed }
    public enum CameraClearFlags { SolidColor }
    public enum EventType { Repaint }
    /// <summary>The engine's order: UpperLeft, UpperCenter, UpperRight are 0, 1, 2.</summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight }

    public class Object
    {
        public HideFlags hideFlags { get; set; }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Camera : Component
    {
        public CameraClearFlags clearFlags;
        public Color backgroundColor;
        public int cullingMask;

        /// <summary>The camera on the first object tagged MainCamera, or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (var go in GameObject.all)
                    if (go.tag == "MainCamera")
                        foreach (var c in go.components)
                            if (c is Camera cam) return cam;
                return null;
            }
        }
    }

    public class AudioListener : Component
    {
        public static float volume = 1f;
    }

    public class AudioClip : Object
    {
        public string name;
        internal float[] samples;

        /// <summary>
        /// Frequency and stream are ignored here, while Unity keeps the frequency on the clip; the
        /// buffer holds lengthSamples times channels floats, all starting at zero.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, samples, offsetSamples, Math.Min(data.Length, samples.Length - offsetSamples));
            return true;
        }
    }

    /// <summary>The speaker: each clip played is one line on standard error with its peak level.</summary>
    public class AudioSource : Component
    {
        public bool playOnAwake = true;
        public float spatialBlend;
        public float volume = 1f;

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            float peak = 0;
            foreach (float s in clip.samples) peak = Math.Max(peak, Math.Abs(s));
            peak *= volume * volumeScale * AudioListener.volume;
            Console.Error.WriteLine("speaker: " + clip.name + " peak " + peak.ToString("0.000"));
        }
    }

    public class MonoBehaviour : Component
    {
        internal readonly List<IEnumerator> endOfFrame = new List<IEnumerator>();

        /// <summary>Runs the routine to its first yield; a routine waiting for the end of the
        /// frame resumes once the frame has been drawn.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            // Whatever the routine yields, Player resumes it after this frame's OnGUI, so a yield
            // of null also resumes at the end of the current frame, unlike Unity, which resumes it
            // after the next frame's Update; no Coroutine is returned either.
            if (routine.MoveNext()) endOfFrame.Add(routine);
        }

        internal void Call(string method)
        {
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null)?.Invoke(this, null);
        }
    }

    public sealed class WaitForEndOfFrame { }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public string name;
        public string tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
        }

        /// <summary>Adds the component; a MonoBehaviour's Awake runs at once, as in the engine.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            (c as MonoBehaviour)?.Call("Awake");
            return c;
        }
    }

    public class Event
    {
        public EventType type;
        public static Event current;
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }

    public static class Time
    {
        public static float unscaledDeltaTime, unscaledTime;
    }

    public static class Application
    {
        internal static bool quit;
        public static bool runInBackground;
        /// <summary>
        /// The platform is always LinuxPlayer and isFocused is always true, whatever machine runs
        /// this.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static bool isFocused => true;
        public static string version =>
            typeof(Application).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        public static void Quit() { quit = true; }
    }

    public static class QualitySettings
    {
        public static int vSyncCount;
    }

    public static class Screen
    {
        public static int width = 960, height = 720;
        public static FullScreenMode fullScreenMode = FullScreenMode.Windowed;

        public static void SetResolution(int w, int h, FullScreenMode mode)
        {
            width = w; height = h; fullScreenMode = mode;
        }
    }

    /// <summary>A 1920x1080 monitor.</summary>
    public class Display
    {
        public int systemWidth = 1920, systemHeight = 1080;
        public static Display main = new Display();
    }
}

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type) { }
    }
}
