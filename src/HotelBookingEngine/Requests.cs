/*
 * XML request bodies, plus data that is attached to them after parsing. Members marked XmlIgnore
 * never come from the XML and must be set before Coordinator uses them. HotelSearchRQ drives both
 * the city search and the pricing of one hotel. HotelBookRQ and its subtype CheckRatesRQ carry a
 * chosen room back, and HotelCancelRQRS serves as both the cancel request and its answer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Xml.Serialization;

namespace HotelBookingEngine
{
    public class HotelSearchRQ
    {
        /// <summary>
        /// Copied into the answers and into the names of audit files.
        /// </summary>
        [XmlAttribute] public string TraceId { get; set; }
        /// <summary>
        /// Search, in any case, asks for the city's hotels; any other value prices the rooms of
        /// HotelRef.HotelId. A null token throws.
        /// </summary>
        [XmlAttribute] public string EchoToken { get; set; }
        public GeneralInfo GeneralInfo { get; set; }
        public Request Request { get; set; }
        [XmlIgnore] public Agent Agent { get; set; }
        [XmlIgnore] public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        [XmlIgnore] public List<Markup> Markup { get; set; }
        [XmlIgnore] public List<CurrencyConversion> CurrencyConversion { get; set; }
        [XmlIgnore] public HttpContext context { get; set; }
        /// <summary>
        /// The city's hotels as a Hotel table; when this is null, Coordinator loads them from the
        /// static data.
        /// </summary>
        [XmlIgnore] public DataSet dsHotelData { get; set; }
    }

    public class Request
    {
        public HotelCity HotelCity { get; set; }
        public HotelRefType HotelRef { get; set; }
        public StayDateRange StayDateRange { get; set; }
        /// <summary>
        /// Only the number of rooms enters the price, where it multiplies the nightly rate.
        /// </summary>
        public Room[] Rooms { get; set; }
    }

    public class HotelRefType
    {
        /// <summary>
        /// Only the part before the first '|' is used as the hotel id.
        /// </summary>
        public string HotelId { get; set; }
        public int SourceId { get; set; }
    }

    public class AccommodationType : HotelRefType
    {
        /// <summary>
        /// Built by Coordinator.Price as rate key|source id|Base64 of amount|currency|deadline.
        /// Book and CheckRates use only the rate key before the first '|'.
        /// </summary>
        public string RoomTypeCode { get; set; }
        public decimal TotalPrice { get; set; }
        public bool IsHoldBooking { get; set; }
        public string HoldBy { get; set; }
        public string IpAddress { get; set; }
    }

    public class StayDateRange
    {
        /// <summary>
        /// Nights are counted between the Date parts, so the time of day is ignored: 3 May to 6 May
        /// is 3 nights.
        /// </summary>
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }

    public class Room
    {
        public int TotalAdult { get; set; }
        public int TotalChild { get; set; }
        public string RoomType { get; set; }
        public string BoardBasis { get; set; }
        /// <summary>
        /// Book takes the first adult of the first room as the lead guest, so a booking needs at
        /// least one room with one adult.
        /// </summary>
        public Adult[] Adults { get; set; }
    }

    public class Adult
    {
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    public class HotelBookRQ
    {
        [XmlAttribute] public string TraceId { get; set; }
        public GeneralInfo GeneralInfo { get; set; }
        public AccommodationType Accommodation { get; set; }
        public StayDateRange StayDateRange { get; set; }
        public Room[] Rooms { get; set; }
        public string FileBookingId { get; set; }
        public string BookingId { get; set; }
        public string EmailId { get; set; }
        public string Identity { get; set; }
        public string AgencyBookingRef { get; set; }
        public int CountryCode_MoneyReceive { get; set; }
        public MHLInfo MHLInfo { get; set; }
        [XmlIgnore] public Agent Agent { get; set; }
        [XmlIgnore] public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        [XmlIgnore] public List<Markup> Markup { get; set; }
        [XmlIgnore] public List<CurrencyConversion> CurrencyConversion { get; set; }
    }

    /// <summary>
    /// Adds nothing to HotelBookRQ; it only gives CheckRates a request type of its own.
    /// </summary>
    public class CheckRatesRQ : HotelBookRQ
    {
    }

    public class MHLInfo
    {
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Address { get; set; }
        public string CityCode { get; set; }
        public string PostCode { get; set; }
        public string PhoneNo { get; set; }
        public string EmailId { get; set; }
        public string SupportNo { get; set; }
        public string PaymentResponse { get; set; }
        public int DirectClientId { get; set; }
        public int PaymentStatusId { get; set; }
        public int SalesPersonId { get; set; }
        public int SalesSourceId { get; set; }
    }

    public class HotelCancelRQRS
    {
        [XmlAttribute] public string TraceId { get; set; }
        public GeneralInfo GeneralInfo { get; set; }
        public string FileBookingId { get; set; }
        public int HoldBookingId { get; set; }
        public string SupplierRef { get; set; }
        public int SourceId { get; set; }
        public string IsHoldBooking { get; set; }
        /// <summary>
        /// Set only in answers: Cancelled, or Fail with ErrorMsg naming the supplier reference.
        /// </summary>
        public string CancelStatus { get; set; }
        public string ErrorMsg { get; set; }
        [XmlIgnore] public Agent Agent { get; set; }
        [XmlIgnore] public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
    }

    public class GetHotelCityRQ
    {
        [XmlAttribute] public string TraceId { get; set; }
        public GeneralInfo GeneralInfo { get; set; }
        [XmlIgnore] public Agent Agent { get; set; }
        [XmlIgnore] public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
    }

    public class GetSupplierIdBySourceId
    {
        public long AgentId { get; set; }
        public int SourceId { get; set; }
    }
}
