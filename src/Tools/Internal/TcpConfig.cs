/*
 * Connection settings for the TCP clients; NewConfig in Program fills them with a loopback host, 1
 * s timeouts and a 64-byte compression threshold.
 */
namespace org.ElvoMex.Tools.Internal
{
    public class TcpConfig
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public int ReconnectDelayMls { get; set; }
        public int SendTimeoutMs { get; set; }
        public int ReadTimeoutMs { get; set; }
        public bool Compression { get; set; }
        public int CompressionFromSize { get; set; }
    }
}
