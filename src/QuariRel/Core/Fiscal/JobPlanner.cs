/*
 * Checks a SelneNo job before anything reaches the device, and turns its lines into device items
 * on the departments whose tax rate matches.
 */
using System;
using System.Globalization;
using System.Linq;
using QuariRel.Core.Jobs;

namespace QuariRel.Core.Fiscal
{
    public static class JobPlanner
    {
        private const int MaxCountPrecision = 3;

        private static readonly NumberFormatInfo TurkishMoney = new NumberFormatInfo
        {
            NumberDecimalSeparator = ",",
            NumberGroupSeparator = ".",
            NegativeSign = "-"
        };

        /// <summary>İş cihaza gönderilemezse nedeni; gönderilebilirse null.</summary>
        public static string Validate(FiscalJob job, string deviceSerial)
        {
            if (job.Serial.Length > 0 && !string.Equals(Norm(job.Serial), Norm(deviceSerial), StringComparison.OrdinalIgnoreCase))
                return $"İş başka bir cihaz için ({job.Serial}); bu bilgisayardaki cihaz {deviceSerial}.";
            if (job.Kind == "cancel")
                return null;
            if (job.Kind != "sale")
                return $"Bilinmeyen iş türü: {job.Kind}.";
            if (job.Lines.Count == 0)
                return "İşte satır yok.";
            var bad = job.Lines.FirstOrDefault(l => l.Quantity <= 0m);
            if (bad != null)
                return $"'{bad.Name}' satırının miktarı geçersiz ({bad.Quantity}).";
            if (job.ExpectedTotal.HasValue && job.ExpectedTotal.Value != job.Total)
                return $"Satırların toplamı ({Money(job.Total)}) SelneNo tutarından ({Money(job.ExpectedTotal.Value)}) farklı.";
            if (job.Invoice && (job.Customer == null || (job.Customer.TaxNo.Length != 10 && job.Customer.TaxNo.Length != 11)))
                return "Fatura için müşterinin 10 haneli vergi ya da 11 haneli TC kimlik numarası gerekli.";
            var paid = job.Payments.Sum(p => p.Amount);
            if (paid < job.Total)
                return $"Ödemeler ({Money(paid)}) toplamı ({Money(job.Total)}) karşılamıyor.";
            return null;
        }

        /// <summary>Her satırı KDV oranı tutan departmana koyar; oran cihazda yoksa null ve neden.</summary>
        public static JobPlan Plan(FiscalJob job, DeviceTables tables, out string error)
        {
            error = null;
            var meal = job.Payments.Any(p => p.Kind == PaymentKind.Meal);
            var plan = new JobPlan { Total = job.Total, ReceiptDiscount = job.ReceiptDiscount };
            foreach (var line in job.Lines)
            {
                var department = tables.FindDepartment(line.TaxRate, meal);
                if (department == null)
                {
                    error = $"'{line.Name}' satırının KDV oranı {DeviceTables.FormatRate(line.TaxRate)} için cihazda departman yok. "
                            + "Cihazdaki oranlar: " + string.Join(", ", tables.AvailableRates().Select(DeviceTables.FormatRate)) + ".";
                    return null;
                }
                plan.Items.Add(ToItem(line, department.Index));
                plan.Discounts.Add(line.Discount);
            }
            return plan;
        }

        /// <summary>123456 → "1.234,56 TL".</summary>
        public static string Money(long kurus)
        {
            return (kurus / 100m).ToString("#,0.00", TurkishMoney) + " TL";
        }

        // Ondalıklı miktar Count / 10^CountPrecision olarak gider; cihazın satır tutarı Gross'a eşit olmalı.
        private static DeviceItem ToItem(JobLine line, int departmentIndex)
        {
            var item = new DeviceItem { Name = line.Name, DepartmentIndex = departmentIndex, UnitAmount = (uint)line.UnitAmount };
            byte precision = 0;
            var count = line.Quantity;
            while (count != decimal.Truncate(count) && precision < MaxCountPrecision)
            {
                count *= 10m;
                precision++;
            }
            if (count == decimal.Truncate(count))
            {
                item.Count = (uint)count;
                item.CountPrecision = precision;
            }
            else
            {
                // Miktar üç haneden uzun: satır tutarı tek adet olarak gider.
                item.UnitAmount = (uint)line.Gross;
                item.Count = 1;
            }
            return item;
        }

        private static string Norm(string serial)
        {
            return new string((serial ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
        }
    }
}
