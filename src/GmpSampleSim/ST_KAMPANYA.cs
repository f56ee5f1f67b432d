/*
 * Collects offer records in a public list in insertion order; either addTeklif overload appends
 * one entry, built from separate values or passed in ready-made.
 */
using System;
using System.Collections.Generic;

namespace GmpSampleSim
{
    public class ST_KAMPANYA
    {
        public class ST_TEKLIF
        {
            public byte OfferType;
            public string TransId;
            public UInt32 DiscountAmount;
            public byte DiscountType;
            public byte DiscountID;
            public UInt32 ObjectNumber;
            public string Text;
        }

        /// <summary>
        /// Copies each argument into a new ST_TEKLIF and appends it; nothing is checked, so null
        /// text or a zero amount is stored as given.
        /// </summary>
        public void addTeklif(byte OfferType, string TransId, UInt32 DiscountAmount, byte DiscountType, byte DiscountID, UInt32 ObjectNumber, String Text)
        {
            ST_TEKLIF addTeklif = new ST_TEKLIF();
            addTeklif.OfferType = OfferType;
            addTeklif.TransId = TransId;
            addTeklif.DiscountAmount = DiscountAmount;
            addTeklif.DiscountType = DiscountType;
            addTeklif.DiscountID = DiscountID;
            addTeklif.ObjectNumber = ObjectNumber;
            addTeklif.Text = Text;
            stTeklifler.Add(addTeklif);
        }

        /// <summary>
        /// Appends the given object itself, so later changes to it show in the list; null is added
        /// as a null entry.
        /// </summary>
        public void addTeklif(ST_TEKLIF stTeklif)
        {
            stTeklifler.Add(stTeklif);
        }

        public List<ST_TEKLIF> stTeklifler = new List<ST_TEKLIF>();
    }
}
