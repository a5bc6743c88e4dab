// Stand-in for the Unity engine (UnityEngine), which can't be had here: a plain engine that lets the
// plug-in run. GameObjects with components, Awake on AddComponent and Instantiate, transforms with
// world values from their parents, and one stand-in-only call, Engine.RunFrame, that runs a frame.
// Nothing is drawn and no sound device is played.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        // Clones the object and all below it under parent, keeping its local values, then wakes the
        // clone's components.
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject clone = original.Clone(parent);
            clone.name = original.name + "(Clone)";

            foreach (Component component in clone.transform.GetComponentsInChildren<Component>())
                Engine.Wake(component);

            return clone;
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            Attach(component);
            Engine.Wake(component);
            return component;
        }

        public T GetComponent<T>() => OwnComponents<T>().FirstOrDefault();

        internal IEnumerable<T> OwnComponents<T>() => components.OfType<T>();

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        internal GameObject Clone(Transform parent)
        {
            GameObject clone = new GameObject(name);
            clone.transform.localPosition = transform.localPosition;
            clone.transform.localRotation = transform.localRotation;
            clone.transform.localScale = transform.localScale;
            clone.transform.SetParentKeepingLocal(parent);

            foreach (Component component in components.Where(c => !(c is Transform)))
                clone.Attach(component.Copy());

            foreach (Transform child in transform.children)
                child.gameObject.Clone(clone.transform);

            return clone;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        // The object itself first, then each parent up to the root.
        public T GetComponentInParent<T>() where T : class =>
            GetComponent<T>() ?? transform.parent?.GetComponentInParent<T>();

        // The object itself and everything below it, depth first.
        public T[] GetComponentsInChildren<T>() => gameObject.OwnComponents<T>()
            .Concat(transform.children.SelectMany(child => child.GetComponentsInChildren<T>())).ToArray();

        internal Component Copy() => (Component)MemberwiseClone();
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        // As in Unity, a new parent keeps the world position and rotation.
        public Transform parent
        {
            get => parentTransform;
            set
            {
                Vector3 worldPosition = position;
                Quaternion worldRotation = rotation;
                SetParentKeepingLocal(value);
                position = worldPosition;
                rotation = worldRotation;
            }
        }

        internal void SetParentKeepingLocal(Transform value)
        {
            parentTransform?.children.Remove(this);
            parentTransform = value;
            value?.children.Add(this);
        }

        public Vector3 lossyScale =>
            parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 position
        {
            get => parent == null
                ? localPosition
                : parent.position + parent.rotation * Vector3.Scale(parent.lossyScale, localPosition);
            set
            {
                if (parent == null)
                {
                    localPosition = value;
                    return;
                }

                Vector3 scale = parent.lossyScale;
                Vector3 local = Quaternion.Inverse(parent.rotation) * (value - parent.position);
                localPosition = new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
            }
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;
    }

    public class MonoBehaviour : Component
    {
        // Runs the routine to its first yield now; Engine.RunFrame resumes it once a frame.
        public void StartCoroutine(IEnumerator routine) => Engine.Resume(routine);
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class AudioClip : Object
    {
    }

    // Stands in for the sound device too: Play counts the play and says so on the console.
    public class AudioSource : Component
    {
        public AudioClip clip { get; set; }
        public float spatialBlend { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;

        // Stand-in only.
        public int timesPlayed { get; private set; }

        public void Play()
        {
            if (clip == null)
                return;

            timesPlayed++;
            Console.WriteLine("[Audio] " + clip.name + " plays on " + name);
        }
    }

    // Reads a placeholder bundle, a text file with one asset a line: its type, then its name. Models
    // come back as empty GameObjects, clips as silent AudioClips.
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
                return null;

            AssetBundle bundle = new AssetBundle();

            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

                if (parts.Length != 2)
                    continue;

                if (parts[0] == "GameObject")
                    bundle.assets[parts[1]] = new GameObject(parts[1]);
                else if (parts[0] == "AudioClip")
                    bundle.assets[parts[1]] = new AudioClip { name = parts[1] };
            }

            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => assets.GetValueOrDefault(name) as T;
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    }

    // Stand-in only: the engine's loop, which the host steps one frame at a time.
    public static class Engine
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
        private static List<IEnumerator> coroutines = new List<IEnumerator>();

        internal static void Wake(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                behaviours.Add(behaviour);
                Send(behaviour, "Awake");
            }
        }

        internal static void Resume(IEnumerator routine)
        {
            if (routine.MoveNext())
                coroutines.Add(routine);
        }

        // Start for each behaviour not yet started, Update for every one, then each coroutine that
        // waited on the last frame runs on to its next yield.
        public static void RunFrame()
        {
            foreach (MonoBehaviour behaviour in behaviours.Where(started.Add).ToList())
                Send(behaviour, "Start");

            foreach (MonoBehaviour behaviour in behaviours.ToList())
                Send(behaviour, "Update");

            List<IEnumerator> waiting = coroutines;
            coroutines = new List<IEnumerator>();

            foreach (IEnumerator routine in waiting)
                Resume(routine);
        }

        // Unity calls its messages by name, private or not, on the behaviour's own class.
        private static void Send(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = behaviour.GetType().GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);

            method?.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }
}
