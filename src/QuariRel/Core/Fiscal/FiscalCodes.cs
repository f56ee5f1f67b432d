/*
 * Sorts the driver's link codes: a time-out leaves the command's fate unknown, while a link that
 * is down was never reached.
 */
namespace QuariRel.Core.Fiscal
{
    public static class FiscalCodes
    {
        /// <summary>Onay / yanıt zaman aşımı ya da yarım kalan yanıt: komut cihazda işlenmiş de olabilir, işlenmemiş de.</summary>
        public static bool IsUncertain(uint code)
        {
            return code == 61443u || code == 61447u || code == 61467u;
        }

        /// <summary>Bağlantı kurulamadı: komut cihaza hiç ulaşmadı, bağlantı yeniden açılmalı.</summary>
        public static bool NeedsReconnect(uint code)
        {
            return code == 61440u;
        }
    }
}
