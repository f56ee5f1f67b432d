/*
 * Per-machine connection override made of an on/off switch plus a TCP address and port or a serial
 * port and baud rate, defaulting to tcp, 7500 and 115200.
 */
namespace QuariRel.Core.Config
{
    public sealed class LocalConnection
    {
        public bool Enabled { get; set; }
        public string Connection { get; set; } = "tcp";
        public string Ip { get; set; } = string.Empty;
        public int Port { get; set; } = 7500;
        public string ComPort { get; set; } = string.Empty;
        public int BaudRate { get; set; } = 115200;
    }
}
