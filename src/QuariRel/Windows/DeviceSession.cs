/*
 * Runs one connection to a fiscal device through the GMP DLL. It writes the DLL's XML settings and
 * takes the first interface handle. It then sets that handle up for TCP, for a fixed COM port or
 * for a scan of every COM port, checks the device with an echo, pairs with it, and loads tax
 * rates, departments and payment app lists. Connect is the entry point and stores the handle in a
 * field that Apply uses, so Apply depends on Connect having set it. Failures go through Fail,
 * which records LastError, logs the message and returns a nonzero code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using GmpSampleSim;
using QuariRel.Core.Config;
using QuariRel.Core.Fiscal;

namespace QuariRel.Windows
{
    public sealed class DeviceSession
    {
        private readonly Action<string> _log;
        /// <summary>
        /// Interface handle chosen by Connect through FirstInterface; Apply reads and updates the
        /// settings of this handle, and it stays zero until Connect sets it.
        /// </summary>
        private uint _interface;

        public DeviceSession(GmpDevice device, Action<string> log)
        {
            Device = device;
            _log = log;
        }

        public GmpDevice Device { get; }
        /// <summary>
        /// True only after pairing and the serial check both succeed in Connect; Disconnect only
        /// clears it.
        /// </summary>
        public bool Paired { get; private set; }
        public DeviceIdentity Identity { get; private set; } = new DeviceIdentity();
        public DeviceTables Tables { get; } = new DeviceTables();
        public List<PaymentApp> BankApps { get; private set; } = new List<PaymentApp>();
        public List<PaymentApp> MealApps { get; private set; } = new List<PaymentApp>();
        /// <summary>
        /// The COM port where the device answered; empty for a TCP connection.
        /// </summary>
        public string FoundComPort { get; private set; } = string.Empty;
        public string LastError { get; private set; } = string.Empty;
        public ConnectionPlan? Plan { get; private set; }

        public static string XmlPath
            => Path.Combine(AgentSettings.DataDirectory, "GMP.XML");

        public static string DllLogDirectory
            => Path.Combine(AgentSettings.DataDirectory, "dll-gunluk");

        /// <summary>
        /// Creates the log folder first because the written XML names it as the DLL's log path,
        /// uses a default plan when none is given, passes the XML path to the DLL, then prunes old
        /// logs.
        /// </summary>
        public static void PrepareDll(ConnectionPlan? plan)
        {
            Directory.CreateDirectory(DllLogDirectory);
            var p = plan ?? new ConnectionPlan { Ip = "192.168.1.10" };
            WriteXml(p);
            GMPSmartDLL.SetXmlFilePath(XmlPath);
            CleanOldDllLogs();
        }

        public void Disconnect()
        {
            // Only the flag is cleared; no port or DLL call is made here.
            Paired = false;
        }

        // Arayüzü seç; TCP ya da sabit port yoksa her COM portunu sırayla dene (son açık port başta).
        public uint Connect(ConnectionPlan plan, string expectedSerial, string lastComPort)
        {
            // State is reset so a failed attempt leaves Paired false and only the new error, and
            // the XML is rewritten from this plan before any handle is read.
            Paired = false;
            LastError = string.Empty;
            Plan = plan;
            WriteXml(plan);

            _interface = FirstInterface();
            if (_interface == 0)
            {
                // Connect stops here when FirstInterface returns zero, which it does when the DLL
                // reports no handles.
                return Fail(61440, "GMP.XML'de cihaz arayüzü yok.");
            }
            Device.Interface = _interface;

            uint ret;
            // A TCP plan or a named COM port is tried once; otherwise every COM port is scanned.
            if (plan.Tcp || plan.ComPort.Length > 0)
            {
                ret = Apply(plan, plan.ComPort);
                if (ret == 0)
                {
                    // Apply only updates the DLL's settings, so Echo is what confirms that the
                    // device answers.
                    ret = Device.Echo(out _);
                }
                if (ret != 0)
                {
                    return Fail(ret, $"{plan}: cihaz yanıt vermedi ({Device.Describe(ret)}).");
                }
                // For a TCP plan FoundComPort is cleared rather than keeping a port from an
                // earlier connection.
                FoundComPort = plan.Tcp ? string.Empty : plan.ComPort;
            }
            else
            {
                ret = ScanComPorts(plan, lastComPort);
                if (ret != 0)
                {
                    return ret;
                }
            }

            _log("Cihaz yanıt verdi; eşleştiriliyor…");
            ret = Device.Pair(out var id);
            if (ret != 0)
            {
                // Two pairing codes get their own messages; any other nonzero code uses the
                // device's description.
                if (ret == 2338)
                {
                    return Fail(ret, "Eşleşme reddedildi: programın hash değeri bu cihaz için tanımlı değil (Worldline / TSM).");
                }
                if (ret == 2339)
                {
                    return Fail(ret, "Eşleşme reddedildi: programın hash süresi dolmuş (Worldline / TSM).");
                }
                return Fail(ret, "Eşleşme yapılamadı: " + Device.Describe(ret));
            }

            // Identity is stored even if the serial check below fails, so the attached device can
            // still be shown while Paired stays false.
            Identity = id;
            // The check is skipped when no serial is expected, and SameSerial ignores case and
            // punctuation.
            if (!string.IsNullOrWhiteSpace(expectedSerial) && !SameSerial(id.Serial, expectedSerial))
            {
                return Fail(2064, "Bağlı cihaz " + id.Serial + ", bu bilgisayar için seçilen cihaz " + expectedSerial + ". Doğru cihaza bağlanın ya da cihaz seçimini değiştirin.");
            }

            Paired = true;
            _log("Eşleşti: " + id.Brand + " " + id.Model + " seri " + id.Serial + " (hash bitişi " + id.HashExpireDate + ").");
            // Errors while reading tables and app lists don't fail Connect.
            ReadInfo();
            return 0;
        }

        public void ReadInfo()
        {
            // Tables change only when echo, tax rates and departments all succeed, so a partial
            // read keeps the previous tables along with their Z number and timestamp.
            if (Device.Echo(out var echo) == 0
                && Device.ReadTaxRates(out var taxes) == 0
                && Device.ReadDepartments(out var depts) == 0)
            {
                Tables.TaxRates.Clear();
                Tables.TaxRates.AddRange(taxes);
                Tables.Departments.Clear();
                Tables.Departments.AddRange(depts);
                Tables.ZNo = echo.ZNo;
                Tables.ReadAtUtc = DateTime.UtcNow;
            }
            // Bank and meal app lists are read independently; a failed read keeps the old list.
            if (Device.ReadBankApps(out var bank) == 0)
            {
                BankApps = bank;
            }
            if (Device.ReadMealApps(out var meal) == 0)
            {
                MealApps = meal;
            }
        }

        private uint ScanComPorts(ConnectionPlan plan, string lastComPort)
        {
            // Duplicate port names are dropped, ignoring case.
            var ports = SerialPort.GetPortNames().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (ports.Count == 0)
            {
                return Fail(61440, "Bilgisayarda COM / USB port yok. Ingenico USB sürücüsü kurulu mu, kablo takılı mı?");
            }
            // False sorts before true, so the last used port comes first and the rest follow by
            // name: ports COM3, COM1 and COM5 with last port COM5 give COM5, COM1, COM3.
            ports = ports.OrderBy(p => !string.Equals(p, lastComPort, StringComparison.OrdinalIgnoreCase)).ThenBy(p => p).ToList();

            var tried = new List<string>();
            foreach (var port in ports)
            {
                _log("USB: " + port + " deneniyor…");
                tried.Add(port);
                // Each port is applied to the same interface handle, overwriting the previous
                // attempt's settings; the first port that passes both Apply and Echo is kept.
                var ret = Apply(plan, port);
                if (ret == 0)
                {
                    ret = Device.Echo(out _);
                }
                if (ret == 0)
                {
                    FoundComPort = port;
                    _log("USB: cihaz " + port + " portunda bulundu.");
                    return 0;
                }
            }
            // Every port failed, and the message lists them in the order they were tried.
            return Fail(61440, "USB: cihaz bulunamadı (denenen: " + string.Join(", ", tried) + "). Kablo, sürücü ve cihazın GMP3 modunu kontrol edin.");
        }

        private uint Apply(ConnectionPlan plan, string comPort)
        {
            var data = new ST_INTERFACE_XML_DATA();
            // Starts from the DLL's current settings for the handle, or from an empty structure
            // when the read fails, then overwrites the timing and line settings with the same
            // values WriteXml writes.
            if (Json_GMPSmartDLL.FP3_GetInterfaceXmlDataByHandle(_interface, ref data) != 0 || data == null)
            {
                data = new ST_INTERFACE_XML_DATA();
            }
            data.RetryCounter = 3;
            data.IpRetryCount = 3;
            data.AckTimeOut = 3000;
            data.CommTimeOut = 90000;
            data.InterCharacterTimeOut = 100;
            data.ByteSize = 8;
            data.fParity = 0;
            data.Parity = 0;
            data.StopBit = 0;
            data.IsTcpKeepAlive = 1;
            if (plan.Tcp)
            {
                data.IsTcpConnection = 1;
                data.IP = plan.Ip;
                data.Port = plan.Port;
                // An existing PortName is kept; the default only fills a null value.
                data.PortName ??= "\\\\.\\COM1";
                data.BaudRate = plan.BaudRate;
            }
            else
            {
                data.IsTcpConnection = 0;
                // COM names get the device prefix, so COM12 becomes \\.\COM12.
                data.PortName = "\\\\.\\" + comPort;
                data.BaudRate = plan.BaudRate;
                // In COM mode an existing IP is left as it is, and only null becomes empty.
                data.IP ??= string.Empty;
            }
            return Json_GMPSmartDLL.FP3_UpdateInterfaceXmlDataByHandle(_interface, ref data);
        }

        private static uint FirstInterface()
        {
            var handles = new uint[8];
            var count = GMPSmartDLL.FP3_GetInterfaceHandleList(handles, (uint)handles.Length);
            // Up to eight handles are fetched and only the first is used; a zero or negative count
            // gives 0, which Connect treats as no interface.
            return count <= 0 ? 0 : handles[0];
        }

        private uint Fail(uint code, string message)
        {
            LastError = message;
            _log(message);
            // A zero code becomes 2064 so a failure is never returned as success.
            return code != 0 ? code : 2064;
        }

        private static bool SameSerial(string? a, string? b)
        {
            // Keeps only letters and digits, so "AB-12 34" and "ab1234" match; null counts as an
            // empty string.
            static string Norm(string? s) => new string((s ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
            return string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);
        }

        private static void WriteXml(ConnectionPlan plan)
        {
            var x = new System.Text.StringBuilder();
            // The declared encoding matches the encoding used to write the file at the end.
            x.AppendLine("<?xml version=\"1.0\" encoding=\"iso-8859-9\" ?>");
            x.AppendLine("<GMP>");
            x.AppendLine("\t<DLL>");
            x.AppendLine("\t\t<IsCheckStructVersion>TRUE</IsCheckStructVersion>");
            // A trailing separator is added to the log folder path.
            x.AppendLine("\t\t<LogPath>" + Escape(DllLogDirectory + Path.DirectorySeparatorChar) + "</LogPath>");
            x.AppendLine("\t\t<LogFileSize>5000000</LogFileSize>");
            x.AppendLine("\t</DLL>");
            x.AppendLine("\t<LOG>");
            foreach (var tag in new[]
            {
                ("LogPrintToFileOpen", "TRUE"), ("LogGeneralOpen", "TRUE"), ("LogFunctionOpen", "TRUE"),
                ("LogSecurityOpen", "FALSE"), ("LogCommOpen", "TRUE"), ("LogExtDevOpen", "TRUE"),
                ("LogJsonOpen", "TRUE"), ("LogJsonDataOpen", "FALSE"), ("LogGmp3TagsOpen", "FALSE"),
                ("LogThreadOpen", "FALSE"), ("LogTimeDebugOpen", "TRUE"), ("LogPrintTimeOpen", "TRUE"),
                ("LogPrintTypeOpen", "TRUE"), ("LogPrintSourceFileOpen", "FALSE"), ("LogPrintSourceLineOpen", "FALSE")
            })
            {
                x.AppendLine("\t\t<" + tag.Item1 + ">" + tag.Item2 + "</" + tag.Item1 + ">");
            }
            x.AppendLine("\t</LOG>");
            x.AppendLine("\t<INTERFACE ID=\"OKC\" DEFAULT=\"TRUE\">");
            x.AppendLine("\t\t<RetryCounter>3</RetryCounter>");
            x.AppendLine("\t\t<IpRetryCount>3</IpRetryCount>");
            x.AppendLine("\t\t<AckTimeOut>3000</AckTimeOut>");
            x.AppendLine("\t\t<CommTimeOut>90000</CommTimeOut>");
            x.AppendLine("\t\t<InterCharacterTimeOut>100</InterCharacterTimeOut>");
            // An empty ComPort falls back to COM1, so TCP plans and scans still carry a port name;
            // during a scan Apply later sets each real port on the handle.
            x.AppendLine("\t\t<PortName>" + Escape("\\\\.\\" + (plan.ComPort.Length > 0 ? plan.ComPort : "COM1")) + "</PortName>");
            x.AppendLine($"\t\t<BaudRate>{plan.BaudRate}</BaudRate>");
            x.AppendLine("\t\t<ByteSize>8</ByteSize>");
            x.AppendLine("\t\t<fParity>0</fParity>");
            x.AppendLine("\t\t<Parity>0</Parity>");
            x.AppendLine("\t\t<StopBit>0</StopBit>");
            // Only the TCP flag decides the mode, and both the COM and the IP fields are always
            // written.
            x.AppendLine("\t\t<IsTcpConnection>" + (plan.Tcp ? "TRUE" : "FALSE") + "</IsTcpConnection>");
            x.AppendLine("\t\t<IP>" + Escape(plan.Ip) + "</IP>");
            x.AppendLine($"\t\t<Port>{plan.Port}</Port>");
            x.AppendLine("\t\t<IsTcpKeepAlive>TRUE</IsTcpKeepAlive>");
            x.AppendLine("\t</INTERFACE>");
            x.AppendLine("</GMP>");
            // The whole file is replaced on each call.
            File.WriteAllText(XmlPath, x.ToString(), System.Text.Encoding.GetEncoding("iso-8859-9"));
        }

        /// <summary>
        /// Escapes XML special characters; null becomes an empty string.
        /// </summary>
        private static string Escape(string? s)
            => System.Security.SecurityElement.Escape(s ?? string.Empty) ?? string.Empty;

        // Yalnız DLL'in log dizinini temizle.
        private static void CleanOldDllLogs()
        {
            // Exceptions are swallowed so log cleanup can't make PrepareDll fail.
            try
            {
                var dir = new DirectoryInfo(DllLogDirectory);
                // Only *.TXT files last written more than 14 days before the current local time
                // are deleted.
                foreach (var file in dir.GetFiles("*.TXT").Where(f => f.LastWriteTime < DateTime.Now.AddDays(-14)))
                {
                    file.Delete();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
