/*
 * Implements IFiscalDevice on top of the GMP smart DLL wrappers, passing the Interface value to
 * every call. Each method builds the DLL's request structure, calls the DLL with a timeout, and
 * returns the raw uint result code unchanged, where 0 means success. Output models such as
 * DeviceTicket are filled from the response structures only when the code is 0. On failure they
 * stay empty or null. Receipt-level methods take the ulong handle produced by Start or
 * GetCurrentHandle. Describe turns any returned code into display text, and the private helpers at
 * the end convert the DLL structures into the program's own types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuariRel.Core.Fiscal;
using GmpSampleSim;

namespace QuariRel.Windows
{
    /// <summary>
    /// GMP_SmartDLL komutlarının ince bir managed sarmalayıcısı; çağrıları tip güvenli .NET
    /// yardımcılarıyla (ST_ITEM, ST_PAYMENT_REQUEST, ST_TICKET, ST_CLOSE, ST_USER_MESSAGE yapılarıyla) verir.
    /// </summary>
    public sealed class GmpDevice : IFiscalDevice
    {
        /// <summary>
        /// Timeouts are stored as delegates and read again on every call, so a changed setting
        /// applies to the next command without rebuilding the device object.
        /// </summary>
        private readonly Func<int> _commandTimeout;
        private readonly Func<int> _printMfTimeout;
        private readonly Func<int> _cardTimeout;

        public GmpDevice(Func<int> commandTimeout, Func<int> printMfTimeout, Func<int> cardTimeout)
        {
            _commandTimeout = commandTimeout;
            _printMfTimeout = printMfTimeout;
            _cardTimeout = cardTimeout;
        }

        /// <summary>
        /// Passed as the first argument to every DLL call in this class, so it must be set before
        /// any command is sent.
        /// </summary>
        public uint Interface { get; set; }

        public uint Echo(out EchoInfo echo)
        {
            // echo is assigned before the call so that it is never null, even when the command
            // fails and its fields keep their default values.
            echo = new EchoInfo();
            var st = new ST_ECHO();
            // Uses a fixed 10 second timeout instead of the configurable command timeout.
            var code = Json_GMPSmartDLL.FP3_Echo(Interface, ref st, 10000);
            if (code == 0)
            {
                echo.ZNo = st.ZNo;
                echo.FNo = st.FisNo;
                echo.OpenHandle = st.Handle;
                echo.ActiveCashier = st.activeCashier?.name ?? string.Empty;
            }
            return code;
        }

        public uint Pair(out DeviceIdentity identity)
        {
            identity = new DeviceIdentity();
            // The date and time sent for the pairing request come from one DateTime.Now read, so
            // they cannot fall on different seconds.
            var now = DateTime.Now;
            // The machine name is cut to 20 characters. For example, a 25-character name keeps
            // only its first 20 characters.
            var start = new ST_GMP_PAIR
            {
                szExternalDeviceBrand = "SELNENO",
                szExternalDeviceModel = "QuariRel",
                szExternalDeviceSerialNumber = Environment.MachineName.Length > 20 ? Environment.MachineName.Substring(0, 20) : Environment.MachineName,
                szEcrSerialNumber = string.Empty,
                szProcOrderNumber = "000001",
                szProcDate = now.ToString("ddMMyy"),
                szProcTime = now.ToString("HHmmss"),
            };
            var resp = new ST_GMP_PAIR_RESP();
            // Pairing has its own fixed 90 second timeout.
            var code = Json_GMPSmartDLL.FP3_StartPairingInit(Interface, ref start, ref resp, 90000);
            if (code == 0)
            {
                // Each returned text field is treated as empty when null and trimmed, so callers
                // always receive non-null strings.
                identity.Serial = (resp.szEcrSerialNumber ?? string.Empty).Trim();
                identity.Brand = (resp.szEcrBrand ?? string.Empty).Trim();
                identity.Model = (resp.szEcrModel ?? string.Empty).Trim();
                identity.Version = (resp.szVersionNumber ?? string.Empty).Trim();
                identity.HashExpireDate = (resp.szHashExpireDate ?? string.Empty).Trim();
            }
            return code;
        }

        public uint ReadTaxRates(out List<int> taxRatesX100)
        {
            taxRatesX100 = new List<int>();
            // Tax rates are read in pages into one array of 8 slots. offset counts how many slots
            // have been filled so far and is sent with each request so that the device continues
            // from that point.
            var rates = new ST_TAX_RATE[8];
            byte offset = 0;
            int tag = 0;
            while (offset < 8)
            {
                int received = 0;
                var code = Json_GMPSmartDLL.FP3_GetTaxRates_Ex(Interface, offset, ref tag, ref received, ref rates, 8 - offset);
                // A failing page returns at once, and taxRatesX100 stays empty even if earlier
                // pages succeeded.
                if (code != 0) return code;
                // If the device reports zero entries, the loop stops early. For example, pages of
                // 3 and then 0 entries leave offset at 3, so 3 rates are returned.
                if (received <= 0) break;
                offset = (byte)(offset + received);
            }
            // Only the filled slots are kept, and Take also limits the result to the 8 slots in
            // the array. The value is cast to int with no scaling.
            taxRatesX100.AddRange(rates.Take(offset).Select(r => (int)r.taxRate));
            return 0;
        }

        public uint ReadDepartments(out List<DeviceDepartment> departments)
        {
            departments = new List<DeviceDepartment>();
            // All 12 slots are created before the call, so the DLL receives objects rather than
            // nulls.
            var deps = new ST_DEPARTMENT[12];
            for (int i = 0; i < deps.Length; i++) deps[i] = new ST_DEPARTMENT();
            byte offset = 0;
            int tag = 0;
            while (offset < 12)
            {
                int received = 0;
                var code = Json_GMPSmartDLL.FP3_GetDepartments_Ex(Interface, offset, ref tag, ref received, ref deps, 12 - offset);
                if (code != 0) return code;
                if (received <= 0) break;
                offset = (byte)(offset + received);
            }
            // Math.Min stops the loop at the array length even if the received counts add up to
            // more than 12.
            for (int i = 0; i < Math.Min(offset, deps.Length); i++)
            {
                var d = deps[i];
                // Unnamed slots are skipped, but Index stays the slot position. Department indexes
                // can therefore have gaps, for example 0, 1 and 4.
                if (d != null && !string.IsNullOrWhiteSpace(d.szDeptName))
                    departments.Add(new DeviceDepartment { Index = i, Name = d.szDeptName.Trim(), TaxIndex = d.u8TaxIndex, MealVoucher = d.bLuchVoucher != 0 });
            }
            return 0;
        }

        public uint ReadBankApps(out List<PaymentApp> apps)
        {
            apps = new List<PaymentApp>();
            // max and received are passed by reference. Only received is read afterwards, and it
            // limits how many entries ToApps converts.
            byte max = 24, received = 0;
            var list = NewApps();
            var code = Json_GMPSmartDLL.FP3_GetPaymentApplicationInfo(Interface, ref max, ref received, ref list, (byte)list.Length);
            // The list is filled only when the call succeeds. ToApps converts at most received
            // entries and never more than the 32 entries of the buffer.
            if (code == 0) apps.AddRange(ToApps(list, received));
            return code;
        }

        public uint ReadMealApps(out List<PaymentApp> apps)
        {
            apps = new List<PaymentApp>();
            byte max = 32, received = 0;
            var list = NewApps();
            // Uses the same 32-entry buffer from NewApps as the bank call, but passes 8 as the
            // last argument.
            var code = Json_GMPSmartDLL.FP3_GetVasApplicationInfo(Interface, ref max, ref received, ref list, 8);
            if (code == 0) apps.AddRange(ToApps(list, received));
            return code;
        }

        public uint CustomerAliases(string taxNo, out List<string> aliases)
        {
            aliases = new List<string>();
            var inquiry = new ST_E_BELGE_CUSTOMER_INQUIRY();
            // The customer lookup has its own fixed 60 second timeout.
            var code = Json_GMPSmartDLL.FP3_FunctionCustomerInquiry(Interface, taxNo, ref inquiry, 60000);
            if (code == 0 && inquiry?.aliasInfos != null)
                for (int i = 0; i < Math.Min(inquiry.aliasCount, inquiry.aliasInfos.Length); i++)
                {
                    var a = inquiry.aliasInfos[i]?.szAlias;
                    if (!string.IsNullOrWhiteSpace(a)) aliases.Add(a.Trim());
                }
            return code;
        }

        public uint GetCurrentHandle(out ulong handle)
        {
            handle = 0;
            // protId here, and protId and version in Start, are scratch buffers whose contents are
            // not read back in this class. Only handle is returned to the caller.
            var protId = new byte[24];
            return GMPSmartDLL.FP3_GetCurrentHandle(Interface, ref handle, protId, protId.Length, _commandTimeout());
        }

        public uint Start(out ulong handle)
        {
            handle = 0;
            var protId = new byte[24];
            var version = new byte[16];
            return GMPSmartDLL.FP3_StartEx(Interface, ref handle, 0, protId, protId.Length, null, 0, null, 0, version, _commandTimeout());
        }

        public uint SetOptions(ulong handle)
        {
            // prev receives the previous flags and is then discarded.
            ulong prev = 0;
            ulong mask = 7UL;
            return GMPSmartDLL.FP3_OptionFlags(Interface, handle, ref prev, mask, 0, _commandTimeout());
        }

        public uint SetEInvoice(ulong handle, TicketKind kind, EInvoiceCustomer customer, out DeviceTicket ticket)
        {
            var request = new ST_E_INVOICE_REQUEST
            {
                FaturaTipi = (byte)InvoiceType.Satis,
                ScenarioCode = (byte)(kind == TicketKind.EInvoice ? ScenarioCode.TemelFatura : ScenarioCode.EArsiv),
                IsIrsaliye = 0,
                szIrsaliyeNo = string.Empty,
                szIrsaliyeTarihi = string.Empty,
            };
            var c = request.CustomerInfo;
            c.szPKAlias = customer.Alias;
            c.szName = customer.Name;
            c.szSurname = customer.Surname;
            c.szVKNTCKN = customer.TaxNo;
            c.szTaxOfficeName = customer.TaxOffice;
            c.szPhoneNumber = customer.Phone;
            c.szMail = customer.Email;
            c.szCity = customer.City;
            c.szDistrict = customer.District;
            c.szStreetName = customer.Street;
            c.szBuildingNumber = customer.BuildingNumber;
            c.szRegion = customer.Country;

            var st = new ST_TICKET();
            var code = Json_GMPSmartDLL.FP3_SetEInvoice(Interface, handle, ref request, ref st, _commandTimeout());
            // ticket is null whenever the code is not 0.
            ticket = code == 0 ? ToTicket(st) : null;
            return code;
        }

        public uint TicketHeader(ulong handle, TicketKind kind)
        {
            // Any kind other than EInvoice or EArchive prints a normal ticket header.
            var type = kind == TicketKind.EInvoice ? TTicketType.ttEInvoice : kind == TicketKind.EArchive ? TTicketType.ttEArchive : TTicketType.ttNormal;
            return GMPSmartDLL.FP3_TicketHeader(Interface, handle, type, _commandTimeout());
        }

        public uint ItemSale(ulong handle, DeviceItem item, out DeviceTicket ticket)
        {
            var st = new ST_ITEM
            {
                type = 1,
                subType = 0,
                deptIndex = (byte)item.DepartmentIndex,
                amount = item.UnitAmount,
                currency = 949,
                count = item.Count,
                countPrecition = item.CountPrecision,
                unitType = 0,
                pluPriceIndex = 0,
                name = item.Name,
                barcode = string.Empty,
            };
            var ticketState = new ST_TICKET();
            var code = Json_GMPSmartDLL.FP3_ItemSale(Interface, handle, ref st, ref ticketState, _commandTimeout());
            ticket = code == 0 ? ToTicket(ticketState) : null;
            return code;
        }

        public uint ItemDiscount(ulong handle, int itemIndex, uint amount, string text, out DeviceTicket ticket)
        {
            var ticketState = new ST_TICKET();
            // The item index is narrowed to ushort before it is passed to the DLL.
            var code = Json_GMPSmartDLL.FP3_Minus(Interface, handle, amount, text, ref ticketState, (ushort)itemIndex, _commandTimeout());
            ticket = code == 0 ? ToTicket(ticketState) : null;
            return code;
        }

        public uint Payment(ulong handle, DevicePayment payment, out DeviceTicket ticket)
        {
            var st = new ST_PAYMENT_REQUEST
            {
                payAmount = payment.Amount,
                payAmountCurrencyCode = 949,
                numberOfinstallments = 0,
                paymentName = string.Empty,
                paymentInfo = string.Empty,
            };
            // Cash and the default branch use the command timeout. Bank card and meal voucher
            // payments switch to the longer card timeout because they wait on the payment
            // application.
            int timeout = _commandTimeout();
            switch (payment.Kind)
            {
                case DevicePaymentKind.Cash:
                    st.typeOfPayment = 1;
                    break;
                case DevicePaymentKind.BankCard:
                    st.typeOfPayment = 4;
                    st.subtypeOfPayment = payment.Subtype;
                    st.bankBkmId = (ushort)payment.AppId;
                    // A UniqueId supplied by the caller is reused. If it is empty, NewBankUniqueId
                    // generates a new identifier through the DLL.
                    st.BankPaymentUniqueId = payment.UniqueId.Length > 0 ? payment.UniqueId : NewBankUniqueId();
                    timeout = _cardTimeout();
                    break;
                case DevicePaymentKind.MealVoucher:
                    st.typeOfPayment = 8;
                    st.bankBkmId = (ushort)payment.AppId;
                    timeout = _cardTimeout();
                    break;
                default:
                    // DeviceType is used only if it is in OtherTypes, and any other value falls
                    // back to 16384. For example, 4096 is kept, while 3 becomes 16384. The label
                    // is cut to 20 characters.
                    st.typeOfPayment = OtherTypes.Contains(payment.DeviceType) ? payment.DeviceType : 16384;
                    st.paymentName = Cut(payment.Label, 20);
                    break;
            }
            var ticketState = new ST_TICKET();
            var code = Json_GMPSmartDLL.FP3_Payment(Interface, handle, ref st, ref ticketState, timeout);
            ticket = code == 0 ? ToTicket(ticketState) : null;
            return code;
        }

        public uint VoidPayment(ulong handle, int paymentIndex, out DeviceTicket ticket)
        {
            var ticketState = new ST_TICKET();
            // Voiding a payment uses the card timeout, not the command timeout.
            var code = Json_GMPSmartDLL.FP3_VoidPayment(Interface, handle, (ushort)paymentIndex, ref ticketState, _cardTimeout());
            ticket = code == 0 ? ToTicket(ticketState) : null;
            return code;
        }

        public uint VoidAll(ulong handle, out DeviceTicket ticket)
        {
            var ticketState = new ST_TICKET();
            var code = Json_GMPSmartDLL.FP3_VoidAll(Interface, handle, ref ticketState, _commandTimeout());
            ticket = code == 0 ? ToTicket(ticketState) : null;
            return code;
        }

        public uint PrintTotalsAndPayments(ulong handle)
        {
            return GMPSmartDLL.FP3_PrintTotalsAndPayments(Interface, handle, _commandTimeout());
        }

        public uint PrintBeforeMF(ulong handle)
        {
            return GMPSmartDLL.FP3_PrintBeforeMF(Interface, handle, _commandTimeout());
        }

        public uint PrintUserMessages(ulong handle, IList<string> lines, out DeviceTicket ticket)
        {
            // Each line becomes one message, cut to 38 characters, with len set to match. For
            // example, a 45-character line is sent as its first 38 characters with len 38, while a
            // 10-character line keeps len 10.
            var messages = lines.Select(l => new ST_USER_MESSAGE { flag = 0x2010, message = Cut(l, 38), len = (ushort)Math.Min(l.Length, 38) }).ToArray();
            var ticketState = new ST_TICKET();
            var code = Json_GMPSmartDLL.FP3_PrintUserMessage(Interface, handle, ref messages, (ushort)messages.Length, ref ticketState, _commandTimeout());
            ticket = code == 0 ? ToTicket(ticketState) : null;
            return code;
        }

        public uint PrintMF(ulong handle, int timeoutMs)
        {
            // A positive timeoutMs overrides the setting. A value of 0 or less falls back to the
            // configured print timeout.
            return GMPSmartDLL.FP3_PrintMF(Interface, handle, timeoutMs > 0 ? timeoutMs : _printMfTimeout());
        }

        public uint Close(ulong handle, out int zNo, out int fNo, out int ejNo)
        {
            // All three outputs are zeroed first and overwritten only when the close succeeds.
            zNo = fNo = ejNo = 0;
            var st = new ST_CLOSE();
            var code = Json_GMPSmartDLL.FP3_Close(Interface, handle, ref st, _commandTimeout());
            if (code == 0)
            {
                zNo = st.ZNo;
                fNo = st.FisNo;
                ejNo = st.EkuNo;
            }
            return code;
        }

        public uint GetTicket(ulong handle, out DeviceTicket ticket)
        {
            var st = new ST_TICKET();
            var code = Json_GMPSmartDLL.FP3_GetTicket(Interface, handle, ref st, _commandTimeout());
            ticket = code == 0 ? ToTicket(st) : null;
            return code;
        }

        public string Describe(uint code)
        {
            // Code 0 returns success text without calling the DLL.
            if (code == 0) return "Başarılı";
            try
            {
                var message = new byte[256];
                // The DLL writes its description into a 256-byte buffer, which is then converted
                // to a string and trimmed.
                GMPSmartDLL.GetErrorTurkishDescription(code, message);
                string text = GMP_Tools.GetStringFromBytes(message).Trim();
                // For example, code 5 with the text "X" returns "X (5)". An empty description, or
                // any exception from the DLL call, returns "Hata 5" instead.
                return text.Length > 0 ? $"{text} ({code})" : $"Hata {code}";
            }
            catch (Exception) { return $"Hata {code}"; }
        }

        // --- mapping helpers ---

        private static DeviceTicket ToTicket(ST_TICKET t)
        {
            // Null text fields become empty strings. uniqueId is turned into a hex string. The
            // payment error message and error code are joined with a space and trimmed, so when
            // both are empty the result is "".
            var ticket = new DeviceTicket
            {
                TransactionFlags = t.TransactionFlags,
                TicketType = t.ticketType,
                ZNo = t.ZNo,
                FNo = t.FNo,
                EJNo = t.EJNo,
                TotalAmount = t.TotalReceiptAmount,
                TotalTax = t.TotalReceiptTax,
                TotalPayment = t.TotalReceiptPayment,
                ItemCount = t.totalNumberOfItems,
                Date = t.szTicketDate ?? string.Empty,
                Time = t.szTicketTime ?? string.Empty,
                UniqueId = t.uniqueId == null ? string.Empty : GMP_Tools.GetHexStringFromBytes(t.uniqueId, t.uniqueId.Length, false),
                LastPaymentError = ((t.LastPaymentErrorMsg ?? string.Empty) + " " + (t.LastPaymentErrorCode ?? string.Empty)).Trim(),
            };
            // At most numberOfPaymentsInThis entries are read, and never more than the array
            // holds. Null entries are skipped, and Index keeps each entry's array position.
            if (t.stPayment != null)
                for (int i = 0; i < Math.Min(t.numberOfPaymentsInThis, t.stPayment.Length); i++)
                {
                    var p = t.stPayment[i];
                    if (p != null)
                        ticket.Payments.Add(new DeviceTicketPayment { Index = i, Type = p.typeOfPayment, Amount = p.payAmount, Name = (p.paymentName ?? string.Empty).Trim(), Info = (p.paymentInfo ?? string.Empty).Trim() });
                }
            return ticket;
        }

        private static ST_PAYMENT_APPLICATION_INFO[] NewApps()
        {
            // Every one of the 32 entries is created before any DLL call, so the DLL always
            // receives objects.
            var list = new ST_PAYMENT_APPLICATION_INFO[32];
            for (int i = 0; i < list.Length; i++) list[i] = new ST_PAYMENT_APPLICATION_INFO();
            return list;
        }

        /// <summary>
        /// An iterator, so the conversion runs only when the result is enumerated, for example by
        /// AddRange. A null list yields nothing.
        /// </summary>
        private static IEnumerable<PaymentApp> ToApps(ST_PAYMENT_APPLICATION_INFO[] list, byte received)
        {
            if (list == null) yield break;
            for (int i = 0; i < Math.Min(received, list.Length); i++)
            {
                var a = list[i];
                if (a == null) continue;
                yield return new PaymentApp
                {
                    Name = a.name == null ? string.Empty : GMP_Tools.GetStringFromBytes(a.name).Trim(),
                    BkmId = a.u16BKMId,
                    AppId = a.u16AppId,
                    Priority = a.Priority,
                    Status = a.Status,
                };
            }
        }

        private static string NewBankUniqueId()
        {
            // The DLL fills a 17-byte buffer, which is converted to a string and trimmed.
            var id = new byte[17];
            GMPSmartDLL.GenerateUniqueID(id);
            return GMP_Tools.GetStringFromBytes(id).Trim();
        }

        private static string Cut(string s, int max)
        {
            // Null is treated as empty, so Cut never returns null.
            s = s ?? string.Empty;
            return s.Length > max ? s.Substring(0, max) : s;
        }

        /// <summary>
        /// The payment type values accepted as they are in the default branch of Payment. Any other
        /// value falls back to 16384.
        /// </summary>
        private static readonly HashSet<ulong> OtherTypes = new HashSet<ulong> { 2048, 4096, 8192, 16384, 32768, 65536, 131072, 262144 };
    }
}
