/*
 * Stands in for the Ingenico GMP3 driver DLL (GMPSmartDLL, Json_GMPSmartDLL, GMP_Tools) and the fiscal
 * device (ÖKC) behind it. The device's data and memory are okc-sim.json beside GMP.XML (read at each
 * call, written back after it); printed lines go to okc-kagit.txt. The link settings stay in GMP.XML.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json;
using static GmpSampleSim.GMPSmartDLL;

namespace GmpSampleSim
{
    internal sealed class OkcDept { public string Name; public byte TaxIndex; public bool MealVoucher; }
    internal sealed class OkcApp { public string Name; public ushort BkmId; public ushort AppId; }
    internal sealed class OkcRegistration { public string Program; public string ExpireDate; }
    internal sealed class OkcLine { public string Name; public ushort Rate; public bool Meal; public uint Amount; public uint Discount; public bool Voided; }
    internal sealed class OkcPayment { public ulong Type; public uint Amount; public string Name; public string Info; }

    internal sealed class OkcTicket
    {
        public ulong Handle;
        public uint Flags;
        public ulong Options;
        public byte Type;
        public string Date, Time, UniqueId, Customer = "";
        public List<OkcLine> Items = new List<OkcLine>();
        public uint Discount;
        public List<OkcPayment> Payments = new List<OkcPayment>();
        public string ErrorMsg = "", ErrorCode = "";
        public ushort ZNo, FNo, EJNo;
    }

    internal sealed class OkcState
    {
        public string Serial = "JI20000001", Brand = "INGENICO", Model = "MOVE 5000F", Version = "1.0.0";
        public string Workplace = "DEMO İŞYERİ", Cashier = "KASİYER 1";
        public List<OkcRegistration> Registrations = new List<OkcRegistration> { new OkcRegistration { Program = "QuariRel", ExpireDate = DateTime.Today.AddYears(1).ToString("yyyyMMdd") } };
        public List<ushort> TaxRates = new List<ushort> { 0, 100, 1000, 2000 };
        public List<OkcDept> Departments = new List<OkcDept>
        {
            new OkcDept { Name = "KDV'SİZ %0", TaxIndex = 0 },
            new OkcDept { Name = "GIDA %1", TaxIndex = 1, MealVoucher = true },
            new OkcDept { Name = "GIDA %10", TaxIndex = 2, MealVoucher = true },
            new OkcDept { Name = "GENEL %20", TaxIndex = 3 },
            new OkcDept { Name = "HİZMET %20", TaxIndex = 3 },
        };
        public List<OkcApp> BankApps = new List<OkcApp> { new OkcApp { Name = "AKBANK", BkmId = 46, AppId = 1 }, new OkcApp { Name = "GARANTI BBVA", BkmId = 62, AppId = 2 } };
        public List<OkcApp> MealApps = new List<OkcApp> { new OkcApp { Name = "PLUXEE SODEXO", BkmId = 901, AppId = 11 }, new OkcApp { Name = "MULTINET", BkmId = 902, AppId = 12 } };
        public Dictionary<string, List<string>> Taxpayers = new Dictionary<string, List<string>> { ["1234567890"] = new List<string> { "urn:mail:defaultpk@ornek.com.tr" } };
        public string Ip = "127.0.0.1", SerialPort = "COM3";
        public int Port = 7500;
        public bool PaperOut = false, CardDeclined = false;
        public string CardDeclineText = "YETERSİZ BAKİYE", CardDeclineCode = "51";
        public uint ReceiptLimit = 990000;
        public ushort ZNo = 1, FNo, EJNo;
        public ulong LastHandle = 1000;
        public OkcTicket Ticket;
    }

    public static class GMPSmartDLL
    {
        internal const uint IfHandle = 1;
        internal const uint HEADER = (uint)ETransactionFlags.FLG_XTRANS_TICKET_HEADER_PRINTED, TOTALS = (uint)ETransactionFlags.FLG_XTRANS_TICKET_TOTALS_AND_PAYMENTS_PRINTED,
            BEFOREMF = (uint)ETransactionFlags.FLG_XTRANS_TICKET_FOOTER_BEFORE_MF_PRINTED, MF = (uint)ETransactionFlags.FLG_XTRANS_TICKET_FOOTER_MF_PRINTED,
            CANCEL = (uint)ETransactionFlags.FLG_XTRANS_FULL_RCPT_CANCEL, INVOICE = (uint)ETransactionFlags.FLG_XTRANS_INVOICE_PARAMETERS_SET;
        private static readonly object Gate = new object();
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace, Formatting = Formatting.Indented };
        internal static readonly CultureInfo Tr = new CultureInfo("tr-TR");
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        internal static string XmlPath = "GMP.XML";

        private static readonly Dictionary<uint, string> Errors = new Dictionary<uint, string>
        {
            [0] = "İşlem başarılı", [32] = "Kağıt bitti, kağıt takın", [2067] = "Yasal fiş limiti aşıldı, fatura düzenleyin",
            [2078] = "Bu bölüm zaten basıldı", [2080] = "Cihazda açık fiş var", [2085] = "Kart ödemesi reddedildi",
            [2089] = "Ödeme tutarı kalan tutarı aşıyor", [2090] = "İşlem fişin bu aşamasında yapılamaz",
            [2091] = "Geçersiz değer (departman, tutar ya da sıra no)", [2092] = "Ödeme tamamlanmadı",
            [2119] = "Yemek kartıyla ödenebilecek tutar aşıldı", [2317] = "Geçersiz fiş tutamacı (açık fiş yok ya da değişti)",
            [2338] = "Programın hash kaydı bu cihazda yok", [2339] = "Programın hash süresi dolmuş",
            [2341] = "Fiş tamamlanmadan kapatılamaz", [2357] = "Mali bölüm öncesi basıldı, fiş iptal edilemez",
            [2358] = "İptal edilecek satış yok", [61440] = "Cihaza bağlanılamadı (bağlantı yok)",
        };

        public static uint SetXmlFilePath(string path)
        {
            XmlPath = path;
            return 0;
        }

        public static uint FP3_GetInterfaceHandleList(uint[] handles, uint len)
        {
            if (Interface(out _) == null || handles == null || len == 0) return 0;
            handles[0] = IfHandle;
            return 1;
        }

        public static void GetErrorTurkishDescription(uint code, byte[] buffer)
        {
            var text = Errors.TryGetValue(code, out var t) ? t : "Bilinmeyen hata";
            var bytes = Encoding.UTF8.GetBytes(text);
            Array.Clear(buffer, 0, buffer.Length);
            Array.Copy(bytes, buffer, Math.Min(bytes.Length, buffer.Length - 1));
        }

        public static void GenerateUniqueID(byte[] id)
        {
            var hex = Guid.NewGuid().ToString("N").ToUpperInvariant() + Guid.NewGuid().ToString("N").ToUpperInvariant();
            Array.Clear(id, 0, id.Length);
            Encoding.ASCII.GetBytes(hex, 0, Math.Min(hex.Length, id.Length - 1), id, 0);
        }

        public static uint FP3_GetCurrentHandle(uint hInt, ref ulong handle, byte[] uniqueId, int len, int timeout)
        {
            OkcTicket t = null;
            var code = Do(hInt, s => { t = s.Ticket; return 0; });
            handle = code == 0 && t != null ? t.Handle : 0;
            if (t != null) CopyId(t, uniqueId, len);
            return code;
        }

        public static uint FP3_StartEx(uint hInt, ref ulong handle, byte isBackground, byte[] uniqueId, int lenUniqueId, byte[] uniqueIdSign, int lenSign,
                                       byte[] userData, int lenUserData, byte[] version, int timeout)
        {
            OkcTicket t = null;
            var code = Do(hInt, s =>
            {
                if (s.Ticket != null) { t = s.Ticket; return 2080; }
                var now = DateTime.Now;
                t = s.Ticket = new OkcTicket { Handle = ++s.LastHandle, Flags = (uint)ETransactionFlags.FLG_XTRANS_GMP3, Date = now.ToString("dd.MM.yyyy"), Time = now.ToString("HH:mm:ss"),
                    UniqueId = Guid.NewGuid().ToString("N").ToUpperInvariant() + Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant() };
                return 0;
            });
            handle = t?.Handle ?? 0;
            if (t != null) CopyId(t, uniqueId, lenUniqueId);
            return code;
        }

        public static uint FP3_OptionFlags(uint hInt, ulong handle, ref ulong prev, ulong mask, ulong value, int timeout)
        {
            ulong old = 0;
            var code = Tk(hInt, handle, false, (s, t) => { old = t.Options; t.Options = (t.Options & ~mask) | (value & mask); return 0; });
            prev = old;
            return code;
        }

        public static uint FP3_TicketHeader(uint hInt, ulong handle, TTicketType type, int timeout)
        {
            return Tk(hInt, handle, true, (s, t) =>
            {
                if ((t.Flags & HEADER) != 0) return 2078;
                if (type != TTicketType.ttNormal && (t.Flags & INVOICE) == 0) return 2090;
                t.Type = (byte)type;
                t.Flags |= HEADER;
                Print(new string('=', 32), Center(s.Workplace), Center("SERİ NO " + s.Serial), t.Date + " " + t.Time);
                if (type != TTicketType.ttNormal) Print(Center(type == TTicketType.ttEInvoice ? "E-FATURA" : "E-ARŞİV FATURA"), t.Customer);
                return 0;
            });
        }

        public static uint FP3_PrintTotalsAndPayments(uint hInt, ulong handle, int timeout)
        {
            return Tk(hInt, handle, true, (s, t) =>
            {
                if ((t.Flags & TOTALS) != 0) return 2078;
                if ((t.Flags & CANCEL) != 0 || !Live(t).Any()) return 2090;
                uint total = Total(t), paid = Paid(t);
                if (paid < total) return 2092;
                t.Flags |= TOTALS;
                Print(new string('-', 32), Line("TOPKDV", Tax(t)), Line("TOPLAM", total));
                foreach (var p in t.Payments) Print(Line(p.Name, p.Amount), p.Info);
                if (paid > total) Print(Line("PARA ÜSTÜ", paid - total));
                return 0;
            });
        }

        public static uint FP3_PrintBeforeMF(uint hInt, ulong handle, int timeout)
        {
            return Tk(hInt, handle, true, (s, t) =>
            {
                if ((t.Flags & BEFOREMF) != 0) return 2078;
                if ((t.Flags & TOTALS) == 0) return 2090;
                t.Flags |= BEFOREMF;
                Print(new string('-', 32), "KASİYER: " + s.Cashier);
                return 0;
            });
        }

        public static uint FP3_PrintMF(uint hInt, ulong handle, int timeout)
        {
            return Tk(hInt, handle, true, (s, t) =>
            {
                if ((t.Flags & MF) != 0) return 2078;
                if ((t.Flags & BEFOREMF) == 0) return 2090;
                Number(s, t);
                t.Flags |= MF;
                Print($"Z NO:{t.ZNo}  FİŞ NO:{t.FNo}  EKÜ NO:{t.EJNo}", t.Date + " " + t.Time, "ETTN " + t.UniqueId, Center("MF"));
                return 0;
            });
        }

        // --- the device ---

        internal static uint Do(uint hInt, Func<OkcState, uint> f)
        {
            // No FP3 function in this stub reads its timeout argument: each call returns as soon
            // as okc-sim.json has been read, changed under this one lock and written back, whereas
            // the driver has to wait on the device over the link.
            lock (Gate)
            {
                var x = Interface(out _);
                if (hInt != IfHandle || x == null) return 61440;
                var s = Load();
                bool tcp = x.IsTcpConnection != 0;
                // No connection is opened here: the link is taken as up only when the GMP.XML
                // interface settings match the Ip and Port, or the SerialPort with the \\.\
                // prefix, stored in okc-sim.json, and any mismatch gives 61440 before the action
                // runs.
                if (tcp ? !(x.IP == s.Ip && x.Port == s.Port) : !string.Equals(x.PortName, "\\\\.\\" + s.SerialPort, StringComparison.OrdinalIgnoreCase)) return 61440;
                var code = f(s);
                File.WriteAllText(DataPath, JsonConvert.SerializeObject(s, Json), Utf8);
                return code;
            }
        }

        internal static uint Tk(uint hInt, ulong handle, bool print, Func<OkcState, OkcTicket, uint> f)
        {
            return Do(hInt, s =>
            {
                var t = s.Ticket;
                if (t == null || t.Handle != handle) return 2317;
                if (print && s.PaperOut) return 32;
                return f(s, t);
            });
        }

        internal static uint Tk(uint hInt, ulong handle, bool print, ref ST_TICKET st, Func<OkcState, OkcTicket, uint> f)
        {
            OkcTicket ticket = null;
            var code = Tk(hInt, handle, print, (s, t) => { ticket = t; return f(s, t); });
            if (ticket != null) st = ToSt(ticket);
            return code;
        }

        private static string DataPath => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(XmlPath)), "okc-sim.json");

        private static OkcState Load()
        {
            if (!File.Exists(DataPath)) return new OkcState();
            return JsonConvert.DeserializeObject<OkcState>(File.ReadAllText(DataPath, Encoding.UTF8), Json) ?? new OkcState();
        }

        internal static ST_INTERFACE_XML_DATA Interface(out XDocument doc)
        {
            doc = null;
            if (!File.Exists(XmlPath)) return null;
            doc = XDocument.Load(XmlPath);
            var e = doc.Root?.Element("INTERFACE");
            if (e == null) return null;
            var data = new ST_INTERFACE_XML_DATA();
            foreach (var f in typeof(ST_INTERFACE_XML_DATA).GetFields())
            {
                var v = e.Element(f.Name)?.Value.Trim();
                if (v == null) continue;
                if (f.FieldType == typeof(string)) f.SetValue(data, v);
                else if (v == "TRUE" || v == "FALSE") f.SetValue(data, Convert.ChangeType(v == "TRUE" ? 1 : 0, f.FieldType));
                else if (decimal.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) f.SetValue(data, Convert.ChangeType(n, f.FieldType));
            }
            return data;
        }

        internal static ST_TICKET ToSt(OkcTicket t)
        {
            var st = new ST_TICKET
            {
                TransactionFlags = t.Flags, ticketType = t.Type, ZNo = t.ZNo, FNo = t.FNo, EJNo = t.EJNo,
                TotalReceiptAmount = Total(t), TotalReceiptTax = Tax(t), TotalReceiptPayment = Paid(t),
                totalNumberOfItems = (ushort)t.Items.Count, numberOfPaymentsInThis = (byte)t.Payments.Count,
                szTicketDate = t.Date, szTicketTime = t.Time, LastPaymentErrorMsg = t.ErrorMsg, LastPaymentErrorCode = t.ErrorCode,
            };
            CopyId(t, st.uniqueId, st.uniqueId.Length);
            for (int i = 0; i < Math.Min(t.Payments.Count, st.stPayment.Length); i++)
            {
                var p = t.Payments[i];
                st.stPayment[i] = new ST_PAYMENT { typeOfPayment = p.Type, payAmount = p.Amount, paymentName = p.Name, paymentInfo = p.Info };
            }
            return st;
        }

        private static void CopyId(OkcTicket t, byte[] buffer, int len)
        {
            if (buffer == null) return;
            for (int i = 0; i < Math.Min(Math.Min(len, buffer.Length), t.UniqueId.Length / 2); i++)
                buffer[i] = Convert.ToByte(t.UniqueId.Substring(i * 2, 2), 16);
        }

        internal static IEnumerable<OkcLine> Live(OkcTicket t) => t.Items.Where(i => !i.Voided);
        private static long Net(OkcTicket t) => Live(t).Sum(i => (long)i.Amount - i.Discount);
        internal static uint Total(OkcTicket t) => (uint)Math.Max(0, Net(t) - t.Discount);
        internal static uint Paid(OkcTicket t) => (uint)t.Payments.Sum(p => (long)p.Amount);

        // Net of the lines (all or meal-voucher only) after their share of the whole-ticket discount.
        private static long Share(OkcTicket t, OkcLine i)
        {
            long n = (long)i.Amount - i.Discount, all = Net(t);
            return all == 0 ? 0 : n - t.Discount * n / all;
        }

        private static uint Tax(OkcTicket t) => (uint)Live(t).Sum(i => (long)Math.Round(Share(t, i) * i.Rate / (10000m + i.Rate), MidpointRounding.AwayFromZero));
        internal static uint MealTotal(OkcTicket t) => (uint)Live(t).Where(i => i.Meal).Sum(i => Share(t, i));

        internal static void Number(OkcState s, OkcTicket t)
        {
            var now = DateTime.Now;
            t.ZNo = s.ZNo;
            t.FNo = ++s.FNo;
            t.EJNo = ++s.EJNo;
            t.Date = now.ToString("dd.MM.yyyy");
            t.Time = now.ToString("HH:mm:ss");
        }

        internal static void Print(params string[] lines)
        {
            var path = Path.Combine(Path.GetDirectoryName(DataPath), "okc-kagit.txt");
            File.AppendAllLines(path, lines.Where(l => !string.IsNullOrEmpty(l)), Utf8);
        }

        internal static string Money(uint amount) => "*" + (amount / 100m).ToString("N2", Tr);
        internal static string Line(string left, uint amount, string sign = "") => Pad(left, sign + Money(amount));
        internal static string Pad(string left, string right) => (left.Length > 31 - right.Length ? left.Substring(0, 31 - right.Length) : left).PadRight(32 - right.Length) + right;
        internal static string Center(string s) => s.PadLeft((32 + s.Length) / 2);
    }

    public static class Json_GMPSmartDLL
    {
        public static uint FP3_GetInterfaceXmlDataByHandle(uint hInt, ref ST_INTERFACE_XML_DATA data)
        {
            var x = hInt == IfHandle ? Interface(out _) : null;
            if (x == null) return 61440;
            data = x;
            return 0;
        }

        public static uint FP3_UpdateInterfaceXmlDataByHandle(uint hInt, ref ST_INTERFACE_XML_DATA data)
        {
            if (hInt != IfHandle || data == null || Interface(out var doc) == null) return 61440;
            var e = doc.Root.Element("INTERFACE");
            foreach (var f in typeof(ST_INTERFACE_XML_DATA).GetFields())
            {
                var v = f.GetValue(data);
                var old = e.Element(f.Name)?.Value.Trim();
                e.SetElementValue(f.Name, old == "TRUE" || old == "FALSE" ? (Convert.ToInt32(v) != 0 ? "TRUE" : "FALSE") : Convert.ToString(v ?? "", CultureInfo.InvariantCulture));
            }
            doc.Save(XmlPath);
            return 0;
        }

        public static uint FP3_Echo(uint hInt, ref ST_ECHO echo, int timeout)
        {
            var e = echo ?? new ST_ECHO();
            echo = e;
            return Do(hInt, s =>
            {
                e.ZNo = s.ZNo;
                e.FisNo = s.FNo;
                e.Handle = s.Ticket?.Handle ?? 0;
                e.activeCashier = new ST_CASHIER { index = 1, name = s.Cashier };
                return 0;
            });
        }

        public static uint FP3_StartPairingInit(uint hInt, ref ST_GMP_PAIR pair, ref ST_GMP_PAIR_RESP resp, int timeout)
        {
            var program = pair?.szExternalDeviceModel ?? "";
            var r = resp ?? new ST_GMP_PAIR_RESP();
            resp = r;
            return Do(hInt, s =>
            {
                var reg = s.Registrations.FirstOrDefault(x => string.Equals(x.Program, program, StringComparison.OrdinalIgnoreCase));
                if (reg == null) return 2338;
                r.szEcrSerialNumber = s.Serial;
                r.szEcrBrand = s.Brand;
                r.szEcrModel = s.Model;
                r.szVersionNumber = s.Version;
                r.szHashExpireDate = reg.ExpireDate;
                return DateTime.TryParseExact(reg.ExpireDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var end) && end >= DateTime.Today ? 0u : 2339u;
            });
        }

        public static uint FP3_GetTaxRates_Ex(uint hInt, int offset, ref int total, ref int received, ref ST_TAX_RATE[] rates, int max)
        {
            var arr = rates;
            return Part(hInt, s => s.TaxRates, offset, ref total, ref received, arr.Length, max, (i, r) => arr[i] = new ST_TAX_RATE { taxRate = r });
        }

        public static uint FP3_GetDepartments_Ex(uint hInt, int offset, ref int total, ref int received, ref ST_DEPARTMENT[] deps, int max)
        {
            var arr = deps;
            return Part(hInt, s => s.Departments, offset, ref total, ref received, arr.Length, max,
                (i, d) => arr[i] = new ST_DEPARTMENT { szDeptName = d.Name, u8TaxIndex = d.TaxIndex, bLuchVoucher = (byte)(d.MealVoucher ? 1 : 0) });
        }

        // Tables are read in parts of at most four records, placed from offset on.
        private static uint Part<T>(uint hInt, Func<OkcState, List<T>> which, int offset, ref int total, ref int received, int size, int max, Action<int, T> put)
        {
            int n = 0, all = 0;
            var code = Do(hInt, s =>
            {
                var list = which(s);
                all = list.Count;
                for (; n < Math.Min(4, max) && offset + n < all && offset + n < size; n++) put(offset + n, list[offset + n]);
                return 0;
            });
            total = all;
            received = n;
            return code;
        }

        public static uint FP3_GetPaymentApplicationInfo(uint hInt, ref byte total, ref byte received, ref ST_PAYMENT_APPLICATION_INFO[] list, int max)
            => Apps(hInt, s => s.BankApps, ref total, ref received, list, max);

        public static uint FP3_GetVasApplicationInfo(uint hInt, ref byte total, ref byte received, ref ST_PAYMENT_APPLICATION_INFO[] list, int max)
            => Apps(hInt, s => s.MealApps, ref total, ref received, list, max);

        private static uint Apps(uint hInt, Func<OkcState, List<OkcApp>> which, ref byte total, ref byte received, ST_PAYMENT_APPLICATION_INFO[] list, int max)
        {
            byte n = 0, all = 0;
            var code = Do(hInt, s =>
            {
                var apps = which(s);
                all = (byte)apps.Count;
                for (; n < Math.Min(Math.Min(apps.Count, max), list.Length); n++)
                {
                    var name = new byte[24];
                    Encoding.UTF8.GetBytes(apps[n].Name, 0, Math.Min(apps[n].Name.Length, 20), name, 0);
                    list[n] = new ST_PAYMENT_APPLICATION_INFO { name = name, u16BKMId = apps[n].BkmId, u16AppId = apps[n].AppId, Priority = (byte)(n + 1), Status = 1 };
                }
                return 0;
            });
            total = all;
            received = n;
            return code;
        }

        public static uint FP3_FunctionCustomerInquiry(uint hInt, string taxNo, ref ST_E_BELGE_CUSTOMER_INQUIRY inquiry, int timeout)
        {
            var q = inquiry ?? new ST_E_BELGE_CUSTOMER_INQUIRY();
            inquiry = q;
            return Do(hInt, s =>
            {
                var aliases = s.Taxpayers.TryGetValue((taxNo ?? "").Trim(), out var a) ? a : new List<string>();
                q.documentType = aliases.Count > 0 ? 1 : 0;
                q.aliasCount = (byte)Math.Min(aliases.Count, q.aliasInfos.Length);
                for (int i = 0; i < q.aliasCount; i++) q.aliasInfos[i] = new ST_E_BELGE_ALIAS_INFO { szAlias = aliases[i] };
                return 0;
            });
        }

        public static uint FP3_SetEInvoice(uint hInt, ulong handle, ref ST_E_INVOICE_REQUEST request, ref ST_TICKET ticket, int timeout)
        {
            var r = request;
            return Tk(hInt, handle, false, ref ticket, (s, t) =>
            {
                if ((t.Flags & HEADER) != 0) return 2090;
                var c = r.CustomerInfo ?? new ST_E_BELGE_CUSTOMER_INFO();
                t.Flags |= INVOICE;
                t.Customer = string.Join(" ", new[] { c.szName, c.szSurname, "VKN/TCKN", c.szVKNTCKN }.Where(x => !string.IsNullOrWhiteSpace(x)));
                return 0;
            });
        }

        public static uint FP3_ItemSale(uint hInt, ulong handle, ref ST_ITEM item, ref ST_TICKET ticket, int timeout)
        {
            var it = item;
            return Tk(hInt, handle, true, ref ticket, (s, t) =>
            {
                if ((t.Flags & HEADER) == 0 || (t.Flags & (TOTALS | CANCEL)) != 0 || t.Payments.Count > 0) return 2090;
                if (it.deptIndex >= s.Departments.Count || it.count == 0 || it.countPrecition > 6) return 2091;
                var d = s.Departments[it.deptIndex];
                if (d.TaxIndex >= s.TaxRates.Count) return 2091;
                var scale = (decimal)Math.Pow(10, it.countPrecition);
                var amount = (uint)Math.Round(it.amount * (decimal)it.count / scale, MidpointRounding.AwayFromZero);
                if ((t.Flags & INVOICE) == 0 && s.ReceiptLimit > 0 && Total(t) + amount > s.ReceiptLimit) return 2067;
                var line = new OkcLine { Name = string.IsNullOrWhiteSpace(it.name) ? d.Name : it.name.Trim(), Rate = s.TaxRates[d.TaxIndex], Meal = d.MealVoucher, Amount = amount };
                t.Items.Add(line);
                if (it.count != scale) Print((it.count / scale).ToString("0.###", Tr) + " X " + Money(it.amount));
                Print(Line(line.Name + " %" + (line.Rate / 100m).ToString("0.##"), amount));
                return 0;
            });
        }

        public static uint FP3_Minus(uint hInt, ulong handle, uint amount, string text, ref ST_TICKET ticket, ushort index, int timeout)
        {
            return Tk(hInt, handle, true, ref ticket, (s, t) =>
            {
                if ((t.Flags & (TOTALS | CANCEL)) != 0 || t.Payments.Count > 0 || !Live(t).Any()) return 2090;
                if (index == 65535)
                {
                    if (amount == 0 || amount >= Total(t)) return 2091;
                    t.Discount += amount;
                }
                else
                {
                    if (index >= t.Items.Count || t.Items[index].Voided) return 2091;
                    var i = t.Items[index];
                    if (amount == 0 || amount > i.Amount - i.Discount) return 2091;
                    i.Discount += amount;
                }
                Print(Line(string.IsNullOrWhiteSpace(text) ? "İNDİRİM" : text, amount, "-"));
                return 0;
            });
        }

        public static uint FP3_Payment(uint hInt, ulong handle, ref ST_PAYMENT_REQUEST request, ref ST_TICKET ticket, int timeout)
        {
            var r = request;
            return Tk(hInt, handle, false, ref ticket, (s, t) =>
            {
                if ((t.Flags & HEADER) == 0 || (t.Flags & (TOTALS | CANCEL)) != 0) return 2090;
                uint total = Total(t), paid = Paid(t), remaining = paid >= total ? 0 : total - paid;
                if (r.payAmount == 0) return 2091;
                if (remaining == 0 || (r.typeOfPayment != 1 && r.payAmount > remaining)) return 2089;
                var p = new OkcPayment { Type = r.typeOfPayment, Amount = r.payAmount, Name = "NAKİT", Info = "" };
                if (r.typeOfPayment == 4 || r.typeOfPayment == 8)
                {
                    var meal = r.typeOfPayment == 8;
                    var app = meal ? s.MealApps.FirstOrDefault(a => a.AppId == r.bankBkmId || a.BkmId == r.bankBkmId)
                                   : s.BankApps.FirstOrDefault(a => r.bankBkmId == 0 || a.BkmId == r.bankBkmId);
                    if (app == null) return 2091;
                    if (meal)
                    {
                        var mealPaid = t.Payments.Where(x => x.Type == 8).Sum(x => (long)x.Amount);
                        if (r.payAmount + mealPaid > MealTotal(t)) return 2119;
                    }
                    if (s.CardDeclined)
                    {
                        t.ErrorMsg = s.CardDeclineText;
                        t.ErrorCode = s.CardDeclineCode;
                        return 2085;
                    }
                    p.Name = (meal ? "YEMEK KARTI " : "KART ") + app.Name;
                    p.Info = "ONAY " + new Random().Next(100000, 999999);
                }
                else if (r.typeOfPayment != 1)
                    p.Name = string.IsNullOrWhiteSpace(r.paymentName) ? "DİĞER" : r.paymentName.Trim();
                t.ErrorMsg = t.ErrorCode = "";
                t.Payments.Add(p);
                return 0;
            });
        }

        public static uint FP3_VoidPayment(uint hInt, ulong handle, ushort index, ref ST_TICKET ticket, int timeout)
        {
            return Tk(hInt, handle, false, ref ticket, (s, t) =>
            {
                if ((t.Flags & BEFOREMF) != 0) return 2357;
                if (index >= t.Payments.Count) return 2091;
                var p = t.Payments[index];
                t.Payments.RemoveAt(index);
                Print(Line("İPTAL " + p.Name, p.Amount, "-"));
                return 0;
            });
        }

        public static uint FP3_VoidAll(uint hInt, ulong handle, ref ST_TICKET ticket, int timeout)
        {
            return Tk(hInt, handle, false, ref ticket, (s, t) =>
            {
                if ((t.Flags & BEFOREMF) != 0) return 2357;
                if ((t.Flags & CANCEL) != 0 || !Live(t).Any()) return 2358;
                if (t.Payments.Count > 0) return 2090;
                foreach (var i in Live(t).ToList())
                {
                    i.Voided = true;
                    Print(Line("İPTAL " + i.Name, i.Amount - i.Discount, "-"));
                }
                t.Discount = 0;
                t.Flags |= CANCEL;
                return 0;
            });
        }

        public static uint FP3_PrintUserMessage(uint hInt, ulong handle, ref ST_USER_MESSAGE[] messages, ushort count, ref ST_TICKET ticket, int timeout)
        {
            var list = messages ?? new ST_USER_MESSAGE[0];
            return Tk(hInt, handle, true, ref ticket, (s, t) =>
            {
                if ((t.Flags & HEADER) == 0 || (t.Flags & MF) != 0) return 2090;
                foreach (var m in list.Take(count).Where(m => m != null))
                    Print((m.message ?? "").Substring(0, Math.Min(m.len, (m.message ?? "").Length)));
                return 0;
            });
        }

        public static uint FP3_Close(uint hInt, ulong handle, ref ST_CLOSE close, int timeout)
        {
            var c = close ?? new ST_CLOSE();
            close = c;
            return Tk(hInt, handle, false, (s, t) =>
            {
                bool empty = !Live(t).Any() && t.Payments.Count == 0;
                if ((t.Flags & MF) == 0 && (t.Flags & CANCEL) == 0 && !empty) return 2341;
                if ((t.Flags & MF) == 0 && (t.Flags & HEADER) != 0)
                {
                    Number(s, t);
                    Print(Center("*** FİŞ İPTAL EDİLDİ ***"), $"Z NO:{t.ZNo}  FİŞ NO:{t.FNo}  EKÜ NO:{t.EJNo}", t.Date + " " + t.Time);
                }
                c.ZNo = t.ZNo;
                c.FisNo = t.FNo;
                c.EkuNo = t.EJNo;
                s.Ticket = null;
                return 0;
            });
        }

        public static uint FP3_GetTicket(uint hInt, ulong handle, ref ST_TICKET ticket, int timeout)
            => Tk(hInt, handle, false, ref ticket, (s, t) => 0);
    }

    public static class GMP_Tools
    {
        public static string GetStringFromBytes(byte[] bytes)
        {
            if (bytes == null) return "";
            int end = Array.IndexOf(bytes, (byte)0);
            return Encoding.UTF8.GetString(bytes, 0, end < 0 ? bytes.Length : end);
        }

        public static string GetHexStringFromBytes(byte[] bytes, int len, bool spaced)
        {
            var hex = (bytes ?? new byte[0]).Take(len).Select(b => b.ToString("X2"));
            return string.Join(spaced ? " " : "", hex);
        }
    }
}
