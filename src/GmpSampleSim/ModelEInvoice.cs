/*
 * Groups the request bodies for the electronic documents, invoice, irsaliye, SMM, gider pusulasi
 * and adisyon, plus an SMM summary record. Every request except ST_E_ADISYON_REQUEST creates its
 * own ST_E_BELGE_CUSTOMER_INFO in its constructor, so callers can fill customer fields at once
 * without a null check. String fields of the requests start empty rather than null, while type
 * codes, scenario codes and rates start at zero.
 */
namespace GmpSampleSim
{
    /// <summary>
    /// Unlike the request classes it has no constructor, so its strings start null and its rates
    /// zero.
    /// </summary>
    public class ST_SMM_BILGI_FISI_DATA
    {
        public string AdiSoyadi;
        public string Adres;
        public string VknTckn;
        public string ETTN;
        /// <summary>
        /// Held as int here but as ushort in ST_E_SMM_REQUEST, so copying a rate from this record
        /// into that request needs an explicit cast.
        /// </summary>
        public int StopajOrani;
        public int TevkifatOrani;
    }

    public class ST_E_INVOICE_REQUEST
	{
		public byte FaturaTipi;
		public byte ScenarioCode;
		public byte IsIrsaliye;
		public string szIrsaliyeNo;
		public string szIrsaliyeTarihi;
		public ST_E_BELGE_CUSTOMER_INFO CustomerInfo;
        public ST_E_INVOICE_REQUEST()
        {
            szIrsaliyeNo = "";
            szIrsaliyeTarihi = "";
            CustomerInfo = new ST_E_BELGE_CUSTOMER_INFO();
        }
    }//! ST_E_INVOICE_REQUEST
	
	public class ST_E_IRSALIYE_REQUEST
    {
        public byte ScenarioCode;
        public byte IrsaliyeTipi;
        public string szSevkTarihi;
        public string szSevkAdresi;
        public string szSurucuAdi;
        public string szSurucuTcknVkn;
        public string szPlakaNo;
        public ST_E_BELGE_CUSTOMER_INFO CustomerInfo;

        public ST_E_IRSALIYE_REQUEST()
        {
            szSevkTarihi = "";
            szSevkAdresi = "";
            szSurucuAdi = "";
            szSurucuTcknVkn = "";
            szPlakaNo = "";
            CustomerInfo = new ST_E_BELGE_CUSTOMER_INFO();
        }
    }//ST_E_IRSALIYE_REQUEST
	
	public class ST_E_SMM_REQUEST
	{
		public ushort StopajOrani;
		public ushort TevkifatOrani;
		public ST_E_BELGE_CUSTOMER_INFO CustomerInfo;

        public ST_E_SMM_REQUEST()
        {
            CustomerInfo = new ST_E_BELGE_CUSTOMER_INFO();
        }
	};
	
	public class ST_E_GIDER_PUSULASI_REQUEST
	{
		public byte ScenarioCode;
		public byte GiderPusulasiTipi;
		public ushort StopajOrani;
		public string szIliskiliBelgeEttn;
		public string szIliskiliBelgeBelgeNo;
		public string szIliskiliBelgeTarihi;
		public ST_E_BELGE_CUSTOMER_INFO CustomerInfo;

        public ST_E_GIDER_PUSULASI_REQUEST()
        {
            szIliskiliBelgeEttn = "";
            szIliskiliBelgeBelgeNo = "";
            szIliskiliBelgeTarihi = "";
            CustomerInfo = new ST_E_BELGE_CUSTOMER_INFO();
        }
	};
	
	public class ST_E_ADISYON_REQUEST
	{
		public ST_E_ADISYON_REQUEST()
		{
		}
	}//! ST_E_ADISYON_REQUEST
}
