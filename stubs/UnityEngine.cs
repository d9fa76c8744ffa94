// Stand-in for the Unity engine (with Video, Events and InputSystem), only as far as Television and the example
// call it: objects and components, the frame loop (Awake, Start, Update, coroutines), sound and video. It draws
// and sounds nothing; it prints a line where the picture or the sound changes. A video's length is read from its
// file with TagLibSharp.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }

    public class Object
    {
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => GameObject.all.SelectMany(o => o.components).OfType<T>().ToArray();
        // There are no scenes to leave here
        public static void DontDestroyOnLoad(Object target) { }

        public static void Destroy(Object target)
        {
            // This takes effect at once and calls no OnDestroy, while Unity destroys at the end of
            // the frame, calls OnDestroy and makes == null true for the object, which never
            // happens here.
            target.destroyed = true;
            if (target is GameObject gameObject)
            {
                GameObject.all.Remove(gameObject);
                foreach (var component in gameObject.components) component.destroyed = true;
            }
            else if (target is Component component) component.gameObject.components.Remove(component);
        }

        // One frame: Start before a component's first Update, then Update, then its coroutines
        public static void RunFrame(float deltaTime)
        {
            Time.unscaledDeltaTime = deltaTime;
            Time.now += deltaTime;
            foreach (var component in GameObject.all.SelectMany(o => o.components).ToList())
            {
                if (component.destroyed) continue;
                if (!component.started)
                {
                    component.started = true;
                    component.Message("Start");
                }
                // Each component's coroutines resume right after its own Update, while Unity
                // resumes yield null coroutines only after every Update of the frame.
                component.Message("Update");
                (component as MonoBehaviour)?.Resume();
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            components.Add(component);
            component.Message("Awake");
            return component;
        }
    }

    public class Component : Object
    {
        internal bool started;
        public GameObject gameObject { get; internal set; }

        internal void Message(string method) => GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }

    public class MonoBehaviour : Component
    {
        readonly List<(IEnumerator Routine, double Until)> routines = new();

        // Runs to its first yield at once
        public void StartCoroutine(IEnumerator routine)
        {
            // A yield of anything but WaitForSeconds waits one frame here, while Unity runs a
            // yielded IEnumerator as a nested coroutine and waits for it.
            if (routine.MoveNext()) routines.Add((routine, Time.now + ((routine.Current as WaitForSeconds)?.seconds ?? 0)));
        }

        internal void Resume()
        {
            // Strictly before now, so that yield null waits for the next frame
            var due = routines.Where(r => r.Until < Time.now).ToList();
            routines.RemoveAll(due.Contains);
            foreach (var (routine, _) in due) if (!destroyed) StartCoroutine(routine);
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public static class Time
    {
        public static float unscaledDeltaTime { get; internal set; }
        internal static double now;
    }

    public sealed class AudioClip : Object { }

    public sealed class AudioSource : Component
    {
        public AudioClip clip { get; set; }
        public float time { get; set; }
        public void Play() => Console.WriteLine($"Sound {clip?.name} from {time:0.0} s");
        public void Stop() { }
        public void PlayOneShot(AudioClip clip) => Console.WriteLine($"Sound {clip.name}");
    }
}

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }
    public enum VideoAudioOutputMode { None, AudioSource }

    public sealed class VideoClip : Object
    {
        public double length { get; set; }
    }

    public sealed class VideoPlayer : Component
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public event EventHandler loopPointReached;
        public event ErrorEventHandler errorReceived;
        VideoClip shownClip;
        string shownUrl;
        // A video plays on in real time, as the lobby's clock does
        readonly System.Diagnostics.Stopwatch clock = new();
        double from;

        public VideoSource source { get; set; }
        public VideoClip clip { get => shownClip; set { shownClip = value; isPrepared = false; } }
        public string url { get => shownUrl; set { shownUrl = value; isPrepared = false; } }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public ushort controlledAudioTrackCount { get; set; }
        public bool isLooping { get; set; }
        public bool playOnAwake { get; set; }
        public double time
        {
            get => from + clock.Elapsed.TotalSeconds;
            set
            {
                from = value;
                if (isPlaying) clock.Restart();
            }
        }
        public bool isPlaying { get; private set; }
        public bool isPrepared { get; private set; }
        public double length { get; private set; }
        // The clip's name or the file's
        public string Showing => source == VideoSource.VideoClip ? clip?.name : Path.GetFileName(new Uri(url).LocalPath);

        // The video's own sound goes nowhere here
        public void EnableAudioTrack(ushort trackIndex, bool enabled) { }
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) { }

        /// <summary>
        /// This runs at once and synchronously, while Unity's Prepare returns straight away,
        /// finishes later and then raises prepareCompleted.
        /// </summary>
        public void Prepare()
        {
            try
            {
                if (source == VideoSource.VideoClip) length = clip.length;
                else
                {
                    using var file = TagLib.File.Create(new Uri(url).LocalPath);
                    length = file.Properties.Duration.TotalSeconds;
                }
                isPrepared = true;
            }
            catch (Exception e) { errorReceived?.Invoke(this, e.Message); }
        }

        public void Play()
        {
            if (!isPrepared) Prepare();
            if (!isPrepared) return;
            isPlaying = true;
            clock.Restart();
            Console.WriteLine($"{gameObject.name} plays {Showing} from {time:0.0} s");
        }

        public void Stop()
        {
            isPlaying = false;
            clock.Reset();
            from = 0;
        }

        void Update()
        {
            if (!isPlaying || time < length) return;
            // isLooping is never read, so the video always stops at its end, while Unity starts it
            // over when isLooping is set and still raises loopPointReached.
            Stop();
            loopPointReached?.Invoke(this);
        }
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent<T0>
    {
        readonly List<Object> targets = new();
        // Set in Unity's editor; here by the example
        public void AddPersistentListener(Object target) => targets.Add(target);
        public int GetPersistentEventCount() => targets.Count;
        public Object GetPersistentTarget(int index) => targets[index];
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class PlayerInput : Component
    {
        public InputActionAsset actions { get; } = new();
    }

    public sealed class InputActionAsset
    {
        readonly List<InputAction> list = new();

        public InputAction AddAction(string name)
        {
            list.Add(new InputAction(name));
            return list.Last();
        }

        /// <summary>
        /// This matches only the exact name, case included, while the Input System's FindAction
        /// ignores case and also takes map/action paths and ids.
        /// </summary>
        public InputAction FindAction(string actionNameOrId) => list.FirstOrDefault(action => action.name == actionNameOrId);
    }

    public sealed class InputAction
    {
        public InputAction(string name) => this.name = name;
        public string name { get; }
        public event Action<CallbackContext> performed;
        // The key is pressed
        public void Perform() => performed?.Invoke(default);

        public struct CallbackContext { }
    }
}
