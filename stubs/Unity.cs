// Stand-in for the Unity engine and its Netcode package, which no registry serves. Only the members
// that the plugin, the stand-in game, the example and the tests call: objects with names and
// instance IDs, components whose Awake, Start and OnDestroy run as the engine runs them, and a
// network flag that is set by hand since there is no network.
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        private static int _lastInstanceId;
        private readonly int _instanceId = Interlocked.Increment(ref _lastInstanceId);

        public string name { get; set; }

        public int GetInstanceID()
        {
            return _instanceId;
        }

        public static void Destroy(Object obj)
        {
            SendMessage(obj, "OnDestroy");
        }

        /// <summary>
        /// Calls a message method such as Awake by name, private ones too, as the engine does.
        /// </summary>
        internal static void SendMessage(Object target, string methodName)
        {
            MethodInfo method = target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null) method.Invoke(target, null);
        }
    }

    public class MonoBehaviour : Object
    {
    }

    public class ScriptableObject : Object
    {
    }

    public class AnimationCurve
    {
    }

    public class GameObject : Object
    {
        private readonly List<MonoBehaviour> _waiting = new List<MonoBehaviour>();
        private bool _active = true;

        /// <summary>
        /// Makes the component and runs its Awake and Start. On an inactive object both wait for
        /// SetActive(true), so that fields set in between are in place, as the engine does.
        /// </summary>
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            _waiting.Add(component);
            if (_active) SetActive(true);
            return component;
        }

        public void SetActive(bool value)
        {
            _active = value;
            if (!value) return;

            List<MonoBehaviour> waking = new List<MonoBehaviour>(_waiting);
            _waiting.Clear();
            foreach (MonoBehaviour component in waking)
            {
                SendMessage(component, "Awake");
                SendMessage(component, "Start");
            }
        }
    }
}

namespace Unity.Netcode
{
    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Set by hand: the stand-in has no network to say which peer this is.
        /// </summary>
        public bool IsServer { get; set; }

        public virtual void OnDestroy()
        {
        }
    }
}
