/*
 * Holds the tax rates, departments and Z number read from a device, and maps a rate given in
 * hundredths to a department through each department's TaxIndex into TaxRates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuariRel.Core.Fiscal
{
    /// <summary>Cihazdan okunan KDV oranları, departmanlar ve Z numarası.</summary>
    public sealed class DeviceTables
    {
        public List<int> TaxRates { get; } = new List<int>();
        public List<DeviceDepartment> Departments { get; } = new List<DeviceDepartment>();
        public int ZNo { get; set; } = -1;
        public DateTime ReadAtUtc { get; set; }

        /// <summary>
        /// A table counts as empty if either list is empty, because a department cannot be resolved
        /// without rates and a rate is useless without departments.
        /// </summary>
        public bool IsEmpty => TaxRates.Count == 0 || Departments.Count == 0;

        public int RateOf(DeviceDepartment department)
        {
            // An out-of-range index gives -1. No stored rate can equal -1, so FindDepartment never
            // matches such a department and AvailableRates drops it.
            if (department.TaxIndex < 0 || department.TaxIndex >= TaxRates.Count)
            {
                return -1;
            }
            return TaxRates[department.TaxIndex];
        }

        /// <summary>Oran ile eşleşen ilk departman (yemek çeki öncelikli).</summary>
        public DeviceDepartment FindDepartment(int taxRateX100, bool preferMealVoucher)
        {
            var matching = Departments.Where(d => RateOf(d) == taxRateX100).ToList();
            if (matching.Count == 0) return null;
            if (preferMealVoucher)
            {
                var meal = matching.FirstOrDefault(d => d.MealVoucher);
                if (meal != null) return meal;
            }
            return matching[0];
        }

        public static string FormatRate(int taxRateX100)
        {
            // Whole rates drop the decimals: 1800 gives "%18". Other rates divide as decimal and
            // use the format string: 850 gives 8.5 and prints "%8.5".
            return taxRateX100 % 100 == 0 ? $"%{taxRateX100 / 100}" : $"%{taxRateX100 / 100m:0.##}";
        }

        public IEnumerable<int> AvailableRates()
        {
            return Departments.Select(RateOf).Where(r => r >= 0).Distinct().OrderBy(r => r);
        }
    }
}
