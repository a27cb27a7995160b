/*
 * Serializable holder of the browser's platform type, name and OS name.
 */
using System;

namespace org.ElvoMex.ToolsWebGL
{
    [Serializable]
    public class BrowserInfo
    {
        public string platformType;
        public string browserName;
        public string osName;
    }
}
