/*
 * Finds the device's meal-card application for a payment from the brand that SelneNo names: by a
 * BKM number given as digits, else by name, under any of the brand's trade names.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuariRel.Core.Fiscal
{
    public static class MealProviders
    {
        // Markanın ticari adları; hiçbirinin belgelenmiş BKM numarası yok, adıyla eşleşir.
        private static readonly string[][] Brands =
        {
            new[] { "sodexo", "pluxee" },
            new[] { "ticket", "edenred" },
            new[] { "multinet" },
            new[] { "setcard" },
            new[] { "metropol" },
            new[] { "paye" },
        };

        /// <summary>Metnin belirttiği BKM numarası: rakamsa kendisi; marka adı ya da başka metinse 0 (adıyla eşleşir).</summary>
        public static int BkmIdOf(string providerOrLabel)
        {
            var text = (providerOrLabel ?? string.Empty).Trim();
            return text.Length > 0 && text.All(char.IsDigit) && int.TryParse(text, out var id) ? id : 0;
        }

        /// <summary>Adı markayla (ya da markanın öteki adıyla) eşleşen uygulama; yoksa null.</summary>
        public static PaymentApp MatchByName(List<PaymentApp> apps, string providerOrLabel)
        {
            var text = Fold(providerOrLabel);
            if (text.Length == 0) return null;
            var names = Brands.FirstOrDefault(b => b.Any(text.Contains)) ?? new[] { text };
            return apps.FirstOrDefault(a => names.Any(n => Fold(a.Name).Contains(n)));
        }

        private static string Fold(string s)
        {
            var chars = (s ?? string.Empty).Replace('İ', 'i').Replace('I', 'i').ToLowerInvariant()
                .Select(c => c == 'ı' ? 'i' : c == 'ş' ? 's' : c == 'ğ' ? 'g' : c == 'ü' ? 'u' : c == 'ö' ? 'o' : c == 'ç' ? 'c' : c)
                .Where(char.IsLetterOrDigit);
            return new string(chars.ToArray());
        }
    }
}
