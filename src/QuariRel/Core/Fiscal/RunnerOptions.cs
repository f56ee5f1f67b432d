/*
 * Holds the runner's tuning values with built-in defaults and lets a JSON object override any of
 * them key by key. A name ending in Seconds is in seconds and one ending in Ms is in milliseconds.
 */
using System;
using Newtonsoft.Json.Linq;

namespace QuariRel.Core.Fiscal
{
    public sealed class RunnerOptions
    {
        public int BusyRetrySeconds { get; set; } = 60;
        public int PaperWaitSeconds { get; set; } = 600;
        public int CardTimeoutSeconds { get; set; } = 180;
        public int ReconnectWaitSeconds { get; set; } = 60;
        public int CommandTimeoutMs { get; set; } = 10000;
        public int PrintMfTimeoutMs { get; set; } = 20000;
        public int PrintMfCardTimeoutMs { get; set; } = 90000;

        public int CardBankBkmId { get; set; }
        public uint CardSubtype { get; set; }

        /// <summary>
        /// A null config changes nothing, and each camelCase key replaces its property only when
        /// the key is present and numeric. For {"busyRetrySeconds": 30, "paperWaitSeconds": "900"},
        /// BusyRetrySeconds becomes 30 but PaperWaitSeconds stays 600, because the second token is
        /// a string.
        /// </summary>
        public void Apply(JObject config)
        {
            if (config == null) return;
            CardBankBkmId = Int(config, "cardBankBkmId", CardBankBkmId);
            // In the default unchecked context this int round trip wraps, so a config value of -1
            // becomes 4294967295.
            CardSubtype = (uint)Int(config, "cardSubtype", (int)CardSubtype);
            BusyRetrySeconds = Int(config, "busyRetrySeconds", BusyRetrySeconds);
            PaperWaitSeconds = Int(config, "paperWaitSeconds", PaperWaitSeconds);
            CardTimeoutSeconds = Int(config, "cardTimeoutSeconds", CardTimeoutSeconds);
            ReconnectWaitSeconds = Int(config, "reconnectWaitSeconds", ReconnectWaitSeconds);
            CommandTimeoutMs = Int(config, "commandTimeoutMs", CommandTimeoutMs);
            PrintMfTimeoutMs = Int(config, "printMfTimeoutMs", PrintMfTimeoutMs);
            PrintMfCardTimeoutMs = Int(config, "printMfCardTimeoutMs", PrintMfCardTimeoutMs);
        }

        private static int Int(JObject o, string name, int fallback)
        {
            var t = o[name];
            // Integer and Float tokens are both accepted and converted to int, while null, string,
            // boolean, array or object tokens return the fallback.
            return t == null || (t.Type != JTokenType.Integer && t.Type != JTokenType.Float) ? fallback : t.Value<int>();
        }
    }
}
