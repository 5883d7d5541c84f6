/*
 * Runs the hotel handler end to end through request strings: each test builds XML with the
 * helpers, posts it to a new HotelHandler and checks the answer text with Contains, Matches or a
 * regex pick. The helpers chain: Price is a Search for one hotel, Code pulls a RoomTypeCode out of
 * a Price answer, Book posts that code, and Text pulls the FileBookingId or SupplierRef that
 * Cancel needs. Tests share WCFCache.Current and the Mail folder under Audit.Folder, which is why
 * parallel runs are turned off for the assembly. All dates are offsets from today, so answers
 * never age.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Handler.Tests
{
    public class HotelHandlerTests
    {
        /// <summary>
        /// One room of two adults with a named lead adult; Search and Book both send it, so a
        /// booked room matches the priced one.
        /// </summary>
        private const string Room = "<Room><TotalAdult>2</TotalAdult><TotalChild>0</TotalChild><RoomType>Double Room</RoomType><BoardBasis>Room Only</BoardBasis>"
            + "<Adults><Adult><Title>Mr</Title><FirstName>John</FirstName><LastName>Smith</LastName></Adult></Adults></Room>";

        /// <summary>
        /// A new handler serves each call, so any state seen across calls, such as the cached
        /// credential in the Delete test, lives outside the instance.
        /// </summary>
        private static string Post(string request)
        {
            return new HotelHandler().ProcessRequest(request);
        }

        /// <summary>
        /// Offsets are days from today: Dates(30, 32) is a check-in at today+30 and a check-out at
        /// today+32, the two nights the price comments multiply by.
        /// </summary>
        private static string Dates(int checkInDays, int checkOutDays)
        {
            return "<StayDateRange><Start>" + DateTime.Today.AddDays(checkInDays).ToString("yyyy-MM-dd") + "</Start><End>"
                + DateTime.Today.AddDays(checkOutDays).ToString("yyyy-MM-dd") + "</End></StayDateRange>";
        }

        /// <summary>
        /// The defaults make a valid search: city 1, agent1/pass1, a stay from Dates(30, 32) and
        /// one room. A null city drops HotelCity entirely. An empty dates string drops
        /// StayDateRange, because ?? replaces only null. Empty traceId or currency still sends the
        /// attribute, just blank.
        /// </summary>
        private static string Search(string echoToken = "Search", string traceId = "", string city = "1", string hotelRef = "", string dates = null,
            string rooms = "<Rooms>" + Room + "</Rooms>", string currency = "", string user = "agent1", string password = "pass1")
        {
            return Post("<HotelSearchRQ TraceId='" + traceId + "' EchoToken='" + echoToken + "'><GeneralInfo UserName='" + user + "' Password='" + password
                + "' RequestedCurrency='" + currency + "' /><Request>" + (city == null ? "" : "<HotelCity><GTCityId>" + city + "</GTCityId></HotelCity>")
                + hotelRef + (dates ?? Dates(30, 32)) + rooms + "</Request></HotelSearchRQ>");
        }

        /// <summary>
        /// A Price is a Search whose EchoToken is "Price" and which names one hotel; without the
        /// HotelRef the same token is refused with "Hotel code is missing".
        /// </summary>
        private static string Price(string traceId, string hotelId = "1001", string user = "agent1", string password = "pass1")
        {
            return Search("Price", traceId, "1", "<HotelRef><HotelId>" + hotelId + "</HotelId></HotelRef>", user: user, password: password);
        }

        /// <summary>The RoomTypeCode of the rate rateKey in an answer.</summary>
        private static string Code(string answer, string rateKey)
        {
            // Matches the rate key, one digit of source id and the rest up to the next tag, e.g.
            // "AT-1001-01|1|..." from a Price answer; it yields an empty string when the key is
            // absent.
            return Regex.Match(answer, Regex.Escape(rateKey) + @"\|\d\|[^<]+").Value;
        }

        /// <summary>
        /// The root picks between CheckRatesRQ and HotelBookRQ over one body. Hotel 1001, the stay
        /// and TotalPrice 264.00 stay fixed whatever rate the code names. hold is placed inside
        /// Accommodation, and fileBookingId is blank unless given.
        /// </summary>
        private static string Book(string root, string traceId, string code, string user = "agent1", string password = "pass1", string hold = "", string fileBookingId = "")
        {
            return Post("<" + root + " TraceId='" + traceId + "'><GeneralInfo UserName='" + user + "' Password='" + password + "' RequestedCurrency='GBP' />"
                + "<Accommodation><HotelId>1001</HotelId><RoomTypeCode>" + code + "</RoomTypeCode><TotalPrice>264.00</TotalPrice>" + hold + "</Accommodation>"
                + Dates(30, 32) + "<Rooms>" + Room + "</Rooms><MHLInfo><Title>Mr</Title><FirstName>John</FirstName><LastName>Smith</LastName></MHLInfo><FileBookingId>" + fileBookingId + "</FileBookingId></" + root + ">");
        }

        /// <summary>
        /// body carries either a FileBookingId or the hold fields, as the cancel tests build them.
        /// </summary>
        private static string Cancel(string body, string user = "agent1", string password = "pass1")
        {
            return Post("<HotelCancelRQRS TraceId='C'><GeneralInfo UserName='" + user + "' Password='" + password + "' />" + body + "</HotelCancelRQRS>");
        }

        /// <summary>
        /// Gives the first match's text, or an empty string when the element is absent or holds
        /// child elements, since [^&lt;]* stops at any tag.
        /// </summary>
        private static string Text(string answer, string element)
        {
            return Regex.Match(answer, "<" + element + ">([^<]*)</" + element + ">").Groups[1].Value;
        }

        /// <summary>
        /// A mail is a file in the Mail folder whose name starts with the subject, so the wildcard
        /// matches by prefix; a missing folder counts as no mail.
        /// </summary>
        private static bool MailExists(string subjectStart)
        {
            string folder = Path.Combine(Audit.Folder, "Mail");
            return Directory.Exists(folder) && Directory.GetFiles(folder, subjectStart + "*").Length > 0;
        }

        [Fact]
        public void BlankRequestAnswersTheError()
        {
            Assert.Contains("<ShortText>Request is blank</ShortText>", Post(""));
        }

        [Fact]
        public void StaticDataJobsAnswerTheDataFile()
        {
            string hotels = Post("<HotelList>1</HotelList>");
            Assert.Contains("Thames Court Hotel", hotels);
            Assert.DoesNotContain("Marine Drive Residency", hotels);
            Assert.Contains("Gateway of India", Post("<GetHotelLandmarkRQ />"));
            // Suppliers must come in SourceId order, 1 then 2, each followed by its name.
            Assert.Matches("<SourceId>1</SourceId>\\s*<Name>Atlas</Name>[\\s\\S]*<SourceId>2</SourceId>\\s*<Name>Orbit</Name>", Post("<GetSupplierList />"));
            Assert.Contains("<CityName>Mumbai</CityName>", Post("<GetHotelCityRQ><GeneralInfo UserName='agent1' Password='pass1' /></GetHotelCityRQ>"));
        }

        [Fact]
        public void WrongPasswordAnswersInvalidCredential()
        {
            Assert.Contains("<ShortText>Invalid Credential.</ShortText>", Post("<GetHotelCityRQ><GeneralInfo UserName='agent1' Password='wrong' /></GetHotelCityRQ>"));
            Assert.Contains("<ShortText>Invalid Credential.</ShortText>", Search(password: "wrong"));
        }

        [Fact]
        public void GetSupplierIdBySourceIdAnswersTheAgentsSupplierId()
        {
            // This job answers the bare id text, not an XML document.
            Assert.Equal("502", Post("<GetSupplierIdBySourceId><AgentId>101</AgentId><SourceId>2</SourceId></GetSupplierIdBySourceId>"));
        }

        [Fact]
        public void DeleteDropsTheCachedAgentsMappingsAndMarkups()
        {
            // The search comes first so that the credential is cached before it is deleted.
            Search();
            Assert.NotNull(WCFCache.Current["Credential_agent1"]);
            Assert.Equal("File Deleted", Post("<Delete><Type>agent</Type></Delete>"));
            Assert.Null(WCFCache.Current["Credential_agent1"]);
            Assert.Null(WCFCache.Current["AgentSupplierMapping_101"]);
            // Deleting the agents leaves Markup in place; only the markup delete drops it.
            Assert.NotNull(WCFCache.Current["Markup"]);
            Post("<Delete><Type>markup</Type></Delete>");
            Assert.Null(WCFCache.Current["Markup"]);
        }

        [Fact]
        public void CacheEntriesExpireUnlessReadWithinASlidingTime()
        {
            // Both entries live 300 ms. The read at 200 ms renews the sliding one to about 500 ms,
            // so at 400 ms the fixed entry is gone while the sliding one remains. The test rests
            // on Sleep keeping close to these times.
            WCFCache.Current.Insert("fixed", 1, TimeSpan.FromMilliseconds(300), false);
            WCFCache.Current.Insert("sliding", 1, TimeSpan.FromMilliseconds(300), true);
            System.Threading.Thread.Sleep(200);
            Assert.NotNull(WCFCache.Current["sliding"]);
            System.Threading.Thread.Sleep(200);
            Assert.Null(WCFCache.Current["fixed"]);
            Assert.NotNull(WCFCache.Current["sliding"]);
        }

        [Fact]
        public void SearchRequestRulesAnswerTheirMessages()
        {
            // Each call breaks a single rule. Dates(0, -1) shows that a check-in of today passes
            // the check-in rule, so the check-out message is answered.
            Assert.Contains("Invalid Request. Request is not completed.", Search(city: null));
            Assert.Contains("Invalid Request. HotelCityCode must be greater then 0.", Search(city: "0"));
            Assert.Contains("Invalid Request. Please provide check in and check out dates.", Search(dates: ""));
            Assert.Contains("Invalid Request. Check in date must be greater then today.", Search(dates: Dates(-1, 2)));
            Assert.Contains("Invalid Request. Check out date must be greater then today.", Search(dates: Dates(0, -1)));
            Assert.Contains("Invalid Request. Room detail is not provided.", Search(rooms: "<Rooms />"));
            Assert.Contains("Invalid Request. Hotel code is missing", Search("Price"));
        }

        [Fact]
        public void SearchAnswersEachHotelWithItsLowestPrice()
        {
            // The TraceId attribute must come back unchanged in the answer.
            string answer = Search(traceId: "S1");
            Assert.Contains("TraceId=\"S1\"", answer);
            // 1001: Orbit 130 EUR x 2 nights x 0.85 x 1.10 = 243.10 beats Atlas 120 GBP x 2 x 1.10 = 264.00
            Assert.Matches("<HotelId>1001</HotelId>\\s*<HotelName>Thames Court Hotel</HotelName>\\s*<StarRating>4</StarRating>\\s*<Price>243.10</Price>\\s*<Currency>GBP</Currency>\\s*<SourceId>2</SourceId>", answer);
            // The lazy [\s\S]*? keeps the match inside hotel 1002's entry instead of reaching a
            // later hotel's Price.
            Assert.Matches("<HotelId>1002</HotelId>[\\s\\S]*?<Price>198.00</Price>\\s*<Currency>GBP</Currency>\\s*<SourceId>1</SourceId>", answer);
        }

        [Fact]
        public void SearchInAnIndianCityConvertsIntoRupees()
        {
            // 3002: Orbit 60 EUR x 2 nights x 90.2 x 1.10
            Assert.Matches("<HotelId>3002</HotelId>[\\s\\S]*?<Price>11906.40</Price>\\s*<Currency>INR</Currency>", Search(city: "3"));
        }

        [Fact]
        public void SourceIdNarrowsTheSearchToThatSupplier()
        {
            // A HotelRef with only a SourceId still searches the whole city, so hotel 1001 shows
            // Atlas's 264.00 in place of Orbit's lower 243.10.
            string answer = Search(hotelRef: "<HotelRef><SourceId>1</SourceId></HotelRef>");
            Assert.Matches("<HotelId>1001</HotelId>[\\s\\S]*?<Price>264.00</Price>[\\s\\S]*?<SourceId>1</SourceId>", answer);
            Assert.DoesNotContain("<SourceId>2</SourceId>", answer);
        }

        [Fact]
        public void PriceAnswersTheRoomsOfBothSuppliersAndSavesThem()
        {
            string answer = Price("P1");
            Assert.Contains("<HotelName>Thames Court Hotel</HotelName>", answer);
            Assert.Contains("AT-1001-01|1|", answer);
            Assert.Contains("OR-1001-01|2|", answer);
            // today+27 is three days before the check-in at today+30, so it is not one of the stay
            // dates.
            Assert.Contains("<Start>" + DateTime.Today.AddDays(27).ToString("yyyy-MM-dd") + "</Start>", answer);
            // Each supplier's parsed answer is saved under the trace id and the supplier's name,
            // and Atlas's file holds none of Orbit's rates.
            Assert.Contains("OR-1001-01", Audit.FetchHotelXml("Rooms/ParseRS_P1_Orbit", ""));
            Assert.DoesNotContain("OR-1001-01", Audit.FetchHotelXml("Rooms/ParseRS_P1_Atlas", ""));
            Assert.Contains("<ShortText>Hotel 3001 is not in city 1.</ShortText>", Price("P2", "3001"));
        }

        [Fact]
        public void CheckRatesAnswersThePriceOfPrice()
        {
            // The Orbit rate's code is checked, yet the request claims 264.00; the answer must
            // report 243.10, its own price.
            string code = Code(Price("R1"), "OR-1001-01");
            Assert.Contains("<TotalPrice>243.10</TotalPrice>", Book("CheckRatesRQ", "R1", code));
            // Only the rate key is swapped, keeping the code's third field, so the refusal comes
            // from the unknown rate alone.
            Assert.Contains("The room is no longer available.", Book("CheckRatesRQ", "R1", "XX-0000-00|2|" + code.Split('|')[2]));
        }

        [Fact]
        public void BookingAndItsCancel()
        {
            string booked = Book("HotelBookRQ", "B1", Code(Price("B1"), "AT-1001-01"));
            Assert.Equal("Confirmed", Text(booked, "Status"));
            string fileBookingId = Text(booked, "FileBookingId");
            // The reference has the form Book builds in SupplierClient: "S", the source id, "-", a
            // counter.
            Assert.Matches("^S1-\\d+$", Text(booked, "SupplierRef"));
            Assert.True(MailExists("Booking_Id_" + fileBookingId + "_agency"));

            string cancel = "<FileBookingId>" + fileBookingId + "</FileBookingId>";
            Assert.Equal("Success", Text(Cancel(cancel), "CancelStatus"));
            Assert.True(MailExists("Booking_Id_" + fileBookingId + "_Cancelled"));
            // Cancelling the same booking a second time must fail.
            Assert.Equal("Fail", Text(Cancel(cancel), "CancelStatus"));
        }

        [Fact]
        public void HoldBookingAndItsCancel()
        {
            // The hold is sent with FileBookingId 4711, but the cancel below uses whatever
            // FileBookingId the answer gives as its HoldBookingId.
            string held = Book("HotelBookRQ", "H1", Code(Price("H1"), "AT-1001-01"), hold: "<IsHoldBooking>true</IsHoldBooking>", fileBookingId: "4711");
            Assert.Equal("OnHold", Text(held, "Status"));
            // A hold's SupplierRef is built as source id, supplier name and supplier reference,
            // joined by '^'.
            string cancel = "<IsHoldBooking>true</IsHoldBooking><SupplierRef>1^Atlas^" + Text(held, "SupplierRef") + "</SupplierRef><HoldBookingId>" + Text(held, "FileBookingId") + "</HoldBookingId>";
            Assert.Equal("Success", Text(Cancel(cancel), "CancelStatus"));
            Assert.Equal("Fail", Text(Cancel(cancel), "CancelStatus"));
        }

        [Fact]
        public void DemoAccountBooksAndCancelsWithoutTheSupplier()
        {
            // The Demo account gets a fixed supplier reference, and its cancel still succeeds.
            string booked = Book("HotelBookRQ", "D1", Code(Price("D1", user: "Demo", password: "008"), "AT-1001-01"), "Demo", "008");
            Assert.Equal("Test-148-1946844", Text(booked, "SupplierRef"));
            Assert.Equal("Success", Text(Cancel("<FileBookingId>" + Text(booked, "FileBookingId") + "</FileBookingId>", "Demo", "008"), "CancelStatus"));
        }

        [Fact]
        public void BookingIsRefusedWithoutTheRights()
        {
            string rooms = Price("N1");
            // The user viewer is refused the booking for lack of rights even though the same rate
            // books for agent1.
            Assert.Contains("because your account do not have sufficient rights.", Book("HotelBookRQ", "N1", Code(rooms, "AT-1001-01"), "viewer", "pass2"));
            // AT-1001-02 is non-refundable: its deadline is today
            Assert.Contains("as it is under cancellation", Book("HotelBookRQ", "N1", Code(rooms, "AT-1001-02")));
        }

        [Fact]
        public void CancelOfAnUnknownBookingIsLeftToBeDoneManually()
        {
            // An unknown FileBookingId is answered as a manual cancel, not as a failure status.
            Assert.Contains("has to be cancelled manually", Cancel("<FileBookingId>999</FileBookingId>"));
        }
    }
}
