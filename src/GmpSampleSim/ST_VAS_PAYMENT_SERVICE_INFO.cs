/*
 * Lists up to four value-added payment services, each a name and a numeric type. The constructor
 * fills every slot of List with an empty Payment, so all four entries can be read or assigned
 * before any data arrives, while nbPaymentCount starts at zero.
 */
namespace GmpSampleSim
{
    internal class ST_VAS_PAYMENT_SERVICE_INFO
    {
        public class Payment
        {
            public string paymentName;
            public ulong PaymentType;

            public Payment()
            {
                paymentName = "";
                PaymentType = 0;
            }

            /// <summary>
            /// Wraps the public paymentName field, so reading or writing either one sees the same
            /// value.
            /// </summary>
            public string PaymentName
            {
                get
                {
                    return paymentName;
                }

                set
                {
                    paymentName = value;
                }
            }
        }

        public const int MAX_VAS_PAYMENT_NAME = 16;
        public const int MAX_VAS_PAYMENT_COUNT = 4;
        public byte nbPaymentCount;

        public Payment[] List;

        public ST_VAS_PAYMENT_SERVICE_INFO()
        {
            nbPaymentCount = 0;
            List = new Payment[MAX_VAS_PAYMENT_COUNT];
            for (int i = 0; i < MAX_VAS_PAYMENT_COUNT; i++)
            {
                List[i] = new Payment();
            }
        }
    };
}
