// Stand-in for the hotel suppliers' servers (the sources of HotelSource), which cannot be had here: their rates come
// from Rates.xml beside it, read on each call; their bookings are kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Supplier
{
    public class SupplierRate
    {
        public string RateKey { get; set; }
        public int GTCityId { get; set; }
        public string HotelId { get; set; }
        public string RoomType { get; set; }
        public string BoardBasis { get; set; }
        public decimal NightlyRate { get; set; }
        public string Currency { get; set; }
        public DateTime CancellationDeadline { get; set; }
    }

    public class SupplierClient
    {
        private static readonly Dictionary<string, string> Bookings = new Dictionary<string, string>();
        private static int lastReference = 700000;

        /// <summary>The rates of a city (of one hotel when hotelId is given) for a stay from checkIn.</summary>
        public List<SupplierRate> Search(int sourceId, int gtCityId, string hotelId, DateTime checkIn)
        {
            return Rates(sourceId, checkIn).Where(r => r.GTCityId == gtCityId && (string.IsNullOrEmpty(hotelId) || r.HotelId == hotelId)).ToList();
        }

        /// <summary>The rate rateKey for a stay from checkIn; null when the supplier no longer has it.</summary>
        public SupplierRate GetRate(int sourceId, string rateKey, DateTime checkIn)
        {
            return Rates(sourceId, checkIn).FirstOrDefault(r => r.RateKey == rateKey);
        }

        /// <summary>Books the rate and answers the new booking's reference; null when the rate is unknown.</summary>
        public string Book(int sourceId, string rateKey, DateTime checkIn, DateTime checkOut, int rooms, string leadGuest)
        {
            if (GetRate(sourceId, rateKey, checkIn) == null)
                return null;
            lock (Bookings)
            {
                string reference = "S" + sourceId + "-" + ++lastReference;
                Bookings[sourceId + "/" + reference] = rateKey + " " + checkIn.ToString("yyyy-MM-dd") + " " + checkOut.ToString("yyyy-MM-dd") + " x" + rooms + " " + leadGuest;
                return reference;
            }
        }

        /// <summary>Cancels a booking; false when the reference is unknown or already cancelled.</summary>
        public bool Cancel(int sourceId, string reference)
        {
            lock (Bookings)
                return Bookings.Remove(sourceId + "/" + reference);
        }

        private static IEnumerable<SupplierRate> Rates(int sourceId, DateTime checkIn)
        {
            return XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "Supplier", "Rates.xml")).Elements("Rate")
                .Where(r => (int)r.Element("SourceId") == sourceId)
                .Select(r =>
                {
                    int days = (int)r.Element("FreeCancellationDays");
                    return new SupplierRate
                    {
                        RateKey = (string)r.Element("RateKey"),
                        GTCityId = (int)r.Element("GTCityId"),
                        HotelId = (string)r.Element("HotelId"),
                        RoomType = (string)r.Element("RoomType"),
                        BoardBasis = (string)r.Element("BoardBasis"),
                        NightlyRate = (decimal)r.Element("NightlyRate"),
                        Currency = (string)r.Element("Currency"),
                        CancellationDeadline = days > 0 && checkIn.Date.AddDays(-days) > DateTime.Today ? checkIn.Date.AddDays(-days) : DateTime.Today
                    };
                });
        }
    }
}
