/*
 * Answers that Coordinator serializes. A search gives HotelSearchRS with one HotelType per hotel,
 * a price request or rate check gives HotelRoomRS with RoomsType entries, and a booking gives
 * HotelBookRS. Prices are in the requested currency, with markup applied.
 */
using System.Xml.Serialization;

namespace HotelBookingEngine
{
    public class HotelSearchRS
    {
        [XmlAttribute] public string TraceId { get; set; }
        public ErrorsType Error { get; set; }
        public HotelType[] Hotels { get; set; }
    }

    public class ErrorsType
    {
        /// <summary>
        /// XmlElement on the array writes each ErrorType as a repeated Error element, with no
        /// wrapping element.
        /// </summary>
        [XmlElement] public ErrorType[] Error { get; set; }
    }

    public class ErrorType
    {
        public string ShortText { get; set; }
        public string RecordID { get; set; }
    }

    /// <summary>A hotel of a search answer, with its lowest price and the supplier that gives it.</summary>
    public class HotelType
    {
        public string HotelId { get; set; }
        /// <summary>
        /// HotelName and StarRating stay null when the hotel is not in the city's static data.
        /// </summary>
        public string HotelName { get; set; }
        public string StarRating { get; set; }
        public decimal Price { get; set; }
        public string Currency { get; set; }
        public int SourceId { get; set; }
    }

    public class HotelRoomRS
    {
        [XmlAttribute] public string TraceId { get; set; }
        public string HotelId { get; set; }
        public string HotelName { get; set; }
        public string Address { get; set; }
        public string CityName { get; set; }
        public string CountryName { get; set; }
        public string PostCode { get; set; }
        public string PhoneNo { get; set; }
        public string FaxNo { get; set; }
        public string StarRating { get; set; }
        public string CheckInTime { get; set; }
        public string CheckOutTime { get; set; }
        public RoomsType[] RoomTypes { get; set; }
    }

    public class RoomsType
    {
        /// <summary>
        /// Pass this back unchanged to check rates or to book; it encodes the rate key, the source
        /// and the supplier amount.
        /// </summary>
        public string RoomTypeCode { get; set; }
        public string RoomType { get; set; }
        public string BoardBasis { get; set; }
        public decimal TotalPrice { get; set; }
        public string Currency { get; set; }
        public CancelPenaltiesType CancelPolicies { get; set; }
    }

    public class CancelPenaltiesType
    {
        public CancelPenaltyType[] CancelPenalties { get; set; }
    }

    public class CancelPenaltyType
    {
        /// <summary>
        /// Dates as yyyy-MM-dd: Start is the supplier's cancellation deadline and End is the
        /// check-in day.
        /// </summary>
        public string Start { get; set; }
        public string End { get; set; }
        public AmountPercentType AmountPercent { get; set; }
    }

    public class AmountPercentType
    {
        /// <summary>
        /// Coordinator sets only INDICATIVEAMOUNT, with Amount equal to the whole price; Percent
        /// and NmbrOfNights stay 0 but are still written.
        /// </summary>
        public AmountPercentTypeBasisType BasisType { get; set; }
        public decimal Amount { get; set; }
        public decimal Percent { get; set; }
        public int NmbrOfNights { get; set; }
    }

    public enum AmountPercentTypeBasisType
    {
        INDICATIVEAMOUNT,
        PERCENT,
        NIGHTS
    }

    public class HotelBookRS
    {
        public string FileBookingId { get; set; }
        /// <summary>
        /// Confirmed when the supplier returned a reference, otherwise Fail.
        /// </summary>
        public string Status { get; set; }
        public string ImportantInfo { get; set; }
        public string SupplierRef { get; set; }
        public string Currency { get; set; }
    }
}
