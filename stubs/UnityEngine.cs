// Stand-in for the Unity engine (namespace UnityEngine), not the engine itself: only the members the
// game calls, with a frame loop (Engine.RunFrame) that the example and the tests drive.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        static bool Alive(Object obj)
        {
            return !ReferenceEquals(obj, null) && !obj.destroyed;
        }

        public static implicit operator bool(Object obj)
        {
            return Alive(obj);
        }

        public static bool operator ==(Object a, Object b)
        {
            return Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Only a GameObject is destroyed, and at once; a component passed alone is ignored, unlike
        /// Unity, which removes the component and defers destruction to the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            var go = obj as GameObject;
            if (!Alive(go))
            {
                return;
            }

            go.destroyed = true;
            Engine.objects.Remove(go);
            foreach (var component in go.components)
            {
                component.destroyed = true;
                if (component is MonoBehaviour)
                {
                    Engine.Call(component, "OnDestroy");
                    Engine.Stop((MonoBehaviour)component);
                }
            }

            foreach (var child in Engine.objects.ToArray())
            {
                if (ReferenceEquals(child.transform.parent, go.transform))
                {
                    Destroy(child);
                }
            }
        }

        /// <summary>
        /// The cast fails for a component, unlike Unity, which accepts a component and keeps its
        /// object; here the flag is set on any object, root or not.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            ((GameObject)target).kept = true;
        }

        /// <summary>
        /// Clones a component's object: its blank parts are made anew under the clone, then Awake runs.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            // Only a component can be cloned, and the fields holding objects get fresh blanks
            // instead of copies, unlike Unity, which copies the whole hierarchy.
            var source = (Component)(object)original;
            var clone = (Component)source.MemberwiseClone();
            Engine.Attach(new GameObject(source.gameObject.name + "(Clone)"), clone, false);
            Engine.Fill(clone, (object value) => value is GameObject || value is Component);
            Engine.Wake(clone);
            return (T)(object)clone;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;
        public readonly Transform transform;
        public string tag = "Untagged";
        public bool activeSelf = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = Engine.Attach(this, new Transform(), false);
            Engine.objects.Add(this);
        }

        /// <summary>
        /// Only the flag changes: coroutines and Start still run on an inactive object, unlike in
        /// Unity.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return Engine.Attach(this, (T)Activator.CreateInstance(typeof(T), true), true);
        }

        /// <summary>
        /// Inactive objects are found too, unlike Unity, which returns only active ones.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag)
        {
            return Engine.objects.Find((GameObject go) => go.tag == tag);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Engine.Start(this, routine);
        }

        public void StopAllCoroutines()
        {
            Engine.Stop(this);
        }

        public static void print(object message)
        {
            Debug.Log(message);
        }
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Transform parent;

        public void SetParent(Transform parent)
        {
            this.parent = parent;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero
        {
            get { return new Vector3(0, 0, 0); }
        }

        public static Vector3 one
        {
            get { return new Vector3(1, 1, 1); }
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public class Camera : Behaviour
    {
        public float nearClipPlane = 0.3f;

        public static Camera main
        {
            get
            {
                var go = GameObject.FindGameObjectWithTag("MainCamera");
                return go == null ? null : (Camera)go.components.Find((Component c) => c is Camera);
            }
        }
    }

    public class Canvas : Behaviour
    {
        public Camera worldCamera;
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool loop;

        public void Play()
        {
            Debug.Log("AudioSource plays " + clip.name + (loop ? " (loop)" : string.Empty));
        }
    }

    public class AssetBundle : Object
    {
        /// <summary>
        /// Finds the file; the content is not read.
        /// </summary>
        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var request = new AssetBundleCreateRequest();
            request.assetBundle = File.Exists(path) ? new AssetBundle { name = Path.GetFileName(path) } : null;
            request.isDone = true;
            return request;
        }
    }

    public class YieldInstruction
    {
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle;
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
        internal bool atEndOfFrame;
        internal Func<bool> keepWaiting;

        internal void Step()
        {
            if (!owner)
            {
                done = true;
            }

            if (done)
            {
                return;
            }

            try
            {
                done = !routine.MoveNext();
            }
            catch (Exception e)
            {
                done = true;
                Debug.LogError(e);
            }

            if (done)
            {
                return;
            }

            var current = routine.Current;
            atEndOfFrame = current is WaitForEndOfFrame;
            keepWaiting = null;
            if (current is WaitForSeconds)
            {
                // Counts real time, while Unity's WaitForSeconds counts scaled game time.
                var until = Time.realtimeSinceStartup + ((WaitForSeconds)current).seconds;
                keepWaiting = () => Time.realtimeSinceStartup < until;
            }
            else if (current is CustomYieldInstruction)
            {
                keepWaiting = () => ((CustomYieldInstruction)current).keepWaiting;
            }
            else if (current is AsyncOperation)
            {
                keepWaiting = () => !((AsyncOperation)current).isDone;
            }
            else if (current is IEnumerator || current is Coroutine)
            {
                var inner = current as Coroutine ?? owner.StartCoroutine((IEnumerator)current);
                keepWaiting = () => !inner.done;
            }
        }
    }

    /// <summary>
    /// The player loop: RunFrame runs one frame, paced at about 60 a second.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<MonoBehaviour> s_starting = new List<MonoBehaviour>();
        static readonly List<Func<bool>> s_updates = new List<Func<bool>>();
        static float s_lastFrame;

        static Engine()
        {
            LoadScene("Startup");
        }

        /// <summary>
        /// One frame calls pending Start methods, then the EachFrame callbacks, then ordinary
        /// coroutines, then end-of-frame ones; Update and LateUpdate are never called, unlike in
        /// Unity.
        /// </summary>
        public static void RunFrame()
        {
            var wait = s_lastFrame + 1f / 60 - Time.realtimeSinceStartup;
            if (wait > 0)
            {
                Thread.Sleep((int)(wait * 1000));
            }

            s_lastFrame = Time.realtimeSinceStartup;

            var starting = s_starting.ToArray();
            s_starting.Clear();
            foreach (var behaviour in starting)
            {
                var routine = behaviour ? Call(behaviour, "Start") as IEnumerator : null;
                if (routine != null)
                {
                    behaviour.StartCoroutine(routine);
                }
            }

            var updates = s_updates.ToArray();
            s_updates.Clear();
            foreach (var update in updates)
            {
                if (update())
                {
                    s_updates.Add(update);
                }
            }

            foreach (var atEndOfFrame in new[] { false, true })
            {
                foreach (var coroutine in s_coroutines.ToArray())
                {
                    if (coroutine.atEndOfFrame == atEndOfFrame && (coroutine.keepWaiting == null || !coroutine.keepWaiting()))
                    {
                        coroutine.Step();
                    }
                }
            }

            s_coroutines.RemoveAll((Coroutine c) => c.done);
        }

        /// <summary>
        /// Calls update at the start of each frame from the next one on, while it returns true.
        /// </summary>
        internal static void EachFrame(Func<bool> update)
        {
            s_updates.Add(update);
        }

        internal static void LoadScene(string sceneName)
        {
            // Destroying a root takes its children with it.
            foreach (var go in objects.ToArray())
            {
                if (ReferenceEquals(go.transform.parent, null) && !go.kept)
                {
                    Object.Destroy(go);
                }
            }

            SceneManagement.SceneManager.active = new SceneManagement.Scene { name = sceneName };
            var camera = new GameObject("Main Camera");
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
        }

        internal static T Attach<T>(GameObject go, T component, bool live) where T : Component
        {
            component.gameObject = go;
            go.components.Add(component);
            if (live)
            {
                // Awake runs even on an inactive object, unlike Unity, which waits until the
                // object is activated.
                Wake(component);
            }

            return component;
        }

        internal static void Wake(Component component)
        {
            var behaviour = component as MonoBehaviour;
            if (behaviour != null)
            {
                Call(behaviour, "Awake");
                s_starting.Add(behaviour);
            }
        }

        internal static object Call(object target, string method)
        {
            var m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return m == null ? null : m.Invoke(target, null);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner, routine = routine };
            s_coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        internal static void Stop(MonoBehaviour owner)
        {
            foreach (var coroutine in s_coroutines)
            {
                if (ReferenceEquals(coroutine.owner, owner))
                {
                    coroutine.done = true;
                }
            }
        }

        /// <summary>
        /// A blank object of the type: an asset, or a new object (holding the component) under parent.
        /// </summary>
        internal static Object Blank(Type type, string name, Transform parent, bool live)
        {
            if (type != typeof(GameObject) && !typeof(Component).IsAssignableFrom(type))
            {
                var asset = (Object)Activator.CreateInstance(type, true);
                asset.name = name;
                return asset;
            }

            var go = new GameObject(name);
            go.transform.parent = parent;
            return type == typeof(GameObject) ? go : (Object)Attach(go, (Component)Activator.CreateInstance(type, true), live);
        }

        /// <summary>
        /// Gives each public object field whose value is to be replaced a blank object.
        /// </summary>
        internal static void Fill(Component component, Func<object, bool> replace)
        {
            foreach (var field in component.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (typeof(Object).IsAssignableFrom(field.FieldType) && replace(field.GetValue(component)))
                {
                    field.SetValue(component, Blank(field.FieldType, field.Name, component.transform, true));
                }
            }
        }
    }

    public static class Resources
    {
        /// <summary>
        /// The game's prefabs and art are not here: a blank placeholder of the type.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            // Never null, unlike Unity, which returns null for a path with no asset.
            var asset = Engine.Blank(typeof(T), path, null, false);
            if (asset is Component)
            {
                Engine.Fill((Component)asset, (object value) => value == null);
            }

            return (T)asset;
        }

        /// <summary>
        /// Does nothing and returns nothing, unlike Unity, which returns an AsyncOperation.
        /// </summary>
        public static void UnloadUnusedAssets()
        {
        }
    }

    public enum RuntimePlatform
    {
        Android,
        IPhonePlayer,
        LinuxPlayer
    }

    public static class Application
    {
        public static string persistentDataPath;
        public static string streamingAssetsPath;

        /// <summary>
        /// Fixed values, whatever machine this runs on.
        /// </summary>
        public static RuntimePlatform platform
        {
            get { return RuntimePlatform.LinuxPlayer; }
        }

        public static bool isMobilePlatform
        {
            get { return false; }
        }
    }

    /// <summary>
    /// Kept in persistentDataPath/PlayerPrefs.txt, one key=value a line.
    /// </summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, int> s_values = new Dictionary<string, int>();
        static string s_file;

        /// <summary>
        /// Values are reread whenever persistentDataPath changes, unlike Unity, whose prefs are not
        /// tied to that folder; only ints are kept.
        /// </summary>
        static Dictionary<string, int> Values
        {
            get
            {
                var file = Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");
                if (file != s_file)
                {
                    s_file = file;
                    s_values.Clear();
                    foreach (var line in File.Exists(file) ? File.ReadAllLines(file) : new string[0])
                    {
                        var kv = line.Split('=');
                        s_values[kv[0]] = int.Parse(kv[1]);
                    }
                }

                return s_values;
            }
        }

        public static int GetInt(string key, int defaultValue)
        {
            int value;
            return Values.TryGetValue(key, out value) ? value : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            Values[key] = value;
        }

        public static void Save()
        {
            var lines = new List<string>();
            foreach (var kv in Values)
            {
                lines.Add(kv.Key + "=" + kv.Value);
            }

            File.WriteAllLines(s_file, lines);
        }
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json)
        {
            return System.Text.Json.JsonSerializer.Deserialize<T>(json, new System.Text.Json.JsonSerializerOptions { IncludeFields = true });
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }
    }

    public static class Time
    {
        static readonly Stopwatch s_clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup
        {
            get { return (float)s_clock.Elapsed.TotalSeconds; }
        }
    }

    /// <summary>
    /// Reads a URL through UnityWebRequest.
    /// </summary>
    public class WWW : CustomYieldInstruction, IDisposable
    {
        readonly Networking.UnityWebRequest m_request;
        readonly Networking.DownloadHandlerBuffer m_buffer = new Networking.DownloadHandlerBuffer();

        public WWW(string url)
        {
            m_request = Networking.UnityWebRequest.Get(url);
            m_request.downloadHandler = m_buffer;
            m_request.Send();
        }

        public bool isDone
        {
            get { return m_request.isDone; }
        }

        public override bool keepWaiting
        {
            get { return !isDone; }
        }

        public string error
        {
            // The fixed text "failed: " plus the URL, unlike Unity, which reports the actual
            // error.
            get { return isDone && m_request.isError ? "failed: " + m_request.url : null; }
        }

        public byte[] bytes
        {
            get { return m_buffer.data; }
        }

        public string text
        {
            get { return Encoding.UTF8.GetString(bytes); }
        }

        public void Dispose()
        {
            m_request.Dispose();
        }
    }
}
