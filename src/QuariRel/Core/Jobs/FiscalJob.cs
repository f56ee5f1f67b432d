/*
 * Builds a fiscal job from its JSON: sale lines, payments, an optional invoice customer, a receipt
 * discount, an optional expected total and footer notes. Parse reads fields through two lenient
 * helpers. Str takes the first present alias. Dec falls back on missing or unparseable numbers.
 * Totals come from the parsed lines, so Parse must read the items and the receipt discount before
 * it builds the single fallback payment that uses them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace QuariRel.Core.Jobs
{
    /// <summary>İş satırı.</summary>
    public sealed class JobLine
    {
        public string Name { get; set; } = string.Empty;
        public decimal Quantity { get; set; } = 1m;
        public long UnitAmount { get; set; }
        public int TaxRate { get; set; }
        public long Discount { get; set; }

        /// <summary>
        /// The product is rounded away from zero before the cast. For example, 1999 × 1.5 = 2998.5
        /// becomes 2999. Net then subtracts the line discount.
        /// </summary>
        public long Gross => (long)Math.Round(UnitAmount * Quantity, MidpointRounding.AwayFromZero);
        public long Net => Gross - Discount;
    }

    public sealed class JobPayment
    {
        public PaymentKind Kind { get; set; }
        public long Amount { get; set; }
        public string Provider { get; set; } = string.Empty;
        public int BkmId { get; set; }
        public ulong DeviceType { get; set; }
        public string Label { get; set; } = string.Empty;
    }

    /// <summary>Fatura müşterisi.</summary>
    public sealed class JobCustomer
    {
        public string Name { get; set; } = string.Empty;
        public string Surname { get; set; } = string.Empty;
        public string TaxNo { get; set; } = string.Empty;
        public string TaxOffice { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;
        public string District { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string Country { get; set; } = string.Empty;
    }

    public sealed class FiscalJob
    {
        public string JobId { get; set; } = string.Empty;
        public string Reference { get; set; } = string.Empty;
        public string Serial { get; set; } = string.Empty;
        public string Kind { get; set; } = "sale"; // sale | stock-report
        public List<JobLine> Lines { get; } = new List<JobLine>();
        public List<JobPayment> Payments { get; } = new List<JobPayment>();
        public List<string> Footer { get; } = new List<string>();
        public string RawJson { get; set; } = string.Empty;
        public bool Invoice { get; set; }
        public JobCustomer Customer { get; set; }
        public long? ExpectedTotal { get; set; } // SelneNo charge belirttiyse doğrulama + toplam ödeme
        public long ReceiptDiscount { get; set; } // belge indirimi
        /// <summary>
        /// Total is the sum of the lines' Net values minus the receipt-level discount. Neither
        /// total is clamped, so large discounts can make it negative.
        /// </summary>
        public long LinesTotal => Lines.Sum(l => l.Net);
        public long Total => LinesTotal - ReceiptDiscount;

        /// <summary>İş JSON'unu satır, ödeme, indirim, müşteri ve alt bilgi alanlarıyla okur.</summary>
        public static FiscalJob Parse(string json)
        {
            var root = JObject.Parse(json);
            var job = new FiscalJob { RawJson = json };
            // "jobId" wins over "id". If both are absent or blank, the reference becomes the
            // identifier.
            job.JobId = Str(root, "jobId", "id");
            job.Reference = Str(root, "reference");
            if (job.JobId.Length == 0) job.JobId = job.Reference;
            job.Serial = Str(root, "serial");
            var kind = Str(root, "kind").ToLowerInvariant();
            // Kind is lower-cased, and a missing or blank kind means a sale.
            job.Kind = kind.Length == 0 ? "sale" : kind;
            // Hem İngilizce ("invoice") hem Türkçe ("fatura"/"e-arsiv"/"e-fatura") kod.
            var type = Str(root, "documentType").ToLowerInvariant();
            job.Invoice = type == "invoice" || type == "fatura" || type == "e-arsiv" || type == "e-fatura";
            // Non-object entries in items are skipped. A missing taxRate becomes -1. The casts
            // truncate fractions (12.7 becomes 12), and a value too large for long or int throws
            // OverflowException.
            if (root["items"] is JArray lines)
            {
                foreach (var line in lines.OfType<JObject>())
                {
                    job.Lines.Add(new JobLine
                    {
                        Name = Str(line, "title", "name"),
                        Quantity = Dec(line, "quantity", 1m),
                        UnitAmount = (long)Dec(line, "unitAmount", 0m),
                        TaxRate = (int)Dec(line, "taxRate", -1m),
                        Discount = (long)Dec(line, "discount", 0m)
                    });
                }
            }
            // DeviceType clamps negative gmpType values to 0 first, because casting a negative
            // decimal to ulong would throw.
            if (root["payments"] is JArray payments && payments.Count > 0)
            {
                foreach (var payment in payments.OfType<JObject>())
                {
                    job.Payments.Add(new JobPayment
                    {
                        Kind = ParseKind(Str(payment, "type", "kind"), Str(payment, "group")),
                        Amount = (long)Dec(payment, "amount", 0m),
                        Provider = Str(payment, "provider").ToLowerInvariant(),
                        BkmId = (int)Dec(payment, "bkmId", 0m),
                        Label = Str(payment, "label", "name"),
                        DeviceType = (ulong)Math.Max(0m, Dec(payment, "gmpType", 0m))
                    });
                }
            }
            // "charge" doğrulama alanı — 0 geçerli bir değer, null/boş sadece "belirtilmedi" demektir.
            job.ReceiptDiscount = (long)Dec(root, "discount", 0m);
            // The charge is read after the discount and before the fallback payment, because that
            // payment's amount uses ExpectedTotal.
            var chargeValue = root["charge"];
            if (chargeValue != null && chargeValue.Type != JTokenType.Null && chargeValue.ToString().Trim().Length > 0)
            {
                // The charge arrives in whole units and is scaled to hundredths, rounded away from
                // zero: 12.345 gives 1234.5, which becomes 1235. A non-blank charge that fails to
                // parse becomes 0.
                job.ExpectedTotal = (long)Math.Round(Dec(root, "charge", 0m) * 100m, MidpointRounding.AwayFromZero);
            }
            // payments[] gelmediyse tek ödeme tipi (paymentType) toplam tutarla eklenir.
            if (job.Payments.Count == 0)
            {
                var methodName = Str(root, "paymentType");
                if (methodName.Length > 0)
                {
                    // With no charge, the payment takes Total, which already includes the receipt
                    // discount read above.
                    job.Payments.Add(new JobPayment
                    {
                        Kind = ParseKind(methodName, string.Empty),
                        Amount = job.ExpectedTotal ?? job.Total,
                        Label = methodName
                    });
                }
            }
            if (root["customer"] is JObject customer)
            {
                job.Customer = new JobCustomer
                {
                    Name = Str(customer, "name", "title"),
                    Surname = Str(customer, "surname"),
                    TaxNo = Digits(Str(customer, "taxNo", "vkn", "tckn")),
                    TaxOffice = Str(customer, "taxOffice"),
                    Phone = Str(customer, "phone"),
                    Email = Str(customer, "email", "mail"),
                    City = Str(customer, "city"),
                    District = Str(customer, "district"),
                    Address = Str(customer, "address"),
                    Country = Str(customer, "country")
                };
            }
            if (root["footer"] is JArray footer)
            {
                foreach (var note in footer)
                {
                    // Each footer entry is converted to text and trimmed, and blank entries are
                    // dropped.
                    var text = (note?.ToString() ?? string.Empty).Trim();
                    if (text.Length > 0) job.Footer.Add(text);
                }
            }
            return job;
        }

        /// <summary>
        /// Each rule checks the code and the group together, and the rules are tried in order cash,
        /// card, meal. For example, code "KART" with group "cash" gives Cash, because the cash rule
        /// matches the group first. Anything unmatched is Other.
        /// </summary>
        public static PaymentKind ParseKind(string code, string group)
        {
            var c = (code ?? string.Empty).Trim().ToUpperInvariant();
            var g = (group ?? string.Empty).Trim().ToLowerInvariant();
            if (c == "CASH" || c == "NAKIT" || c == "SYS_NAKIT" || g == "cash") return PaymentKind.Cash;
            if (c == "CARD" || c == "KART" || c == "KREDI" || c == "SYS_KREDI_KARTI" || g == "card") return PaymentKind.Card;
            if (c == "MEAL" || c == "YEMEK" || c == "YEMEK_KARTI" || g == "meal" || g == "yemek") return PaymentKind.Meal;
            return PaymentKind.Other;
        }

        /// <summary>
        /// Returns the first alias whose token is present and not JSON null. A present empty string
        /// stops the search. For example, {"jobId":"","id":"7"} yields "" rather than "7".
        /// </summary>
        private static string Str(JObject o, params string[] names)
        {
            foreach (var name in names)
            {
                var value = o[name];
                if (value != null && value.Type != JTokenType.Null)
                {
                    return value.ToString().Trim();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Numeric tokens are converted directly. Strings have commas turned into dots and are
        /// parsed with the invariant culture, so "1,5" gives 1.5. "1.234,5" becomes "1.234.5",
        /// fails, and returns the fallback.
        /// </summary>
        private static decimal Dec(JObject o, string name, decimal fallback)
        {
            var value = o[name];
            if (value == null || value.Type == JTokenType.Null) return fallback;
            if (value.Type == JTokenType.Integer || value.Type == JTokenType.Float)
            {
                return value.Value<decimal>();
            }
            decimal parsed;
            return decimal.TryParse(value.ToString().Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
        }

        private static string Digits(string s)
        {
            // Keeps only digit characters, so "123 456-78" becomes "12345678".
            return new string((s ?? string.Empty).Where(char.IsDigit).ToArray());
        }
    }
}
