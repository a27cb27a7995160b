/*
 * Renders any protobuf message as indented JSON through one shared formatter.
 */
using Google.Protobuf;

namespace org.ElvoMex.Tools.Utils
{
    public static class ProtoExtensions
    {
        private static readonly JsonFormatter _formatter = new JsonFormatter(JsonFormatter.Settings.Default.WithIndentation());

        public static string ToStringAsFormattedJson(this IMessage message)
        {
            return _formatter.Format(message);
        }
    }
}
