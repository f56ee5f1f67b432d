using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace QuariRel.Core.Link
{
    /// <summary>Giriş yanıtı; şube seçimi gerekiyorsa şube listesi dolu gelir.</summary>
    public sealed class LoginResult
    {
        public bool RequiresBranchSelection { get; set; }
        public string BranchId { get; set; } = string.Empty;
        public string BranchName { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public List<BranchOption> Branches { get; } = new List<BranchOption>();
    }

    public sealed class BranchOption
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>SelneNo çağrı hatası; AuthLost ise oturum düşmüştür.</summary>
    public sealed class ApiException : Exception
    {
        public ApiException(int status, string message, bool authLost) : base(message)
        {
            Status = status;
            AuthLost = authLost;
        }

        public int Status { get; }
        public bool AuthLost { get; }
    }

    /// <summary>Panelde şubeye tanımlı kablolu cihaz.</summary>
    public sealed class WiredDevice
    {
        public string Serial { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Connection { get; set; } = string.Empty; // tcp | usb
        public string Ip { get; set; } = string.Empty;
        public int Port { get; set; }
        public int BaudRate { get; set; }
        public string ComPort { get; set; } = string.Empty;
    }

    /// <summary>Poll yanıtı; iş yoksa JobJson null.</summary>
    public sealed class PollReply
    {
        public bool Allowed { get; set; }
        public string Message { get; set; } = string.Empty;
        public JObject Config { get; set; }
        public int NextPollSeconds { get; set; }
        public WiredDevice Device { get; set; }
        public string JobJson { get; set; }
    }
}
