/*
 * Holds the ten counts for one reporting period; AccountInformation fills one per child of the
 * reply's stats element, each parsed as an int.
 */
namespace EasyEmailForMandrill.MandrillAccount
{
    public class SendSummary
    {
        public int Sent { get; set; }

        public int HardBounces { get; set; }

        public int SoftBounces { get; set; }

        public int Rejects { get; set; }

        public int Complaints { get; set; }

        public int Unsubs { get; set; }

        public int Opens { get; set; }

        public int UniqueOpens { get; set; }

        public int Clicks { get; set; }

        public int UniqueClicks { get; set; }
    }
}
