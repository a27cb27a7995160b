/*
 * Serializable snapshot of the screen: its size, pixel and aspect ratio, orientation and
 * fullscreen state.
 */
using System;

namespace org.ElvoMex.ToolsWebGL
{
    [Serializable]
    public class DetailedDeviceInfo
    {
        public int width;
        public int height;
        public float pixelRatio;
        public float aspectRatio;
        public string orientation;
        public bool isFullscreen;
        public bool canRequestFullscreen;
    }
}
