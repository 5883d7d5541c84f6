/*
 * Plain data that travels with the requests. GeneralInfo is parsed from the request XML as
 * attributes, while Agent, supplier mappings, markups and conversion rates are attached outside
 * serialization. Coordinator reads each mapping's supplier code, the first markup and the
 * conversion factors when it prices rooms.
 */
using System.Xml.Serialization;

namespace HotelBookingEngine
{
    public class GeneralInfo
    {
        [XmlAttribute] public string UserName { get; set; }
        [XmlAttribute] public string Password { get; set; }
        /// <summary>
        /// Currency of every price returned; it is upper-cased and compared with the supplier's
        /// currency to decide whether to convert.
        /// </summary>
        [XmlAttribute] public string RequestedCurrency { get; set; }
        [XmlAttribute] public string ClientCountry { get; set; }
    }

    public class Agent
    {
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string PasswordHash { get; set; }
        public long AgentId { get; set; }
        public int AgencyId { get; set; }
        public string AgencyName { get; set; }
        public string ViewPriceCurrency { get; set; }
        public int XMLProcessTime { get; set; }
        public int MarkupLevel { get; set; }
        public int PrePaymentDeadline { get; set; }
        public bool IsAllowBooking { get; set; }
        public bool IsAllowBookingUnderCancellation { get; set; }
        public bool IsAPIUser { get; set; }
        public int AccessCode { get; set; }
        public decimal CreditLimit { get; set; }
    }

    public class AgentSupplierMapping
    {
        public long AgentId { get; set; }
        public int SupplierId { get; set; }
        /// <summary>
        /// Parsed upper-cased as a HotelSource1 name or number; any other value makes the search
        /// throw.
        /// </summary>
        public string SupplierCode { get; set; }
        public decimal MarkupValue { get; set; }
        public decimal MarkupPercentage { get; set; }
        public string LiveUserName { get; set; }
        public string LivePassword { get; set; }
        public string LiveMiscellaneousField { get; set; }
    }

    public class Markup
    {
        /// <summary>
        /// Percent added after conversion: 10 turns 200 into 220. Coordinator uses only the first
        /// item of the list.
        /// </summary>
        public decimal MarkupPercentage { get; set; }
    }

    public class CurrencyConversion
    {
        public string FromCurrency { get; set; }
        public string ToCurrency { get; set; }
        /// <summary>
        /// Multiplies an amount in FromCurrency; Coordinator picks the factor by FromCurrency
        /// alone.
        /// </summary>
        public decimal CurrentConversionFactor { get; set; }
    }
}
