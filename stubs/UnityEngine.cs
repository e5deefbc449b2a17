// Stand-in for Unity's UnityEngine scene, components and frame loop: Unity is not served by any registry,
// so this plain version carries what the scripts call, and Engine is the host's side (the scene Unity would
// load, its frame step, the keys held). Physics is plain: every collider is a sphere. Nothing is drawn or
// played: a sound is one line on standard output.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        internal virtual bool alive => !destroyed;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && o.alive;

        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object o) => base.Equals(o);

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// This stub casts to GameObject, so passing a component throws InvalidCastException,
        /// unlike Unity, which clones the component's GameObject and returns the copied component.
        /// </summary>
        public static Object Instantiate(Object original)
        {
            Transform source = ((GameObject)original).transform;
            return Instantiate(original, source.position, source.rotation);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return Engine.Clone((GameObject)original, original.name + "(Clone)", position, rotation);
        }

        /// <summary>
        /// A component passed in is ignored in this stub, unlike Unity, which removes that
        /// component from its GameObject.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject game_object)
            {
                Engine.doomed.Add(game_object);
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Component =>
            Engine.scene.Where(o => o.alive).SelectMany(o => o.components.OfType<T>()).ToArray();
    }

    public class GameObject : Object
    {
        /// <summary>
        /// This stub accepts any string as a tag, unlike Unity, which throws when a tag is not
        /// defined in the project.
        /// </summary>
        public string tag = "Untagged";
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name) : this(name, true)
        {
        }

        internal GameObject(string name, bool in_scene)
        {
            this.name = name;
            AddComponent<Transform>();
            if (in_scene)
            {
                Engine.scene.Add(this);
            }
        }

        public Transform transform => (Transform)components[0];

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public Component GetComponent(Type type) => components.Find(type.IsInstanceOfType);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public bool CompareTag(string tag) => this.tag == tag;

        public static GameObject Find(string name) => Engine.scene.Find(o => o.alive && o.name == name);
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

        internal override bool alive => gameObject.alive;

        public Component GetComponent(Type type) => gameObject.GetComponent(type);
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        public Animation animation => (Animation)GetComponent(typeof(Animation));
    }

    // Children are listed, not carried: nothing here draws them where their parent stands.
    public class Transform : Component, IEnumerable
    {
        private Transform parent_transform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position { get; set; }

        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Transform parent
        {
            get => parent_transform;
            set
            {
                parent_transform?.children.Remove(this);
                parent_transform = value;
                value?.children.Add(this);
            }
        }

        public Vector3 forward
        {
            get => rotation * new Vector3(0, 0, 1);
            set => rotation = Quaternion.LookRotation(value, new Vector3(0, 1, 0));
        }

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            rotation = Quaternion.LookRotation(worldPosition - position, worldUp);
        }

        public Vector3 TransformPoint(Vector3 point) => position + rotation * point;

        public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class Collider : Component
    {
        public float radius = 0.5f;
    }

    public class Collision
    {
        public Collider other;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Collider collider;
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Nothing in this stub reads this velocity, so a body neither moves by it nor falls under
        /// gravity as it would in Unity.
        /// </summary>
        public Vector3 velocity;
    }

    public class Material
    {
        public Color color = new Color(1, 1, 1, 1);
    }

    public class Renderer : Component
    {
        public Material material { get; } = new Material();
    }

    public class ParticleSystem : Component
    {
        public float emissionRate;
    }

    public class AudioClip : Object
    {
    }

    public class Texture : Object
    {
    }

    public class AudioSource : Component
    {
        public float volume = 1;

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1)
        {
            Console.WriteLine($"sound {clip.name} at {position} volume {volume:0.00}");
        }
    }

    public class GUITexture : Component
    {
        public Texture texture;
        public Rect pixelInset;
        public Color color = new Color(0.5f, 0.5f, 0.5f, 0.5f);
    }

    // Perspective along the camera's forward: 60 degrees high, 4:3.
    public class Camera : Component
    {
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float height = 2 * local.z * (float)Math.Tan(Math.PI / 6);
            return new Vector3(0.5f + local.x / (height * 4 / 3), 0.5f + local.y / height, local.z);
        }
    }

    public class AnimationState
    {
        public float speed = 1;
    }

    public class Animation : Component
    {
        private readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();

        /// <summary>
        /// In this stub a name with no state gets a fresh one, unlike Unity, which returns null.
        /// </summary>
        public AnimationState this[string name]
        {
            get
            {
                if (!states.TryGetValue(name, out AnimationState state))
                {
                    states[name] = state = new AnimationState();
                }
                return state;
            }
        }
    }

    public static class Debug
    {
        public static void DrawLine(Vector3 start, Vector3 end, Color color)
        {
        }
    }

    public static class Gizmos
    {
        public static void DrawWireSphere(Vector3 center, float radius)
        {
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }

        public static float time { get; internal set; }

        public static float timeScale = 1;
    }

    public static class Input
    {
        private static HashSet<string> held = new HashSet<string>();
        private static HashSet<string> held_before = new HashSet<string>();
        private static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        /// <summary>
        /// An unknown key name gives false in this stub, unlike Unity, which throws
        /// ArgumentException; GetAxis likewise gives 0 for an axis that Unity would reject.
        /// </summary>
        public static bool GetKey(string name) => held.Contains(name);

        public static bool GetKeyDown(string name) => held.Contains(name) && !held_before.Contains(name);

        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out float value) ? value : 0;

        // The host's side: the keys held from the next frame on, and the mouse's movement each frame.
        public static void Hold(IEnumerable<string> keys, float mouseX = 0, float mouseY = 0)
        {
            held = new HashSet<string>(keys);
            axes["Mouse X"] = mouseX;
            axes["Mouse Y"] = mouseY;
        }

        internal static void EndFrame()
        {
            held_before = held;
        }

        internal static void Clear()
        {
            Hold(new string[0]);
            EndFrame();
        }
    }

    public static class Physics
    {
        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            Engine.Colliders().Where(c => (c.transform.position - position).magnitude <= radius + c.radius).ToArray();

        // The nearest sphere the segment enters; spheres holding the origin are left out.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            Vector3 d = direction.normalized;
            float nearest = float.MaxValue;
            foreach (Collider c in Engine.Colliders())
            {
                Vector3 offset = origin - c.transform.position;
                float b = Vector3.Dot(offset, d);
                float outside = offset.sqrMagnitude - c.radius * c.radius;
                float discriminant = b * b - outside;
                if (outside <= 0 || discriminant < 0)
                {
                    continue;
                }
                float t = -b - (float)Math.Sqrt(discriminant);
                if (t >= 0 && t <= maxDistance && t < nearest)
                {
                    nearest = t;
                    hitInfo.point = origin + d * t;
                    hitInfo.collider = c;
                }
            }
            return nearest < float.MaxValue;
        }
    }

    // The host's side of the engine: the scene, prefabs kept out of it, and one frame step.
    public static class Engine
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal static readonly List<GameObject> doomed = new List<GameObject>();
        private static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        private const float step = 0.02f;

        // A GameObject out of the scene, to be instantiated: it gets no messages and is not found.
        public static GameObject Prefab(string name) => new GameObject(name, false);

        public static void Reset()
        {
            scene.Clear();
            doomed.Clear();
            touching.Clear();
            Time.time = 0;
            Time.deltaTime = 0;
            Time.timeScale = 1;
            Input.Clear();
        }

        /// <summary>
        /// This stub runs one FixedUpdate per frame on the scaled 0.02 s step, unlike Unity, whose
        /// FixedUpdate keeps its own timestep and may run zero or several times a frame.
        /// </summary>
        public static void Step()
        {
            Time.deltaTime = step * Time.timeScale;
            Time.time += Time.deltaTime;
            if (Time.timeScale > 0)
            {
                Send("FixedUpdate");
                Collide();
            }
            Send("Update");
            foreach (GameObject game_object in doomed.ToList())
            {
                Remove(game_object);
            }
            doomed.Clear();
            Input.EndFrame();
        }

        internal static IEnumerable<Collider> Colliders() =>
            scene.Where(o => o.alive).SelectMany(o => o.components.OfType<Collider>());

        /// <summary>
        /// Unlike Unity's Instantiate, this copies only public fields of the kinds below, leaves
        /// lists and private serialized fields as constructed, and keeps references into the
        /// original instead of pointing them at the copies; children are placed at the parent's
        /// position rather than at their own offset.
        /// </summary>
        internal static GameObject Clone(GameObject original, string name, Vector3 position, Quaternion rotation)
        {
            GameObject copy = new GameObject(name) { tag = original.tag };
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (Component component in original.components.Skip(1))
            {
                Component fresh = (Component)Activator.CreateInstance(component.GetType());
                fresh.gameObject = copy;
                foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (Serialized(field.FieldType))
                    {
                        field.SetValue(fresh, field.GetValue(component));
                    }
                }
                copy.components.Add(fresh);
            }
            foreach (Transform child in original.transform.children)
            {
                Clone(child.gameObject, child.name, position, rotation).transform.parent = copy.transform;
            }
            return copy;
        }

        private static bool Serialized(Type type) =>
            type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Vector3) || type == typeof(Quaternion)
            || type == typeof(Color) || type == typeof(Rect) || typeof(Object).IsAssignableFrom(type);

        private static void Remove(GameObject game_object)
        {
            scene.Remove(game_object);
            game_object.destroyed = true;
            foreach (Transform child in game_object.transform.children)
            {
                Remove(child.gameObject);
            }
        }

        /// <summary>
        /// Start comes just before a behaviour's first message as in Unity, but this stub never
        /// sends Awake, OnEnable or OnDestroy.
        /// </summary>
        private static void Send(string message)
        {
            foreach (MonoBehaviour behaviour in scene.Where(o => o.alive).SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList())
            {
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
                Call(behaviour, message);
            }
        }

        private static void Call(MonoBehaviour behaviour, string message, params object[] args)
        {
            (Type, string) key = (behaviour.GetType(), message);
            if (!methods.TryGetValue(key, out MethodInfo method))
            {
                methods[key] = method = key.Item1.GetMethod(message, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, args.Select(a => a.GetType()).ToArray(), null);
            }
            method?.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, args, null);
        }

        // OnCollisionEnter to both objects of each pair that began to overlap, where one has a Rigidbody.
        private static void Collide()
        {
            List<Collider> colliders = Colliders().ToList();
            HashSet<(Collider, Collider)> now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < colliders.Count; i++)
            {
                for (int j = i + 1; j < colliders.Count; j++)
                {
                    Collider a = colliders[i];
                    Collider b = colliders[j];
                    if ((a.transform.position - b.transform.position).magnitude >= a.radius + b.radius)
                    {
                        continue;
                    }
                    now.Add((a, b));
                    if (!touching.Contains((a, b)) && (a.gameObject.GetComponent<Rigidbody>() || b.gameObject.GetComponent<Rigidbody>()))
                    {
                        Enter(a, b);
                        Enter(b, a);
                    }
                }
            }
            touching = now;
        }

        private static void Enter(Collider self, Collider other)
        {
            foreach (MonoBehaviour behaviour in self.gameObject.components.OfType<MonoBehaviour>().ToList())
            {
                Call(behaviour, "OnCollisionEnter", new Collision { other = other });
            }
        }
    }
}
