// Stand-in for the Unity engine's Application, RuntimePlatform, Screen and Vector2Int.
// What the engine reads off the device and the page, the host sets here.
namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXPlayer,
        WindowsPlayer,
        IPhonePlayer,
        Android,
        LinuxPlayer,
        WebGLPlayer
    }

    public static class Application
    {
        public static RuntimePlatform platform { get; set; }
        public static string absoluteURL { get; set; } = string.Empty;
        public static bool isMobilePlatform { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; }
        public static int height { get; set; }
    }

    public struct Vector2Int
    {
        public int x { get; }
        public int y { get; }

        public Vector2Int(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public override string ToString()
        {
            return $"({x}, {y})";
        }
    }
}
