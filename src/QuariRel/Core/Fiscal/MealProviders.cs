/*
 * Finds the device's meal-card application for a payment from the brand that SelneNo names.
 * A brand's BKM id stays 0 until it is known from the device's own app list; such a brand is
 * matched by name, under any of its trade names.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuariRel.Core.Fiscal
{
    public static class MealProviders
    {
        private sealed class Brand
        {
            public int BkmId;
            public string[] Names;
        }

        private static readonly Brand[] Brands =
        {
            new Brand { Names = new[] { "sodexo", "pluxee" } },
            new Brand { Names = new[] { "ticket", "edenred" } },
            new Brand { Names = new[] { "multinet" } },
            new Brand { Names = new[] { "setcard" } },
            new Brand { Names = new[] { "metropol" } },
            new Brand { Names = new[] { "paye" } },
        };

        /// <summary>Metnin belirttiği BKM numarası: rakamsa kendisi, bilinen markaysa onun numarası, yoksa 0.</summary>
        public static int BkmIdOf(string providerOrLabel)
        {
            var text = (providerOrLabel ?? string.Empty).Trim();
            if (text.Length > 0 && text.All(char.IsDigit))
                return int.TryParse(text, out var id) ? id : 0;
            return BrandOf(Fold(text))?.BkmId ?? 0;
        }

        /// <summary>Adı markayla (ya da markanın öteki adıyla) eşleşen uygulama; yoksa null.</summary>
        public static PaymentApp MatchByName(List<PaymentApp> apps, string providerOrLabel)
        {
            var text = Fold(providerOrLabel);
            if (text.Length == 0) return null;
            var names = BrandOf(text)?.Names ?? new[] { text };
            return apps.FirstOrDefault(a => names.Any(n => Fold(a.Name).Contains(n)));
        }

        private static Brand BrandOf(string folded)
        {
            return folded.Length == 0 ? null : Brands.FirstOrDefault(b => b.Names.Any(folded.Contains));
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
