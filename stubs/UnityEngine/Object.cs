// Stand-in for the Unity engine's UnityEngine.Object, Component, GameObject and MonoBehaviour:
// plain types that let the game's scripts compile and run outside the engine. The host (the
// example or a test) creates a component and calls its Awake and Start, as the engine would.
namespace UnityEngine
{
    public class Object
    {
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>
        /// No-op here, unlike Unity's Destroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
        }
    }

    public class GameObject : Object
    {
    }

    public class Component : Object
    {
        public GameObject gameObject { get; }
    }

    public class MonoBehaviour : Component
    {
    }
}
