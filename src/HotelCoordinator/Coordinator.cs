/*
 * Sends an agent's request to each supplier the agent is mapped to, through SupplierClient, and
 * returns XML answers. ThreadSearch queries the suppliers in parallel and prices every rate with
 * Price. It then keeps the cheapest offer per hotel, or lists every room of one hotel. Price packs
 * the rate key into RoomTypeCode; CheckRates and Book read it back and take the supplier from
 * Accommodation.SourceId. Error answers come from Handler.Helper.SerializeError.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Core;
using HotelBookingEngine;
using Supplier;

namespace HotelCoordinator
{
    /// <summary>Asks the agent's hotel suppliers and prices their rates for the agent; books and cancels with them.</summary>
    public class Coordinator
    {
        /// <summary>EchoToken Search: the hotels of the city with their lowest price; Price: the rooms of HotelRef.HotelId.</summary>
        public string ThreadSearch(HotelSearchRQ pRequest)
        {
            Request req = pRequest.Request;
            // A hotel id may carry '|'-separated parts; only the first part is sent to the
            // suppliers.
            string hotelId = req.HotelRef == null || string.IsNullOrEmpty(req.HotelRef.HotelId) ? null : req.HotelRef.HotelId.Split('|')[0];
            // One task per supplier mapping. A SupplierCode that is neither a HotelSource1 name
            // nor a number throws while the tasks are still being started.
            var searches = pRequest.AgentSupplierMapping.Select(m => (int)Enum.Parse(typeof(HotelSource1), m.SupplierCode.ToUpper())).Select(sourceId => Task.Run(() =>
                new SupplierClient().Search(sourceId, req.HotelCity.GTCityId, hotelId, req.StayDateRange.Start).Select(rate => new
                {
                    rate.HotelId,
                    SourceId = sourceId,
                    Room = Price(rate, sourceId, req.StayDateRange, req.Rooms.Length, pRequest.GeneralInfo.RequestedCurrency, pRequest.CurrencyConversion, pRequest.Markup)
                }).ToList())).ToList();
            // Result blocks until each task ends; a failure in any supplier comes out here as an
            // AggregateException and fails the whole request.
            var offers = searches.SelectMany(s => s.Result).ToList();
            DataSet hotels = pRequest.dsHotelData ?? new HotelStaticData { GTCityId = req.HotelCity.GTCityId }.GetHotelDetailCityWise();

            // The search keeps the cheapest priced room per hotel across suppliers. Because
            // OrderBy is stable, the earlier offer wins when prices are equal.
            if (pRequest.EchoToken.ToUpper() == "SEARCH")
                return Common.Serialize(new HotelSearchRS
                {
                    TraceId = pRequest.TraceId,
                    Hotels = offers.GroupBy(o => o.HotelId).Select(g => g.OrderBy(o => o.Room.TotalPrice).First()).Select(o =>
                    {
                        DataRow hotel = Hotel(hotels, o.HotelId);
                        return new HotelType
                        {
                            HotelId = o.HotelId,
                            HotelName = hotel?.Field<string>("HotelName"),
                            StarRating = hotel?.Field<string>("StarRating"),
                            Price = o.Room.TotalPrice,
                            Currency = o.Room.Currency,
                            SourceId = o.SourceId
                        };
                    }).ToArray()
                });

            DataRow hotel = Hotel(hotels, hotelId);
            if (hotel == null)
                return Handler.Helper.SerializeError("Hotel " + hotelId + " is not in city " + req.HotelCity.GTCityId + ".", pRequest.TraceId);
            HotelRoomRS rs = new HotelRoomRS
            {
                TraceId = pRequest.TraceId,
                HotelId = hotelId,
                HotelName = hotel.Field<string>("HotelName"),
                Address = hotel.Field<string>("Address"),
                CityName = req.HotelCity.CityName,
                CountryName = req.HotelCity.CountryName,
                PostCode = hotel.Field<string>("PostCode"),
                PhoneNo = hotel.Field<string>("PhoneNo"),
                FaxNo = hotel.Field<string>("FaxNo"),
                StarRating = hotel.Field<string>("StarRating"),
                CheckInTime = hotel.Field<string>("CheckInTime"),
                CheckOutTime = hotel.Field<string>("CheckOutTime")
            };
            // Each supplier's rooms are first saved alone to Rooms/ParseRS_<trace>_<supplier>.xml.
            // The loop reuses rs, so RoomTypes must be reset afterwards to hold all the rooms.
            foreach (var source in offers.GroupBy(o => o.SourceId))
            {
                rs.RoomTypes = source.Select(o => o.Room).ToArray();
                Audit.SaveXml("Rooms/ParseRS_" + pRequest.TraceId + "_" + (HotelSource)source.Key, Common.Serialize(rs), "");
            }
            rs.RoomTypes = offers.Select(o => o.Room).ToArray();
            return Common.Serialize(rs);
        }

        /// <summary>The room of Accommodation.RoomTypeCode priced again, or an error when the supplier no longer has it.</summary>
        public string CheckRates(CheckRatesRQ checkRequest)
        {
            HotelBookRQ req = checkRequest;
            // The first '|' part of RoomTypeCode is the supplier's rate key.
            SupplierRate rate = new SupplierClient().GetRate(req.Accommodation.SourceId, req.Accommodation.RoomTypeCode.Split('|')[0], req.StayDateRange.Start);
            // A null rate means the supplier no longer offers the room. Otherwise the room is
            // priced afresh for this stay, room count and currency, so the price may differ from
            // the search.
            if (rate == null)
                return Handler.Helper.SerializeError("The room is no longer available.", req.TraceId);
            return Common.Serialize(new HotelRoomRS
            {
                TraceId = req.TraceId,
                HotelId = rate.HotelId,
                RoomTypes = new[] { Price(rate, req.Accommodation.SourceId, req.StayDateRange, req.Rooms.Length, req.GeneralInfo.RequestedCurrency, req.CurrencyConversion, req.Markup) }
            });
        }

        public string Book(HotelBookRQ BookRequest)
        {
            // An empty Rooms or Adults array throws here.
            Adult lead = BookRequest.Rooms[0].Adults[0];
            string reference = new SupplierClient().Book(BookRequest.Accommodation.SourceId, BookRequest.Accommodation.RoomTypeCode.Split('|')[0],
                BookRequest.StayDateRange.Start, BookRequest.StayDateRange.End, BookRequest.Rooms.Length, lead.Title + " " + lead.FirstName + " " + lead.LastName);
            // Status depends only on whether the supplier returned a reference.
            return Common.Serialize(new HotelBookRS
            {
                FileBookingId = BookRequest.FileBookingId,
                Status = reference != null ? "Confirmed" : "Fail",
                SupplierRef = reference,
                Currency = BookRequest.GeneralInfo.RequestedCurrency
            });
        }

        public string Cancel(HotelCancelRQRS CancelRequest)
        {
            // The request's SourceId and SupplierRef choose the booking to cancel.
            bool cancelled = new SupplierClient().Cancel(CancelRequest.SourceId, CancelRequest.SupplierRef);
            return Common.Serialize(new HotelCancelRQRS
            {
                TraceId = CancelRequest.TraceId,
                FileBookingId = CancelRequest.FileBookingId,
                SupplierRef = CancelRequest.SupplierRef,
                SourceId = CancelRequest.SourceId,
                CancelStatus = cancelled ? "Cancelled" : "Fail",
                ErrorMsg = cancelled ? null : "The supplier refused to cancel " + CancelRequest.SupplierRef
            });
        }

        /// <summary>
        /// Supplier amount (nightly rate x nights x rooms) x the factor from the supplier's currency into the requested one
        /// x (1 + markup % / 100), rounded to 2 places; the code carries the supplier amount, currency and deadline.
        /// </summary>
        private static RoomsType Price(SupplierRate rate, int sourceId, StayDateRange stay, int rooms, string currency, List<CurrencyConversion> conversion, List<Markup> markup)
        {
            // Days counts whole calendar days, so a nightly rate of 50 over 3 nights for 2 rooms
            // gives 300. An end on or before the start gives 0 or less.
            decimal amount = rate.NightlyRate * (stay.End.Date - stay.Start.Date).Days * rooms;
            // No conversion when the supplier's currency equals the upper-cased requested one.
            // Otherwise First throws if no conversion has the supplier's currency as FromCurrency.
            decimal factor = rate.Currency == currency.ToUpper() ? 1 : conversion.First(c => c.FromCurrency == rate.Currency).CurrentConversionFactor;
            // With a factor of 1.2 and a markup of 10, 300 becomes 300 x 1.2 x 1.1 = 396.00. An
            // empty markup list throws.
            decimal price = Math.Round(amount * factor * (1 + markup[0].MarkupPercentage / 100), 2);
            string deadline = rate.CancellationDeadline.ToString("yyyy-MM-dd");
            // The encoded amount is before conversion and markup: 300 in the supplier's currency
            // for a price of 396.00.
            return new RoomsType
            {
                RoomTypeCode = rate.RateKey + "|" + sourceId + "|" + EncryptDecryptData.Encode(amount + "|" + rate.Currency + "|" + deadline),
                RoomType = rate.RoomType,
                BoardBasis = rate.BoardBasis,
                TotalPrice = price,
                Currency = currency,
                CancelPolicies = new CancelPenaltiesType
                {
                    CancelPenalties = new[]
                    {
                        new CancelPenaltyType
                        {
                            // One penalty of the full price, from the supplier's deadline until
                            // check-in.
                            Start = deadline,
                            End = stay.Start.ToString("yyyy-MM-dd"),
                            AmountPercent = new AmountPercentType { BasisType = AmountPercentTypeBasisType.INDICATIVEAMOUNT, Amount = price }
                        }
                    }
                }
            };
        }

        private static DataRow Hotel(DataSet hotels, string hotelId)
        {
            // Null when the set has no Hotel table or no row has exactly this HotelId.
            return hotels.Tables.Contains("Hotel") ? hotels.Tables["Hotel"].AsEnumerable().FirstOrDefault(r => r.Field<string>("HotelId") == hotelId) : null;
        }
    }
}
