/*
 * Receives XML request strings, picks the kind of request from the root element's name and routes
 * it to search, rate check, booking, cancellation, city lookup or cache clearing, returning an XML
 * string in every case. Each business path deserializes the text into a request object, attaches
 * the agent found from the user name and password, then adds that agent's supplier mapping, markup
 * and conversion rates before the hotel coordinator is called. Booking and cancellation also call
 * the hub service: SaveBooking creates the hub booking before the supplier is booked,
 * IUHoldBooking records hold bookings, and confirmation emails follow. The room data cached under
 * "Rooms/ParseRS_" plus trace id and source name is read again by SaveBooking, IUHoldBooking and
 * BookingConfirmation. Failures that reach ProcessRequest are logged with the audit store and
 * returned as serialized errors.
 */
using System;
using System.Linq;
using System.Text;
using System.Configuration;
using System.Threading.Tasks;
using HotelCoordinator;
using HotelBookingEngine;
using System.Data;
using System.IO;
using System.Xml.XPath;
using System.Web;
using Core;
using System.Xml;
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.Net;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Handler.MyHubService;
namespace Handler
{
    /// <summary>
    /// Holds no fields, so each call builds its own coordinator, hub client and XML objects; calls
    /// share only what the static helpers, the audit store and the cache keep.
    /// </summary>
    public class HotelHandler
    {

        /// <summary>
        /// Single entry point; the root element name is the only routing key. The result is always
        /// a string: a handler's XML, a serialized error, or empty when the root name matches no
        /// case.
        /// </summary>
        public string ProcessRequest(string pRequest)
        {
            string result = string.Empty;
            // A null or empty request skips all parsing and returns a "Request is blank" error
            // tagged with the default Guid, since there is no trace id to use.
            if (!string.IsNullOrEmpty(pRequest))
            {
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                string requestType = string.Empty;

                // Fresh id for this call, used to tag audit entries for errors and as the TraceId
                // of a search request that arrives without one.
                string guid = Guid.NewGuid().ToString();

                try
                {
                    // Only an ampersand with a space on both sides is escaped, so "Bed &
                    // Breakfast" becomes "Bed &amp; Breakfast" while "B&B" is left unchanged and
                    // would fail to parse. The reassigned pRequest is the text the deserializers
                    // and audit copies use from here on.
                    pRequest = pRequest.Trim().Replace(" & ", " &amp; ");
                    // Only the copy loaded into xmlDoc loses the UTF-16 declaration and the CRLF
                    // pairs; pRequest keeps both for Deserialize and for the audit copies.
                    xmlDoc.LoadXml(pRequest.Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", "").Replace("\r\n", ""));
                    // With the declaration removed, the first child node is the root element, and
                    // its name selects the case below.
                    requestType = xmlDoc.ChildNodes[0].Name;

                    switch (requestType)
                    {
                        case "HotelSearchRQ":

                            // Deserializes from the string, not from xmlDoc, so the XML is parsed
                            // twice; xmlDoc served only to read the root name.
                            HotelSearchRQ searchRequest = Common.Deserialize<HotelSearchRQ>(pRequest);


                            // Each stage below is timed and logged under TraceId plus "_Timer",
                            // labelled with the stage name and the EchoToken, so slow steps can be
                            // found in the audit store.
                            Stopwatch timer1 = new Stopwatch();
                            timer1.Start();
                            // On failure the ref parameter carries the validation message back in
                            // result, and the else branch wraps it in an error response.
                            if (ValidateSearchRequest(searchRequest, ref result))
                            {
                                // The TraceId is defaulted only after validation passes, so every
                                // later audit entry and the Search call have a non-empty id to key
                                // on.
                                searchRequest.TraceId = !string.IsNullOrEmpty(searchRequest.TraceId) ? searchRequest.TraceId : guid;

                                timer1.Stop();
                                Audit.SaveClient(searchRequest.TraceId + "_Timer", "ValidateSearchRequest " + timer1.ElapsedMilliseconds.ToString(), searchRequest.EchoToken);
                                timer1.Restart();
                                // A null agent is treated below as failed authentication; the
                                // agent is kept on the request because Search reads its AgentId
                                // and MarkupLevel.
                                searchRequest.Agent = Helper.CheckAuthentication(searchRequest.GeneralInfo.UserName, searchRequest.GeneralInfo.Password);
                                timer1.Stop();
                                Audit.SaveClient(searchRequest.TraceId + "_Timer", "CheckAuthentication " + timer1.ElapsedMilliseconds.ToString(), searchRequest.EchoToken);

                                // The raw request is stored under the trace id before the
                                // credential check, so rejected searches are also kept.
                                Audit.SaveClient(searchRequest.TraceId, pRequest, searchRequest.EchoToken + "RQ");
                                Audit.SaveXml("CommonRQ/" + searchRequest.TraceId + "_HotelSearchRQ", pRequest, "");
                                if (searchRequest.Agent == null)
                                {
                                    Audit.Add(guid, EventType.Exception.ToString(), "Invalid Credential", pRequest);
                                    result = Helper.SerializeError("Invalid Credential.", searchRequest.TraceId);
                                }
                                else result = Search(searchRequest);
                                // The response copy is written on a background task that is not
                                // awaited, so returning does not wait on the audit store. The
                                // lambda reads result when it runs, after all assignments in this
                                // case are done.
                                Task.Run(() =>
                                {
                                    Audit.SaveClient(searchRequest.TraceId, result, searchRequest.EchoToken + "RS");
                                });
                            }
                            else
                            {
                                // The log entry is tagged with the local guid, while the error
                                // response carries the request's own TraceId, which is not
                                // defaulted on this path.
                                Audit.Add(guid, EventType.Exception.ToString(), "Exception while validating request", result + " | Request:-" + pRequest);
                                result = Helper.SerializeError("Invalid Request. " + result, searchRequest.TraceId);
                            }
                            break;
                       // Rate checks are not validated and authentication is not tested here. A
                       // null agent makes CheckRates fail when it reads AgentId inside its try,
                       // and its catch returns an error.
                       case "CheckRatesRQ":
                            CheckRatesRQ checkRequest = Common.Deserialize<CheckRatesRQ>(pRequest);
                            Audit.SaveXml("CommonRQ/" + checkRequest.TraceId + "_CheckRatesRQ", pRequest, "");
                            Audit.SaveClient(checkRequest.TraceId, pRequest, "CheckRatesRQ");
                            // A missing currency defaults to GBP; CheckRates uses it to load
                            // conversion rates.
                            if (string.IsNullOrEmpty(checkRequest.GeneralInfo.RequestedCurrency))
                                checkRequest.GeneralInfo.RequestedCurrency = "GBP";
                            checkRequest.Agent = Helper.CheckAuthentication(checkRequest.GeneralInfo.UserName, checkRequest.GeneralInfo.Password);
                            result = CheckRates(checkRequest);

                            Audit.SaveClient(checkRequest.TraceId, result, "CheckRatesRS");
                            break;
                        case "HotelBookRQ":
                            // A null agent or an error outside the service-fault catch in Book
                            // escapes Book and is turned into an error by the general catch below.
                            HotelBookRQ BookRequest = Common.Deserialize<HotelBookRQ>(pRequest);
                            Audit.SaveClient(BookRequest.TraceId, pRequest, "BookingRQ");
                            Audit.SaveXml("CommonRQ_" + BookRequest.TraceId + "_HotelBookRQ", pRequest, "");
                            if (string.IsNullOrEmpty(BookRequest.GeneralInfo.RequestedCurrency))
                                BookRequest.GeneralInfo.RequestedCurrency = "GBP";
                            BookRequest.Agent = Helper.CheckAuthentication(BookRequest.GeneralInfo.UserName, BookRequest.GeneralInfo.Password);
                            // Overwrites any EmailId the caller sent with one fixed mailbox before
                            // booking.
                            BookRequest.EmailId = "xml.bookings@agency.example";
                            result = Book(BookRequest);

                            Audit.SaveClient(BookRequest.TraceId, result, "BookingRS");
                            break;
                        case "HotelCancelRQRS":
                            HotelCancelRQRS CancelRequest = Common.Deserialize<HotelCancelRQRS>(pRequest);

                            if (string.IsNullOrEmpty(CancelRequest.GeneralInfo.RequestedCurrency))
                                CancelRequest.GeneralInfo.RequestedCurrency = "GBP";
                            CancelRequest.Agent = Helper.CheckAuthentication(CancelRequest.GeneralInfo.UserName, CancelRequest.GeneralInfo.Password);
                            Audit.SaveClient(CancelRequest.TraceId, pRequest, "CancelRQ");
                            // Unlike search, a credential failure here returns an error tagged
                            // with the default Guid rather than the request's TraceId, and the
                            // error is still written as the cancel response.
                            if (CancelRequest.Agent != null)
                                result = Cancel(CancelRequest);
                            else
                            {
                                result = Helper.SerializeError("Credentials Not Matched", default(System.Guid).ToString());
                            }
                            Audit.SaveClient(CancelRequest.TraceId, result, "CancelRS");

                            break;
                        case "GetHotelCityRQ":
                            GetHotelCityRQ cityRequest = Common.Deserialize<GetHotelCityRQ>(pRequest);
                            // The supplier mapping is looked up only for an authenticated agent,
                            // since it needs Agent.AgentId.
                            cityRequest.Agent = Helper.CheckAuthentication(cityRequest.GeneralInfo.UserName, cityRequest.GeneralInfo.Password);

                            if (cityRequest.Agent == null)
                            {
                                Audit.Add(guid, EventType.Exception.ToString(), "Invalid Credential", "Request:-" + pRequest);
                                result = Helper.SerializeError("Invalid Credential.", guid);

                            }
                            else
                            {
                                cityRequest.AgentSupplierMapping = Helper.GetAgentSupplierMapping(cityRequest.Agent.AgentId);
                                result = GetCityDetail(cityRequest);
                            }
                            break;
                        case "Delete":
                            // Cache clearing runs without a credential check. If the Delete/Type
                            // node is missing, SelectSingleNode returns null, the InnerText access
                            // throws, and the general catch returns the error.
                            result = DeleteSupplierFiles(xmlDoc.SelectSingleNode("Delete/Type").InnerText);
                            break;
                        case "GetHotelLandmarkRQ":
                            CityDetail landMark = new CityDetail();
                            result = landMark.GetLandmarks();
                            break;
                        case "HotelList":
                            HotelCity cityHotel = new HotelCity();
                            // Passes the document's whole text content, so the request is expected
                            // to hold a single text value rather than structured children.
                            result = cityHotel.GetHotelList(xmlDoc.InnerText);
                            break;
                        case "GetSupplierList":
                            SupplierList supplierList = new SupplierList();
                            result = supplierList.GetSupplier();
                            break;
                        case "GetSupplierIdBySourceId":
                            GetSupplierIdBySourceId supplierSourceIdRequest = Common.Deserialize<GetSupplierIdBySourceId>(pRequest);
                            // The SourceId is cast to the HotelSource1 enum and its name is
                            // compared with the upper-cased SupplierCode. With no matching mapping
                            // FirstOrDefault yields null, reading SupplierId throws, and the
                            // caller gets an error response instead of an id.
                            result = Helper.GetAgentSupplierMapping(supplierSourceIdRequest.AgentId).Where(x => x.SupplierCode.ToUpper() == ((HotelSource1)supplierSourceIdRequest.SourceId).ToString()).FirstOrDefault().SupplierId.ToString();
                            break;
                    }
                }
                catch (XmlException xmlEx)
                {
                    Audit.Add(guid, EventType.Exception.ToString(), "Exception while deserilize request", xmlEx.ToString() + " | Request:- " + pRequest);
                    result = Helper.SerializeError(xmlEx.Message, guid);
                }
                catch (Exception ex)
                {
                    Audit.Add(guid, EventType.Exception.ToString(), "Exception while deserilize request", ex.ToString() + " | Request:- " + pRequest);
                    result = Helper.SerializeError(ex.Message, guid);
                }
            }
            else
            {

                Audit.Add(default(System.Guid).ToString(), EventType.Exception.ToString(), "Request is blank", "");
                result = Helper.SerializeError("Request is blank", default(System.Guid).ToString());
            }
            return result;
        }

        /// <summary>
        /// Enriches a validated search request with city data, currency, supplier mapping, markup
        /// and rates, then returns the coordinator's XML. Any exception becomes an error response,
        /// and a response audit entry is written unless the city load fails.
        /// </summary>
        private string Search(HotelBookingEngine.HotelSearchRQ pRequest)
        {
            string result = string.Empty;
            try
            {
                Stopwatch timer1 = new Stopwatch();
                // HttpContext.Current is tied to the request thread; storing it on the request
                // lets code that receives the request object reach it from other threads.
                pRequest.context = System.Web.HttpContext.Current;

                // EchoToken "SEARCH", in any letter case, logs search events; any other value logs
                // price events. The same test picks the response event at the end.
                Core.Audit.Add(pRequest.TraceId, pRequest.EchoToken.ToUpper() == "SEARCH" ? EventType.SearchRequest.ToString() : EventType.PriceRequest.ToString(), pRequest.EchoToken.ToUpper() == "SEARCH" ? "SearchRequest" : "PriceRequest", Common.Serialize(pRequest));

                // ValidateSearchRequest already rejects non-positive city ids, so requests coming
                // through ProcessRequest do not take this branch.
                if (pRequest.Request.HotelCity.GTCityId <= 0)
                {
                    Core.Audit.Add(pRequest.TraceId, EventType.Exception.ToString(), "Exception while validating HotelCityCode", "Request:- " + Common.Serialize(pRequest));
                    result = Helper.SerializeError("CityId is blank. Please provide cityId.", pRequest.TraceId);
                }
                else
                {
                    #region Hotel City Info
                    // A failed city load returns at once, so neither the coordinator call nor the
                    // closing response audit entry runs for that request.
                    try
                    {
                        HotelCity cityResult = new HotelCity();
                        timer1.Start();
                        // The hotel id argument is derived from HotelRef.HotelId. "456" gives 456.
                        // A piped id counts only for PRICE requests: "123|abc" gives 123, "|abc"
                        // gives 0 because the empty first part becomes "0", and any piped id in a
                        // SEARCH request gives 0. A missing HotelRef or empty HotelId also gives
                        // 0. The loaded city replaces the request's HotelCity.
                        pRequest.Request.HotelCity = cityResult.Load(pRequest.Request.HotelCity.GTCityId,
                            pRequest.Request.HotelCity.DestinationId, (pRequest.Request.HotelRef != null && !string.IsNullOrEmpty(pRequest.Request.HotelRef.HotelId)) ? (pRequest.Request.HotelRef.HotelId.Contains('|') ? pRequest.EchoToken.ToUpper() == "PRICE" ? Convert.ToInt32(pRequest.Request.HotelRef.HotelId.Split('|')[0] == "" ? "0" : pRequest.Request.HotelRef.HotelId.Split('|')[0]) : 0 : Convert.ToInt32(pRequest.Request.HotelRef.HotelId)) : 0, "");
                        timer1.Stop();
                        Audit.SaveClient(pRequest.TraceId + "_Timer", "city Load " + timer1.ElapsedMilliseconds.ToString(), pRequest.TraceId);
                    }
                    catch (Exception ex)
                    {
                        Core.Audit.Add(pRequest.TraceId, EventType.Exception.ToString(), "Exception while loading city data", ex.ToString() + " | Request:-" + Common.Serialize(pRequest));
                        result = Helper.SerializeError(ex.Message, pRequest.TraceId);
                        return result;
                    }
                    #endregion

                    // The currency is derived from the loaded city's CountryCode, so this step
                    // must come after the city load.
                    if (string.IsNullOrEmpty(pRequest.GeneralInfo.RequestedCurrency))
                        pRequest.GeneralInfo.RequestedCurrency = Helper.GetCurrency(pRequest.Request.HotelCity.CountryCode);

                    timer1.Restart();
                    pRequest.AgentSupplierMapping = Helper.GetAgentSupplierMapping(pRequest.Agent.AgentId);
                    timer1.Stop();
                    Audit.SaveClient(pRequest.TraceId + "_Timer", "AgentSupplierMapping " + timer1.ElapsedMilliseconds.ToString(), pRequest.TraceId);

                    // When a hotel reference names a non-zero SourceId, the mapping is cut to the
                    // supplier whose code equals that source's HotelSource1 name. The EchoToken
                    // test here is case-sensitive, so only an exact "Price" keeps the full
                    // mapping.
                    if (pRequest.Request.HotelRef != null && (!String.IsNullOrEmpty(pRequest.Request.HotelRef.SourceId.ToString()) && pRequest.Request.HotelRef.SourceId != 0) && pRequest.EchoToken != "Price")
                    {
                        pRequest.AgentSupplierMapping = pRequest.AgentSupplierMapping.Where(m => m.SupplierCode == ((HotelBookingEngine.HotelSource1)pRequest.Request.HotelRef.SourceId).ToString()).ToList();
                    }
                    // The setting must be present: a missing key yields null, the Equals call
                    // throws, and the outer catch returns an error.
                    bool restrictedSupplierCheck = ConfigurationManager.AppSettings["IsRestrictedSuppliersCheckEnabled"].Equals("true", StringComparison.OrdinalIgnoreCase);

                    timer1.Restart();
                    // Markup is chosen by the agent's markup level, not by the agent id.
                    pRequest.Markup = Helper.GetMarkup(pRequest.Agent.MarkupLevel);
                    timer1.Stop();
                    Audit.SaveClient(pRequest.TraceId + "_Timer", "Markup " + timer1.ElapsedMilliseconds.ToString(), pRequest.TraceId);

                    timer1.Restart();
                    // Rates are loaded for the requested currency, which is why the currency
                    // default above has to be applied first.
                    pRequest.CurrencyConversion = Helper.GetConversionRate(pRequest.GeneralInfo.RequestedCurrency);
                    timer1.Stop();
                    Audit.SaveClient(pRequest.TraceId + "_Timer", "CurrencyConversion " + timer1.ElapsedMilliseconds.ToString(), pRequest.TraceId);
                }

                // For searches, hotel static data for the city is loaded on a task that is not
                // awaited; the coordinator call starts without waiting for dsHotelData to be
                // assigned.
                if (pRequest.EchoToken.ToUpper() == "SEARCH")
                {
                    Task.Run(() =>
                    {
                        HotelBookingEngine.HotelStaticData fileHotel = new HotelStaticData();
                        fileHotel.GTCityId = pRequest.Request.HotelCity.GTCityId;
                        pRequest.dsHotelData = fileHotel.GetHotelDetailCityWise();
                    });
                }

                #region Coordinator
                Coordinator coordinator = new Coordinator();
                timer1.Restart();
                // The coordinator receives the fully enriched request object and returns the final
                // XML string.
                result = coordinator.ThreadSearch(pRequest);

                timer1.Stop();
                Audit.SaveClient(pRequest.TraceId + "_Timer", "Hotel result " + timer1.ElapsedMilliseconds.ToString(), pRequest.TraceId);

                #endregion
            }
            catch (Exception ex)
            {
                Core.Audit.Add(pRequest.TraceId, EventType.Exception.ToString(), "Exception while hotel search", ex.ToString() + " | Request:-" + Common.Serialize(pRequest));
                result = Helper.SerializeError(ex.Message, pRequest.TraceId);
            }

            // Logged after the catch, so an error result is recorded as the search or price
            // response as well.
            Core.Audit.Add(pRequest.TraceId, pRequest.EchoToken.ToUpper() == "SEARCH" ? EventType.SearchResponse.ToString() : EventType.PriceResponse.ToString(), pRequest.EchoToken.ToUpper() == "SEARCH" ? "SearchResponse" : "PriceResponse", result);
            return result;
        }

        /// <summary>
        /// Derives the supplier source from the room code, enriches the request with the agent's
        /// supplier mapping, markup and rates, and returns the coordinator's rate-check XML. Errors
        /// inside the try become an error response, and the response audit entry is written either
        /// way.
        /// </summary>
        public string CheckRates(CheckRatesRQ checkRequest)
        {

            // SourceId comes from RoomTypeCode: "{" becomes "|", the text is split on "^", the
            // last part is split on "|", and the second-to-last piece is parsed. For "R1^C{12|H":
            // "R1^C|12|H", last part "C|12|H", pieces C, 12, H, so SourceId is 12. This runs
            // before the try, so a malformed code reaches ProcessRequest's catch.
            checkRequest.Accommodation.SourceId = Convert.ToInt32(checkRequest.Accommodation.RoomTypeCode.Replace("{", "|").Split('^')[checkRequest.Accommodation.RoomTypeCode.Replace("{", "|").Split('^').Length - 1].Split('|')[checkRequest.Accommodation.RoomTypeCode.Replace("{", "|").Split('^')[checkRequest.Accommodation.RoomTypeCode.Replace("{", "|").Split('^').Length - 1].Split('|').Length - 2]);
            string result = string.Empty;
            try
            {
                Audit.Add(checkRequest.TraceId, EventType.CheckRateRequest.ToString(), "CheckRateRequest", Common.Serialize(checkRequest));

                // All three lookups read the agent, so a null agent makes this line throw, and the
                // catch below turns that into an error response.
                checkRequest.AgentSupplierMapping = Helper.GetAgentSupplierMapping(checkRequest.Agent.AgentId);
                checkRequest.Markup = Helper.GetMarkup(checkRequest.Agent.MarkupLevel);
                checkRequest.CurrencyConversion = Helper.GetConversionRate(checkRequest.GeneralInfo.RequestedCurrency);

                HotelCoordinator.Coordinator coord = new HotelCoordinator.Coordinator();
                result = coord.CheckRates(checkRequest);
            }
            catch (Exception ex)
            {
                Core.Audit.Add(checkRequest.TraceId, EventType.Exception.ToString(), "exception while hotel booking", ex.ToString() + " | Request:-" + Common.Serialize(checkRequest));
                result = Helper.SerializeError(ex.Message, checkRequest.TraceId);
            }
            Core.Audit.Add(checkRequest.TraceId, EventType.CheckRateResponse.ToString(), "CheckRateResponse", result);

            return result;
        }

        /// <summary>
        /// Books a room: checks agent rights, creates or reuses the hub booking, books with the
        /// supplier (or returns a canned demo reply), then records the supplier reference, the hold
        /// booking or a hub cancellation. Only service faults are caught here; other exceptions
        /// propagate to ProcessRequest.
        /// </summary>
        public string Book(HotelBookRQ BookRequest)
        {

            // The source id parse differs from CheckRates: there is no "^" step, the whole code is
            // split on "|" and the second-to-last piece is used. For "A|B^C|9|Z" the pieces are A,
            // B^C, 9, Z, so SourceId is 9. SaveBooking and IUHoldBooking read the cached room data
            // under this source's name.
            BookRequest.Accommodation.SourceId = Convert.ToInt32(BookRequest.Accommodation.RoomTypeCode.Replace("{", "|").Split('|')[BookRequest.Accommodation.RoomTypeCode.Replace("{", "|").Split('|').Length - 2]);

            string result = string.Empty;
            string FileBookingId = string.Empty;

            try
            {
                // Agents without booking rights get an error before any mapping, hub or supplier
                // call is made.
                if (BookRequest.Agent.IsAllowBooking)
                {


                    BookRequest.AgentSupplierMapping = Helper.GetAgentSupplierMapping(BookRequest.Agent.AgentId);
                    BookRequest.Markup = Helper.GetMarkup(BookRequest.Agent.MarkupLevel);

                    Audit.Add(BookRequest.TraceId, EventType.BookRequest.ToString(), "BookRequest", "Request:-" + Common.Serialize(BookRequest));
                    BookRequest.CurrencyConversion = Helper.GetConversionRate(BookRequest.GeneralInfo.RequestedCurrency);


                    // A normal booking first creates the hub booking through SaveBooking; a hold
                    // booking reuses the FileBookingId the caller already holds.
                    if (!BookRequest.Accommodation.IsHoldBooking)
                        FileBookingId = SaveBooking(BookRequest);
                    else
                        FileBookingId = BookRequest.FileBookingId;

                    // "NOTALLOWED" is the marker SaveBooking returns when the
                    // cancellation-deadline and credit rules refuse the booking.
                    if (FileBookingId != "NOTALLOWED")
                    {
                        // A usable id is non-empty, does not contain "error", is longer than one
                        // character, and the request's FileBookingId has no letters. "12345"
                        // passes; "ERROR" from SaveBooking fails. After SaveBooking both ids hold
                        // the same value, since SaveBooking returns the request's field.
                        if (!string.IsNullOrEmpty(FileBookingId) && !FileBookingId.ToLower().Contains("error") && FileBookingId.Length > 1 && !(Regex.Matches(BookRequest.FileBookingId, "[a-zA-Z]").Count > 0))
                        {
                            BookRequest.FileBookingId = FileBookingId;
                            HotelCoordinator.Coordinator coord = new HotelCoordinator.Coordinator();
                            // One fixed demo credential pair gets a canned success response
                            // without calling the supplier; every other account books through the
                            // coordinator.
                            if (BookRequest.GeneralInfo.UserName == "Demo" && BookRequest.GeneralInfo.Password == "008")
                            {
                                result = "<HotelBookRS> " +
                                      "  <FileBookingId>" + FileBookingId + "</FileBookingId> " +
                                      "  <Status>Success</Status> " +
                                      "  <ImportantInfo /> " +
                                      "  <SupplierRef>Test-148-1946844</SupplierRef> " +
                                      "</HotelBookRS>";
                            }
                            else
                            {
                                //Live Mode Else Part
                                result = coord.Book(BookRequest);
                            }

                            HotelBookRS BookResponse = new HotelBookRS();
                            // Any reply that is not a HotelBookRS is replaced by a Fail response
                            // carrying the hub id and requested currency, so the steps below
                            // always have a BookResponse to read.
                            if (!result.Contains("HotelBookRS"))
                            {
                                BookResponse.Currency = BookRequest.GeneralInfo.RequestedCurrency;
                                BookResponse.FileBookingId = FileBookingId;
                                BookResponse.Status = "Fail";
                                result = Common.Serialize(BookResponse);
                            }
                            else
                                BookResponse = Common.Deserialize<HotelBookRS>(result);

                            // One plain-text entry per booking holds both ids and the serialized
                            // request and response, whatever the outcome.
                            Audit.BookingLog(DateTime.Now.ToString() + Environment.NewLine + "FileBookingId=" + BookRequest.FileBookingId + Environment.NewLine + "BookingId=" + BookRequest.BookingId + Environment.NewLine + "BookingRQ=" + Common.Serialize(BookRequest) + Environment.NewLine + "BookingRS=" + Common.Serialize(BookResponse) + Environment.NewLine);
                            if (!BookRequest.Accommodation.IsHoldBooking)
                                BookingConfirmation(BookRequest, BookResponse);
                            MyHubServiceClient myHubService = new MyHubServiceClient();

                            // A supplier reference means the supplier accepted the booking;
                            // without one, the hub booking created earlier is cancelled so it is
                            // not left open.
                            if (!string.IsNullOrEmpty(BookResponse.SupplierRef))
                            {
                                if (!BookRequest.Accommodation.IsHoldBooking)
                                    myHubService.UpdateSupplierReference("<hub-username>", "<hub-password>", FileBookingId.Split(',')[0], BookRequest.BookingId, BookRequest.Accommodation.SourceId.ToString() + "^" + ((HotelBookingEngine.HotelSource)BookRequest.Accommodation.SourceId).ToString() + "^" + BookResponse.SupplierRef, false);
                                else
                                {
                                    // Hold bookings are recorded as hold entries instead, and the
                                    // response is serialized again because IUHoldBooking may
                                    // replace its FileBookingId and Status.
                                    IUHoldBooking(BookRequest, ref BookResponse);
                                    result = Common.Serialize(BookResponse);
                                }
                            }
                            else
                            {
                                myHubService.CancelBooking("<hub-username>", "<hub-password>", BookRequest.FileBookingId);
                            }
                        }
                        else
                            result = Helper.SerializeError("Unable to Get FileBookingId From DB", BookRequest.TraceId);
                    }
                    else
                        result = Helper.SerializeError("Sorry! This booking cannot be processed as it is under cancellation and your account do not have sufficient rights.", BookRequest.TraceId);

                }
                else
                    result = Helper.SerializeError("Sorry! This booking cannot be processed because your account do not have sufficient rights.", BookRequest.TraceId);
            }
            catch (System.ServiceModel.FaultException faultEx)
            {
                Core.Audit.Add(BookRequest.TraceId, EventType.Exception.ToString(), "exception while hotel booking", faultEx.ToString() + " | Request:-" + Common.Serialize(BookRequest));
                result = Helper.SerializeError(faultEx.Message, BookRequest.TraceId);
            }
            Core.Audit.Add(BookRequest.TraceId, EventType.BookResponse.ToString(), "BookResponse", "Response:-" + result);
            return result;
        }
        /// <summary>
        /// Cancelling or amending booking
        /// </summary>
        /// <param name="CancelRequest"></param>
        /// <returns></returns>
        public string Cancel(HotelCancelRQRS CancelRequest)
        {
            string result = "Fail";
            try
            {
                // Status starts as "Fail" and changes only after both the supplier and the hub
                // report success, so every early exit reports failure.
                CancelRequest.CancelStatus = "Fail";
                // A missing TraceId gets a new guid so the request, response and exception entries
                // for this cancellation share one key.
                CancelRequest.TraceId = !string.IsNullOrEmpty(CancelRequest.TraceId) ? CancelRequest.TraceId : System.Guid.NewGuid().ToString();
                Audit.Add(CancelRequest.TraceId, EventType.CancelRequest.ToString(), "CancelRequest", Common.Serialize(CancelRequest));

                CancelRequest.AgentSupplierMapping = Helper.GetAgentSupplierMapping(CancelRequest.Agent.AgentId);

                MyHubServiceClient myHubService = new MyHubServiceClient();
                // IsHoldBooking is a string here; only "true" in any letter case takes the hold
                // path.
                if (!string.IsNullOrEmpty(CancelRequest.IsHoldBooking) && CancelRequest.IsHoldBooking.ToLower() == "true")
                {
                    if (CancelRequest != null && CancelRequest.SupplierRef != null)
                    {
                        // The reference was written by IUHoldBooking as
                        // "SourceId^SourceName^SupplierRef"; part 2 becomes the bare supplier
                        // reference and part 0 the source id. A value with fewer than three parts
                        // throws, and the catch reports a technical error.
                        var strArray = CancelRequest.SupplierRef.Split('^');

                        CancelRequest.SupplierRef = strArray[2];
                        CancelRequest.SourceId = Convert.ToInt16(strArray[0]);
                        // A zero source or empty reference ends the method without an ErrorMsg,
                        // with CancelStatus still "Fail".
                        if (CancelRequest.SourceId > 0 && !string.IsNullOrEmpty(CancelRequest.SupplierRef))
                        {
                            HotelCoordinator.Coordinator coord = new HotelCoordinator.Coordinator();
                            result = coord.Cancel(CancelRequest);

                            Audit.Add(CancelRequest.TraceId, EventType.CancelResponse.ToString(), "CancelResponse", result);

                            // Supplier success is detected by text: "confirmed", "success" or
                            // "cancelled" anywhere in the reply, in any letter case. Anything else
                            // is copied into ErrorMsg.
                            if (!string.IsNullOrEmpty(result) && (result.ToLower().Contains("confirmed") || result.ToLower().Contains("success") || result.ToLower().Contains("cancelled")))
                            {
                                Handler.MyHubService.HoldBooking holdBooking = new Handler.MyHubService.HoldBooking();
                                // Check 'd' marks the hold entry for removal; IUHoldBooking uses
                                // 'i' to insert it.
                                holdBooking.Check = 'd';
                                holdBooking.HoldBookingId = CancelRequest.HoldBookingId;
                                result = myHubService.UpdateHoldBooking("<hub-username>", "<hub-password>", holdBooking);
                                // The hub's reply replaces result, so only a reply containing
                                // "success" marks the cancellation done and sends the email. If
                                // the email call throws, the catch sets a technical-error message
                                // while CancelStatus is already "Success".
                                if (result.ToLower().Contains("success"))
                                {
                                    CancelRequest.CancelStatus = "Success";
                                    CancelConfirmation(CancelRequest);
                                }
                                else
                                    CancelRequest.ErrorMsg = result;
                            }
                            else
                                CancelRequest.ErrorMsg = result;
                        }
                    }
                    else
                    {
                        CancelRequest.ErrorMsg = "This booking has to be cancelled manually, please contact your account manager or customerservices@agency.example";
                    }
                }
                else
                {
                    // For normal bookings the supplier reference is fetched from the hub by
                    // FileBookingId rather than taken from the request.
                    string supplierRef = myHubService.GetSupplierReference("<hub-username>", "<hub-password>", CancelRequest.FileBookingId, "Accommodation");

                    XmlDocument doc = new XmlDocument();
                    // Escapes every ampersand that does not begin a known entity or numeric
                    // character reference, so "A & B" becomes "A &amp; B" while "&amp;" and
                    // "&#38;" stay unchanged, letting LoadXml accept the hub's text.
                    doc.LoadXml(Regex.Replace(supplierRef, "&(?!(amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);)", "&amp;"));
                    // The hub reply must not mention "failure" and must hold a non-empty
                    // Root/APIReferenceNo; otherwise the booking is flagged for manual
                    // cancellation.
                    if (doc != null && !supplierRef.ToLower().Contains("failure") && doc.SelectSingleNode("Root/APIReferenceNo") != null && !string.IsNullOrEmpty(doc.SelectSingleNode("Root/APIReferenceNo").InnerText))
                    {
                        // The reference has the "SourceId^SourceName^SupplierRef" form that Book
                        // sent to UpdateSupplierReference.
                        var strArray = doc.SelectSingleNode("Root/APIReferenceNo").InnerText.Split('^');
                        CancelRequest.SupplierRef = strArray[2];
                        CancelRequest.SourceId = Convert.ToInt16(strArray[0]);
                        if (CancelRequest.SourceId > 0 && !string.IsNullOrEmpty(CancelRequest.SupplierRef))
                        {
                            HotelCoordinator.Coordinator coord = new HotelCoordinator.Coordinator();
                            // The demo credential pair gets a canned success reply, which then
                            // takes the same hub cancellation path as a live reply.
                            if (CancelRequest.GeneralInfo.UserName == "Demo" && CancelRequest.GeneralInfo.Password == "008")
                            {
                                result = "<HotelCancelRQRS  TraceId='" + CancelRequest.TraceId + "'> " +
                                        "        <GeneralInfo UserName='Demo' Password='008' RequestedCurrency='GBP' MarkupValue='0' MarkupPercentage='0' /> " +
                                        "        <FileBookingId>" + CancelRequest.FileBookingId + "</FileBookingId> " +
                                        "        <HoldBookingId>0</HoldBookingId> " +
                                        "        <BookingId>0</BookingId> " +
                                        "        <UserId>0</UserId> " +
                                        "        <SupplierRef>" + CancelRequest.SupplierRef + "</SupplierRef> " +
                                        "        <SourceId>8</SourceId> " +
                                        "        <CancelId>0</CancelId> " +
                                        "        <CancelStatus>Success</CancelStatus> " +
                                        "        </HotelCancelRQRS>       ";
                            }
                            else
                            {
                                //Live Mode Else Part
                                result = coord.Cancel(CancelRequest);
                            }

                            Audit.Add(CancelRequest.TraceId, EventType.CancelResponse.ToString(), "CancelResponse", result);

                            if (!string.IsNullOrEmpty(result) && (result.ToLower().Contains("confirmed") || result.ToLower().Contains("success") || result.ToLower().Contains("cancelled")))
                            {
                                // The hub booking is cancelled only after the supplier confirms,
                                // and the hub's reply decides the final status.
                                result = myHubService.CancelBooking("<hub-username>", "<hub-password>", CancelRequest.FileBookingId);
                                if (result.ToLower().Contains("success"))
                                {
                                    CancelRequest.CancelStatus = "Success";
                                    CancelConfirmation(CancelRequest);
                                }
                                else
                                    CancelRequest.ErrorMsg = result;
                            }
                            else
                                CancelRequest.ErrorMsg = result;
                        }
                    }
                    else
                    {
                        CancelRequest.ErrorMsg = "This booking has to be cancelled manually, please contact your account manager or customerservices@agency.example";
                    }
                }
            }
            catch (Exception ex)
            {
                CancelRequest.ErrorMsg = "Booking Cannot Be Cancelled Due To Some Technical Error";
                Core.Audit.Add(CancelRequest.TraceId, EventType.Exception.ToString(), "exception while hotel booking", ex.ToString() + " | Request:-" + Common.Serialize(CancelRequest));
                result = Handler.Helper.SerializeError(ex.Message, CancelRequest.TraceId);
            }

            return Common.Serialize(CancelRequest);
        }

        /// <summary>
        /// Wraps the city lookup so that any exception becomes an error response tagged with the
        /// request's TraceId.
        /// </summary>
        public string GetCityDetail(HotelBookingEngine.GetHotelCityRQ pCityRequest)
        {
            string result = string.Empty;
            try
            {
                CityDetail cityListResult = new CityDetail();
                result = cityListResult.GetCityDetail(pCityRequest);
            }
            catch (Exception ex)
            {
                Audit.Add(pCityRequest.TraceId, EventType.Exception.ToString(), "exception while hotel booking", ex.ToString() + " | Request:-" + pCityRequest);
                result = Helper.SerializeError(ex.Message, pCityRequest.TraceId);
            }
            return result;
        }

        /// <summary>
        /// Returns false with a message in pMessage for the first failed rule; a valid request
        /// returns true and leaves pMessage untouched. The PRICE check runs after the chain and can
        /// overwrite its message.
        /// </summary>
        private bool ValidateSearchRequest(HotelBookingEngine.HotelSearchRQ pRequest, ref string pMessage)
        {
            bool result = true;
            HotelBookingEngine.Request req = null;

            // A missing request, inner request or HotelCity ends validation at once, since the
            // checks below would dereference them.
            if (pRequest != null && pRequest.Request != null && pRequest.Request.HotelCity != null)
                req = pRequest.Request;
            else
            {
                result = false;
                pMessage = "Request is not completed.Please provide complete request parameter.";
            }

            if (req == null)
                return result;

            // Only the first failing check in this chain sets the message; the order decides which
            // problem the caller is told about.
            if (pRequest.Request.HotelCity.GTCityId <= 0)
            {
                result = false;
                pMessage = "HotelCityCode must be greater then 0.";
            }
            else if (req.StayDateRange == null)
            {

                result = false;
                pMessage = "Please provide check in and check out dates.";
            }
            else if (req.StayDateRange.Start.Date < DateTime.Now.Date)
            {
                result = false;
                pMessage = "Check in date must be greater then today.";
            }
            else if (req.StayDateRange.End.Date < DateTime.Now.Date)
            {
                result = false;
                pMessage = "Check out date must be greater then today.";
            }
            else if (req.Rooms == null || req.Rooms.Length == 0)
            {
                result = false;
                pMessage = "Room detail is not provided.";
            }

            // Price requests also need a hotel id, because Search derives the hotel to load from
            // HotelRef.HotelId; a null EchoToken would throw here.
            if (pRequest.EchoToken.ToUpper() == "PRICE")
            {
                if (req.HotelRef == null || string.IsNullOrEmpty(req.HotelRef.HotelId))
                {
                    result = false;
                    pMessage = "Hotel code is missing";
                }
            }

            return result;
        }


        /// <summary>
        /// Builds the hub booking from the request and the cached room response, prices it, decides
        /// whether the cancellation rules allow it, and books it in the hub. Returns the new
        /// FileBookingId, "ERROR", "NOTALLOWED", or the caller's id unchanged when no cached room
        /// data exists.
        /// </summary>
        private string SaveBooking(HotelBookRQ BookRequest)
        {
            // The room response cached for this trace id and supplier source is the source of the
            // hotel details, cancellation policy and encoded supplier price.
            string result = Audit.FetchHotelXml("Rooms/ParseRS_" + BookRequest.TraceId + "_" + ((HotelBookingEngine.HotelSource)BookRequest.Accommodation.SourceId).ToString(), "");

            if (!string.IsNullOrEmpty(result))
            {
                HotelRoomRS Room = Common.Deserialize<HotelRoomRS>(result);

                decimal Markup = 0;

                // The first markup entry's percentage is used only when it is non-zero and the
                // agent is not the one excluded by id; otherwise markup stays 0.
                if (BookRequest.Markup != null && BookRequest.Markup.Count > 0 && BookRequest.Markup[0].MarkupPercentage != 0 && BookRequest.Agent.AgentId != 1083)
                    Markup = BookRequest.Markup[0].MarkupPercentage;

                MyHubServiceClient myHubService = new MyHubServiceClient();

                Handler.MyHubService.MHLInfo mInfo = new Handler.MyHubService.MHLInfo();
                // The hub booking details are filled only when MHLInfo is sent; otherwise an empty
                // info object goes to the hub.
                if (BookRequest.MHLInfo != null)
                {
                    // Any non-empty FileBookingId is carried over to the hub; ids containing
                    // letters are cleared again before BookHotel is called.
                    if (!string.IsNullOrEmpty(BookRequest.FileBookingId) || (!string.IsNullOrEmpty(BookRequest.FileBookingId) && Regex.Matches(BookRequest.FileBookingId, "[a-zA-Z]").Count > 0))
                        mInfo.FileBookingId = BookRequest.FileBookingId;
                    else
                        mInfo.FileBookingId = null;
                    mInfo.Address = BookRequest.MHLInfo.Address;
                    mInfo.AgencyId = BookRequest.Agent.AgencyId;
                    mInfo.AgentId = Convert.ToInt32(BookRequest.Agent.AgentId);
                    mInfo.CityCode = BookRequest.MHLInfo.CityCode;
                    mInfo.DirectClientId = BookRequest.MHLInfo.DirectClientId;
                    mInfo.EmailId = BookRequest.MHLInfo.EmailId;
                    mInfo.FirstName = BookRequest.MHLInfo.FirstName;
                    mInfo.LastName = BookRequest.MHLInfo.LastName;
                    mInfo.PaymentResponse = BookRequest.MHLInfo.PaymentResponse;
                    mInfo.PaymentStatusId = BookRequest.MHLInfo.PaymentStatusId;
                    mInfo.PhoneNo = BookRequest.MHLInfo.PhoneNo;
                    // Nationality comes from GeneralInfo.ClientCountry, not from MHLInfo.
                    mInfo.NationalityOfPax = BookRequest.GeneralInfo.ClientCountry;
                    mInfo.PostCode = BookRequest.MHLInfo.PostCode;
                    mInfo.SalesPersonId = BookRequest.MHLInfo.SalesPersonId;
                    mInfo.SalesSourceId = BookRequest.MHLInfo.SalesSourceId;
                    mInfo.SupportNo = BookRequest.MHLInfo.SupportNo;
                    mInfo.Title = BookRequest.MHLInfo.Title;
                }

                Handler.MyHubService.Hotel hotel = new Handler.MyHubService.Hotel();
                hotel.CheckIn = BookRequest.StayDateRange.Start;
                hotel.CheckOut = BookRequest.StayDateRange.End;

                hotel.Rooms = new Handler.MyHubService.Rooms[BookRequest.Rooms.Count()];
                // A zero CountryCode_MoneyReceive is replaced by the fixed default 75.
                if (!string.IsNullOrEmpty(BookRequest.CountryCode_MoneyReceive.ToString()) && BookRequest.CountryCode_MoneyReceive != 0)
                {
                    hotel.CountryCode_MoneyReceive = BookRequest.CountryCode_MoneyReceive;
                }
                else
                {
                    hotel.CountryCode_MoneyReceive = 75;
                }

                // One hub room per requested room, in the same order; the guest name uses the
                // room's first adult, so each room needs at least one adult.
                for (int i = 0; i <= BookRequest.Rooms.Count() - 1; i++)
                {
                    hotel.Rooms[i] = new Handler.MyHubService.Rooms();
                    hotel.Rooms[i].Adults = BookRequest.Rooms[i].TotalAdult;
                    hotel.Rooms[i].Children = BookRequest.Rooms[i].TotalChild;
                    hotel.Rooms[i].RoomType = BookRequest.Rooms[i].RoomType;
                    hotel.Rooms[i].BoardBasis = BookRequest.Rooms[i].BoardBasis;
                    hotel.Rooms[i].GuestName = BookRequest.Rooms[i].Adults[0].Title + " " + BookRequest.Rooms[i].Adults[0].FirstName + " " + BookRequest.Rooms[i].Adults[0].LastName;
                }

                // A cached room type matches when its code equals the requested one, or when,
                // after removing every occurrence of the text before the first "^" of each code's
                // last "|" segment, the cached code contains the requested one. For "D|K^1" and
                // "D|M^1", removing K and M leaves "D|^1" for both, so they match.
                RoomsType roomType = Room.RoomTypes.Where(r => r.RoomTypeCode == BookRequest.Accommodation.RoomTypeCode || r.RoomTypeCode.Replace(r.RoomTypeCode.Split('|')[r.RoomTypeCode.Split('|').Length - 1].Split('^')[0], "").Contains(BookRequest.Accommodation.RoomTypeCode.Replace(BookRequest.Accommodation.RoomTypeCode.Split('|')[BookRequest.Accommodation.RoomTypeCode.Split('|').Length - 1].Split('^')[0], ""))).FirstOrDefault();

                // The sales amount starts as the price the client was quoted; INR and PKR bookings
                // replace it below.
                hotel.SalesAmount = BookRequest.Accommodation.TotalPrice;
                hotel.SalesCurrency = BookRequest.GeneralInfo.RequestedCurrency;
                hotel._phoneNo1 = Room.PhoneNo;
                hotel.PostCode = Room.PostCode;
                hotel._cityName = Room.CityName;
                // The country name is lower-cased and "sri lanka" is written as one word for the
                // hub.
                hotel.CountryName = Room.CountryName.ToLower().Replace("sri lanka", "srilanka");
                hotel._address = Room.Address;
                hotel._fax = Room.FaxNo;
                hotel._hotelName = Room.HotelName;
                // As in ProcessRequest, the supplier id is the mapping whose upper-cased code
                // equals the source's HotelSource1 name; no match makes this line throw.
                hotel.SupplierId = BookRequest.AgentSupplierMapping.Where(x => x.SupplierCode.ToUpper() == ((HotelBookingEngine.HotelSource1)BookRequest.Accommodation.SourceId).ToString()).FirstOrDefault().SupplierId;
                // The supplier name is parsed from the second-to-last "|" piece of the room code,
                // without the "{" replacement used for SourceId.
                hotel.SupplierName = ((HotelBookingEngine.HotelSource)Convert.ToInt32(BookRequest.Accommodation.RoomTypeCode.Split('|')[BookRequest.Accommodation.RoomTypeCode.Split('|').Length - 2])).ToString();
                hotel.CheckInTime = Room.CheckInTime == null ? "02:00PM" : Room.CheckInTime;
                hotel.CheckOutTime = Room.CheckOutTime == null ? "10:00AM" : Room.CheckOutTime;
                // The policy is read from the matched room type, so a room code with no match
                // makes this line throw.
                CancelPenaltiesType penalties = roomType.CancelPolicies;

                // True unless the first penalty check below clears it; with no policy it stays
                // true and the booking needs one of the other conditions to proceed.
                bool nonrefundable = true;

                // Defaults to now, so a policy-free room with no usable decoded date counts as
                // already inside its cancellation window.
                hotel.AgentMinCnxDate = DateTime.Now;  // default value

                // The last "|" segment of the matched room code is decoded and split on "|": part
                // 0 is the supplier amount, part 1 the supplier currency, and part 2, when
                // present, the supplier's cancellation date.
                var roomDecode = HotelBookingEngine.EncryptDecryptData.Decode(roomType.RoomTypeCode.Split('|')[roomType.RoomTypeCode.Split('|').Length - 1]).Split('|');
                hotel.SupplierAmount = Convert.ToDecimal(roomDecode[0]);
                hotel.SupplierCurrency = roomDecode.Length > 1 ? roomDecode[1] : "";
                decimal conversionfactor = 1;
                // The rate is used only when the currencies differ. A supplier amount of 100 with
                // factor 1.2 gives a cost of 120.00 in the sales currency; equal currencies keep a
                // factor of 1.
                if (BookRequest.GeneralInfo.RequestedCurrency.ToUpper() != hotel.SupplierCurrency.ToUpper())
                    conversionfactor = BookRequest.CurrencyConversion.Where(x => x.FromCurrency == hotel.SupplierCurrency.ToUpper()).FirstOrDefault().CurrentConversionFactor;
                hotel.CostAmountInSalesCurrency = Math.Round((hotel.SupplierAmount * conversionfactor), 2);

                // For INR and PKR the sale stays in the supplier currency: amount 100 with 10%
                // markup gives a sales amount of 110.00 and a cost of 100.00.
                if (BookRequest.GeneralInfo.RequestedCurrency.ToUpper() == "INR" || BookRequest.GeneralInfo.RequestedCurrency.ToUpper() == "PKR")
                {
                    hotel.SalesAmount = Math.Round((hotel.SupplierAmount + (hotel.SupplierAmount * Markup / 100)), 2);
                    hotel.SalesCurrency = hotel.SupplierCurrency;
                    hotel.CostAmountInSalesCurrency = Math.Round(hotel.SupplierAmount, 2);
                }


                if (penalties != null)
                {

                    if (roomType.CancelPolicies != null && roomType.CancelPolicies.CancelPenalties != null && roomType.CancelPolicies.CancelPenalties.Count() > 0)
                    {
                        for (int n = 0; n <= roomType.CancelPolicies.CancelPenalties.Count() - 1; n++)
                        {
                            // Fixed-amount penalties get the same markup as the price, so 50 with
                            // 10% becomes 55.00; for INR and PKR the amount is replaced by the
                            // whole sales amount.
                            if (roomType.CancelPolicies.CancelPenalties[n].AmountPercent.BasisType == HotelBookingEngine.AmountPercentTypeBasisType.INDICATIVEAMOUNT)
                            {
                                roomType.CancelPolicies.CancelPenalties[n].AmountPercent.Amount = Math.Round(roomType.CancelPolicies.CancelPenalties[n].AmountPercent.Amount + ((roomType.CancelPolicies.CancelPenalties[n].AmountPercent.Amount * Markup) / 100), 2);

                                if (BookRequest.GeneralInfo.RequestedCurrency.ToUpper() == "PKR"|| BookRequest.GeneralInfo.RequestedCurrency.ToUpper() == "INR")
                                {
                                    roomType.CancelPolicies.CancelPenalties[n].AmountPercent.Amount = Math.Round(hotel.SalesAmount, 2);

                                }
                            }
                        }
                    }
                    // The stored policy text reflects the marked-up amounts, because it is
                    // serialized after the loop.
                    hotel.CancelPolicyRemark = Common.Serialize(roomType.CancelPolicies);
                    // The agent's deadline is the first penalty's start; a booking is
                    // non-refundable when that penalty carries a positive amount, percent or night
                    // count and starts on or before today.
                    hotel.AgentMinCnxDate = Convert.ToDateTime(penalties.CancelPenalties[0].Start);
                    if (penalties.CancelPenalties[0].AmountPercent.BasisType == HotelBookingEngine.AmountPercentTypeBasisType.INDICATIVEAMOUNT && penalties.CancelPenalties[0].AmountPercent.Amount > 0 && hotel.AgentMinCnxDate <= DateTime.Now.Date)
                        nonrefundable = true;
                    else if (penalties.CancelPenalties[0].AmountPercent.BasisType == HotelBookingEngine.AmountPercentTypeBasisType.PERCENT && penalties.CancelPenalties[0].AmountPercent.Percent > 0 && hotel.AgentMinCnxDate <= DateTime.Now.Date)
                        nonrefundable = true;
                    else if (penalties.CancelPenalties[0].AmountPercent.BasisType == HotelBookingEngine.AmountPercentTypeBasisType.NIGHTS && penalties.CancelPenalties[0].AmountPercent.NmbrOfNights > 0 && Convert.ToInt16(penalties.CancelPenalties[0].AmountPercent.NmbrOfNights) > 0 && hotel.AgentMinCnxDate <= DateTime.Now.Date)
                        nonrefundable = true;
                    else
                        nonrefundable = false;
                }
                else
                {
                    try
                    {
                        // With no policy the deadline comes from the decoded supplier date; an
                        // empty or missing part means now, and a date that fails to parse is
                        // logged and leaves the default of now.
                        hotel.AgentMinCnxDate = roomDecode.Length > 2 ? string.IsNullOrEmpty(roomDecode[2]) ? DateTime.Now : Convert.ToDateTime(roomDecode[2]) : DateTime.Now;
                    }
                    catch (Exception ex)
                    {
                        Audit.Add(BookRequest.TraceId, EventType.Exception.ToString(), "exception while fetching hotel cancellation", ex.ToString());
                    }

                }

                hotel.AgencyReference = BookRequest.AgencyBookingRef;

                // The booking goes ahead when the deadline is still ahead, the room is refundable,
                // the agent may book under cancellation, or the credit check passes. The credit
                // check runs last and only when the others fail, and it also sets the agent's
                // IsAPIUser flag.
                if (hotel.AgentMinCnxDate > DateTime.Now || !nonrefundable || BookRequest.Agent.IsAllowBookingUnderCancellation || checkCreditLimit(BookRequest))
                {
                    if (!string.IsNullOrEmpty(BookRequest.FileBookingId) && Regex.Matches(BookRequest.FileBookingId, "[a-zA-Z]").Count > 0)
                    {
                        mInfo.FileBookingId = null;
                    }

                    // The supplier deadline uses the same decoded date rule as the no-policy
                    // branch, but a bad date here throws instead of being logged.
                    hotel.SupplierMinCnxDate = roomDecode.Length > 2 ? string.IsNullOrEmpty(roomDecode[2]) ? DateTime.Now : Convert.ToDateTime(roomDecode[2]) : DateTime.Now;
                    var mhlres = myHubService.BookHotel("<hub-username>", "<hub-password>", mInfo, hotel);
                    // A reply counts as success only when it names FileBookingId and contains
                    // fewer than two spaces, which separates the compact XML reply from error
                    // text.
                    if (mhlres.Contains("FileBookingId") && mhlres.Count(s => s == ' ') < 2)
                    {
                        Audit.Add(BookRequest.TraceId, EventType.BookResponse.ToString(), "MyhubService Response", "UserName:-" + BookRequest.GeneralInfo.UserName + " MhlInfo:-" + Common.Serialize(mInfo) + " Hotel:-" + Common.Serialize(hotel) + " Response:-" + mhlres);

                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(mhlres);
                        BookRequest.FileBookingId = doc.SelectSingleNode("Root/FileBookingId").InnerText;
                        BookRequest.BookingId = doc.SelectSingleNode("Root/BookingId").InnerText;
                    }
                    else
                    {
                        // "ERROR" makes Book reject the id, because Book refuses any id containing
                        // "error".
                        BookRequest.FileBookingId = "ERROR";
                        Audit.Add(BookRequest.TraceId, EventType.Exception.ToString(), "exception while inserting hotel data in database", "UserName:-" + BookRequest.GeneralInfo.UserName + " MhlInfo:-" + Common.Serialize(mInfo) + " Hotel:-" + Common.Serialize(hotel) + " Error:-" + mhlres);
                    }
                }
                else
                    BookRequest.FileBookingId = "NOTALLOWED";
            }
            return BookRequest.FileBookingId;
        }

        /// <summary>
        /// Stores a hold booking in the hub from the cached room data and the supplier's reply. On
        /// success the response's FileBookingId becomes the hold booking id and its Status is taken
        /// from the hub; on failure the reply is logged and the response is left as it was.
        /// </summary>
        private void IUHoldBooking(HotelBookRQ BookRequest, ref HotelBookRS BookResponse)
        {

            string result = Core.Audit.FetchHotelXml("Rooms/ParseRS_" + BookRequest.TraceId + "_" + ((HotelBookingEngine.HotelSource)BookRequest.Accommodation.SourceId).ToString(), "");
            // Without cached room data nothing is recorded and the response is unchanged.
            if (!string.IsNullOrEmpty(result))
            {
                HotelRoomRS Room = Common.Deserialize<HotelRoomRS>(result);
                MyHubServiceClient myHubService = new MyHubServiceClient();
                Handler.MyHubService.HoldBooking HB = new Handler.MyHubService.HoldBooking();
                HB.Amount = BookRequest.Accommodation.TotalPrice;
                HB.BookingRefNo = BookRequest.FileBookingId;
                HB.CityName = Room.CityName;
                // Uses the same room-code matching as SaveBooking, so both pick the same cached
                // room type.
                RoomsType roomType = Room.RoomTypes.Where(r => r.RoomTypeCode == BookRequest.Accommodation.RoomTypeCode || r.RoomTypeCode.Replace(r.RoomTypeCode.Split('|')[r.RoomTypeCode.Split('|').Length - 1].Split('^')[0], "").Contains(BookRequest.Accommodation.RoomTypeCode.Replace(BookRequest.Accommodation.RoomTypeCode.Split('|')[BookRequest.Accommodation.RoomTypeCode.Split('|').Length - 1].Split('^')[0], ""))).FirstOrDefault();
                CancelPenaltiesType penalties = roomType.CancelPolicies;
                if (penalties != null)
                {
                    // Only the first penalty sets the cancellation charge. A percent penalty of 25
                    // on a total of 200 gives 50.00; a one-night penalty on 300 for a three-night
                    // stay gives 100.
                    if (penalties.CancelPenalties[0].AmountPercent.BasisType == HotelBookingEngine.AmountPercentTypeBasisType.INDICATIVEAMOUNT && penalties.CancelPenalties[0].AmountPercent.Amount > 0)
                        HB.CnxAmount = penalties.CancelPenalties[0].AmountPercent.Amount;
                    else if (penalties.CancelPenalties[0].AmountPercent.BasisType == HotelBookingEngine.AmountPercentTypeBasisType.PERCENT && penalties.CancelPenalties[0].AmountPercent.Percent > 0)
                        HB.CnxAmount = Math.Round((BookRequest.Accommodation.TotalPrice * penalties.CancelPenalties[0].AmountPercent.Percent) / 100, 2);
                    else if (penalties.CancelPenalties[0].AmountPercent.BasisType == HotelBookingEngine.AmountPercentTypeBasisType.NIGHTS && penalties.CancelPenalties[0].AmountPercent.NmbrOfNights > 0 && Convert.ToInt16(penalties.CancelPenalties[0].AmountPercent.NmbrOfNights) > 0)
                        HB.CnxAmount = (BookRequest.Accommodation.TotalPrice / BookRequest.StayDateRange.End.Subtract(BookRequest.StayDateRange.Start).Days) * Convert.ToInt16(penalties.CancelPenalties[0].AmountPercent.NmbrOfNights);
                    // The deadline and serialized policy are stored whenever a policy exists, even
                    // if no charge was set above.
                    HB.CnxDeadline = Convert.ToDateTime(penalties.CancelPenalties[0].Start);
                    HB.CnxPolicy = Common.Serialize(penalties);
                }
                HB.CountryName = Room.CountryName;
                HB.Currency = BookRequest.GeneralInfo.RequestedCurrency;
                HB.EndDate = BookRequest.StayDateRange.End;
                // The guest is the first adult of the first room, as in the confirmation email.
                HB.GuestName = BookRequest.Rooms[0].Adults[0].Title + " " + BookRequest.Rooms[0].Adults[0].FirstName + " " + BookRequest.Rooms[0].Adults[0].LastName;
                HB.HoldBy = BookRequest.Accommodation.HoldBy;
                HB.IPAddress = BookRequest.Accommodation.IpAddress;
                HB.Rooms = BookRequest.Rooms.Count();
                HB.ServiceName = Room.HotelName;
                HB.StarRating = Room.StarRating;
                HB.StartDate = BookRequest.StayDateRange.Start;
                HB.SupplierId = BookRequest.AgentSupplierMapping.Where(x => x.SupplierCode.ToUpper() == ((HotelBookingEngine.HotelSource1)BookRequest.Accommodation.SourceId).ToString()).FirstOrDefault().SupplierId;
                HB.SupplierName = ((HotelBookingEngine.HotelSource)BookRequest.Accommodation.SourceId).ToString();
                // The same "SourceId^SourceName^SupplierRef" value fills both fields; Cancel later
                // reads parts 0 and 2 of the reference sent with hold cancellations.
                HB.SupplierRefNo = HB.APIReferenceNo = BookRequest.Accommodation.SourceId.ToString() + "^" + ((HotelBookingEngine.HotelSource)BookRequest.Accommodation.SourceId).ToString() + "^" + BookResponse.SupplierRef;


                // Total guests are adults plus children over all rooms; two rooms of 2+1 and 2+0
                // give 5.
                for (int i = 0; i <= BookRequest.Rooms.Count() - 1; i++)
                {
                    HB.TotalPax += BookRequest.Rooms[i].TotalAdult + BookRequest.Rooms[i].TotalChild;
                }
                HB.Type = "Accommodation";
                // 'i' marks an insert in UpdateHoldBooking, in contrast to the 'd' used by Cancel.
                HB.Check = 'i';
                result = myHubService.UpdateHoldBooking("<hub-username>", "<hub-password>", HB);
                // Success is detected by the HoldBookingId element in the hub's reply.
                if (result.Contains("HoldBookingId"))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(result);
                    BookResponse.FileBookingId = doc.SelectSingleNode("Root/HoldBookingId").InnerText;
                    BookResponse.Status = doc.SelectSingleNode("Root/Status").InnerText;
                }
                else
                    Audit.Add(BookRequest.TraceId, EventType.Exception.ToString(), "exception while inserting hold booking in database", "UserName:-" + BookRequest.GeneralInfo.UserName + " HoldBooking:-" + Common.Serialize(HB) + " Error:-" + result);
            }
        }

        /// <summary>
        /// Clears cached lookups instead of files: "agent", in any letter case, removes cached
        /// credentials and supplier mappings by key prefix, and "markup" clears the cached markup.
        /// Other types change nothing. It returns "File Deleted" in every case, including after a
        /// logged exception.
        /// </summary>
        public static string DeleteSupplierFiles(string Type)
        {

            try
            {

                if (Type.ToLower() == "agent")
                {
                    // Both prefixes are cleared together, so the next request reloads the agent
                    // and the agent's supplier mapping.
                    Core.WCFCache.Current.RemoveAll("Credential_");
                    Core.WCFCache.Current.RemoveAll("AgentSupplierMapping_");
                }
                else if (Type.ToLower() == "markup")
                {
                    Core.WCFCache.Current["Markup"] = null;
                }
            }
            catch (Exception ex)
            {
                // Errors, such as a null Type, are logged under the default Guid since no trace id
                // is available here.
                Core.Audit.Add(default(System.Guid).ToString(), Core.EventType.Exception.ToString(), ex.Message, ex.ToString());
            }
            return "File Deleted";
        }
        /// <summary>
        /// Builds the booking confirmation as an HTML email from the request, the response and the
        /// cached room data, and sends it through the hub. Returns true only when the hub replies
        /// "success"; any exception is logged and gives false.
        /// </summary>
        private bool BookingConfirmation(HotelBookRQ BookingRQ, HotelBookRS BookingRS)
        {

            StringBuilder sb = new StringBuilder();
            // An en-US TextInfo title-cases names, so "john smith" is shown as "John Smith".
            TextInfo textinfo = new CultureInfo("en-US", false).TextInfo;
            try
            {
                string hotelRoom = Core.Audit.FetchHotelXml("Rooms/ParseRS_" + BookingRQ.TraceId + "_" + ((HotelBookingEngine.HotelSource)BookingRQ.Accommodation.SourceId).ToString(), "");

                HotelRoomRS Room = Common.Deserialize<HotelRoomRS>(hotelRoom);
                // The room type is matched on the first "|" segment alone, a looser rule than the
                // booking match; with no match the cancellation section is left out.
                RoomsType roomType = Room.RoomTypes.Where(r => r.RoomTypeCode.Split('|')[0] == BookingRQ.Accommodation.RoomTypeCode.Split('|')[0]).FirstOrDefault();

                sb.Append("<table width='950' cellpadding='0' cellspacing='0' border='0' style='border:1px solid #19499c'>");

                // A "fail" status, in any letter case, adds the on-request notice at the top.
                if (BookingRS.Status.ToLower() == "fail")
                {
                    sb.Append("<tr>");
                    sb.Append("<td style='font-family:Arial, Helvetica, sans-serif;font-weight:bold;font-size:14px;padding:10px;color:#000000;text-align:center'>The Accommodation you have chosen is <b style='color:#cb1e1e'>'On Request'</b> and is <b>not confirmed </b>which means that we will contact the hotel on your behalf and you will receive a reply within 48 hours.If we cannot confirm your request you will not be charged,and we will advise you of a suitable alternative.</td>");
                    sb.Append("</tr>");
                }

                sb.Append("<tr>");
                sb.Append("<td align='left' style='border-bottom: 1px solid #808080'>");
                sb.Append("<table width='100%' cellpadding='2' cellspacing='3' border='0' style='font-family:Arial, Helvetica, sans-serif'>");
                sb.Append("<tr>");
                sb.Append("<td align='left' style='font-weight:bold;font-size:14px;color:#03060d;padding:5px 7px'>Booking ID.:</td>");
                sb.Append("<td align='left' style='font-weight:bold;font-size:14px;color:#1c70b8;padding:5px 7px'>");
                sb.Append(BookingRS.FileBookingId);
                sb.Append("</td>");
                sb.Append("<td align='left' style='font-weight:bold;font-size:12px;color:#03060d;padding:5px 7px'>Booking Date:</td>");
                sb.Append("<td align='left' style='font-weight:normal;font-size:12px;color:#03060d;padding:5px 7px'>");
                sb.Append(DateTime.Now.ToString("dddd,dd MMMM yyyy"));
                sb.Append("</td>");
                sb.Append("<td align='left' style='font-weight:bold;font-size:12px;color:#03060d;padding:5px 7px'>Agency Name:</td>");
                sb.Append("<td align='left' style='font-weight:normal;font-size:12px;color:#03060d;padding:5px 7px'>");
                sb.Append(textinfo.ToTitleCase(BookingRQ.Agent.AgencyName.Trim()));
                sb.Append("</td>");
                sb.Append("<td align='left' style='font-weight:bold;font-size:12px;color:#03060d;padding:5px 7px'>Booked By:</td>");
                sb.Append("<td align='left' style='font-weight:normal;font-size:12px;color:#03060d;padding:5px 7px'>");
                sb.Append(textinfo.ToTitleCase(BookingRQ.Agent.Title.Trim() + " " + BookingRQ.Agent.FirstName.Trim() + " " + BookingRQ.Agent.LastName.Trim()));
                sb.Append("</td>");
                sb.Append("</tr>");
                sb.Append("</table>");
                sb.Append("</td>");
                sb.Append("</tr>");

                sb.Append("<tr>");
                sb.Append("<td align='left' style='border-bottom: 1px solid #808080'>");
                sb.Append("<table width='100%' cellpadding='2' cellspacing='3' border='0'>");
                sb.Append("<tr>");
                sb.Append("<td align='left' colspan='2' style='font-family:Arial, Helvetica, sans-serif;font-weight:bold;font-size:14px;color:#163265;padding:5px 7px'>Client Details");
                sb.Append("</td>");
                sb.Append("</tr>");
                sb.Append("<tr>");
                sb.Append("<td align='left' width='100' style='font-family:Arial, Helvetica, sans-serif;font-weight:bold;font-size:12px;color:#03060d;padding:5px 7px'>Lead Pax:</td>");
                sb.Append("<td align='left' style='font-family:Arial, Helvetica, sans-serif;font-weight:normal;font-size:12px;color:#03060d;padding:5px 7px'>");
                sb.Append(textinfo.ToTitleCase(BookingRQ.Rooms[0].Adults[0].Title + " " + BookingRQ.Rooms[0].Adults[0].FirstName + " " + BookingRQ.Rooms[0].Adults[0].LastName));
                sb.Append("</td>");
                sb.Append("</tr>");
                sb.Append("</table>");
                sb.Append("</td>");
                sb.Append("</tr>");


                sb.Append("<tr>");
                sb.Append("<td align='left' style='border-bottom: 1px solid #808080'>");
                sb.Append("<table width='100%' cellpadding='2' cellspacing='3' border='0'>");
                sb.Append("<tr>");
                sb.Append("<td align='left' colspan='4' style='font-family:Arial, Helvetica, sans-serif;font-weight:bold;font-size:14px;color:#163265;padding:5px 7px'>Accommodation Details</td>");
                sb.Append("</tr>");
                sb.Append("<tr>");
                sb.Append("<td align='left' width='100' style='font-family:Arial, Helvetica, sans-serif;font-weight:bold;font-size:12px;color:#03060d;padding:5px 7px'>Accommodation:</td>");
                sb.Append("<td align='left' width='350' style='font-family:Arial, Helvetica, sans-serif;font-weight:bold;font-size:14px;color:#1c70b8;padding:5px 7px'>");
                sb.Append(textinfo.ToTitleCase(Room.HotelName.Trim()));
                sb.Append("</td>");
                sb.Append("<td align='left' width='50' style='font-family:Arial, Helvetica, sans-serif;font-weight:bold;font-size:12px;color:#03060d;padding:5px 7px'>Address:</td>");
                sb.Append("<td align='left' style='font-family:Arial, Helvetica, sans-serif;font-weight:normal;font-size:12px;color:#03060d;padding:5px 7px'>");
                sb.Append(Room.Address.Trim());
                sb.Append("</td>");
                sb.Append("</tr>");
                sb.Append("<tr>");
                sb.Append("<td align='left' style='font-family:Arial, Helvetica, sans-serif;font-weight:bold;font-size:12px;color:#03060d;padding:5px 7px'>City:</td>");
                sb.Append("<td align='left' style='font-family:Arial, Helvetica, sans-serif;font-weight:normal;font-size:12px;color:#03060d;padding:5px 7px'>");
                sb.Append(textinfo.ToTitleCase(Room.CityName.Trim()));
                sb.Append("</td>");
                sb.Append("<td align='left' style='font-family:Arial, Helvetica, sans-serif;font-weight:bold;font-size:12px;color:#03060d;padding:5px 7px'>Country:</td>");
                sb.Append("<td align='left' style='font-family:Arial, Helvetica, sans-serif;font-weight:normal;font-size:12px;color:#03060d;padding:5px 7px'>");
                sb.Append(textinfo.ToTitleCase(Room.CountryName.Trim()));
                sb.Append("</td>");
                sb.Append("</tr>");
                sb.Append("</table>");
                sb.Append("</td>");
                sb.Append("</tr>");

                sb.Append("<tr>");
                sb.Append("<td align='left' style='border-bottom: 1px solid #808080'>");
                sb.Append("<table width='100%' cellpadding='2' cellspacing='3' border='0' style='font-family:Arial, Helvetica, sans-serif;font-weight:bold;font-size:14px'>");
                sb.Append("<tr>");
                sb.Append("<td align='left' colspan='8' style='font-family:Arial, Helvetica, sans-serif;font-weight:bold;font-size:14px;color:#163265;padding:5px 7px'>Booking Details");
                sb.Append("</td>");
                sb.Append("</tr>");
                sb.Append("<tr>");
                sb.Append("<td align='left' width='130' style='color:#03060d;padding:5px 7px'>Check-in Date:</td>");
                sb.Append("<td align='left' width='100' style='color:#1c70b8'>");
                sb.Append(BookingRQ.StayDateRange.Start.ToString("dd/MM/yyyy"));
                sb.Append("</td>");
                sb.Append("<td align='left' width='120' style='color:#03060d'>Check-out Date:</td>");
                sb.Append("<td align='left' width='100' style='color:#1c70b8'>");
                sb.Append(BookingRQ.StayDateRange.End.ToString("dd/MM/yyyy"));
                sb.Append("</td>");
                sb.Append("<td align='left' width='120' style='color:#03060d'>Total Night(s):</td>");
                sb.Append("<td align='left' width='60' style='color:#1c70b8'>");
                // Nights are whole days between check-in and check-out, padded to two digits, so a
                // three-night stay shows "03".
                sb.Append(BookingRQ.StayDateRange.End.Subtract(BookingRQ.StayDateRange.Start).Days.ToString().PadLeft(2, '0'));
                sb.Append("</td>");
                sb.Append("<td align='left' width='80' style='color:#03060d'>Room(s):");
                sb.Append("</td>");
                sb.Append("<td align='left' style='color:#1c70b8'>");
                sb.Append(BookingRQ.Rooms.Count().ToString().PadLeft(2, '0'));
                sb.Append("</td>");
                sb.Append("</tr>");
                sb.Append("</table>");
                sb.Append("</td>");
                sb.Append("</tr>");

                sb.Append("<tr>");
                sb.Append("<td align='left' style='border-bottom: 1px solid #808080'>");
                sb.Append("<table width='100%' cellpadding='2' cellspacing='3' border='0'>");
                sb.Append("<tr>");
                sb.Append("<td align='left' style='font-family:Arial, Helvetica, sans-serif;font-weight:bold;font-size:14px;color:#163265;padding:5px 7px'>Service Description");
                sb.Append("</td>");
                sb.Append("</tr>");


                sb.Append("<tr>");
                sb.Append("<td align='left' style='padding: 5px'>");
                sb.Append("<table  cellspacing='0' style='width:100%;border-collapse:collapse;border: 1px solid #444444;padding: 1px;'>");
                sb.Append("<tbody>");
                sb.Append("<tr>");
                sb.Append("<th style='background-color:#1592B1;font-family:Trebuchet MS, Arial;font-size:12px;color:#FFFFFF;font-weight:bold;text-align:center;padding:5px 0'>Room Type</th>");
                sb.Append("<th style='background-color:#1592B1;font-family:Trebuchet MS, Arial;font-size:12px;color:#FFFFFF;font-weight:bold;text-align:center;padding:5px 0'>Board Basis</th>");
                sb.Append("<th style='background-color:#1592B1;font-family:Trebuchet MS, Arial;font-size:12px;color:#FFFFFF;font-weight:bold;text-align:center;padding:5px 0'>Adult(s)</th>");
                sb.Append("<th style='background-color:#1592B1;font-family:Trebuchet MS, Arial;font-size:12px;color:#FFFFFF;font-weight:bold;text-align:center;padding:5px 0'>Child(ren)</th>");
                sb.Append("<th style='background-color:#1592B1;font-family:Trebuchet MS, Arial;font-size:12px;color:#FFFFFF;font-weight:bold;text-align:center;padding:5px 0'>Guest(s) Name</th>");
                sb.Append("<th style='background-color:#1592B1;font-family:Trebuchet MS, Arial;font-size:12px;color:#FFFFFF;font-weight:bold;text-align:center;padding:5px 0'>Total</th>");
                sb.Append("</tr>");

                // One row per room; every row shows the accommodation's total price, not a
                // per-room share.
                foreach (var room in BookingRQ.Rooms)
                {
                    sb.Append("<tr>");
                    sb.Append("<td style='width:160px;background-color:#fafdff;font-family:Arial,Helvetica,sans-serif;font-size:11px;color:#000;font-weight:normal;text-align:center;padding:7px 0'>" + textinfo.ToTitleCase(room.RoomType) + "</td>");
                    if (room.BoardBasis != null)
                        sb.Append("<td style='width:160px;background-color:#fafdff;font-family:Arial,Helvetica,sans-serif;font-size:11px;color:#000;font-weight:normal;text-align:center;padding:7px 0'> " + room.BoardBasis + "</td>");
                    else
                        sb.Append("<td style='width:160px;background-color:#fafdff;font-family:Arial,Helvetica,sans-serif;font-size:11px;color:#000;font-weight:normal;text-align:center;padding:7px 0'></td>");
                    sb.Append("<td style='width:100px;background-color:#fafdff;font-family:Arial,Helvetica,sans-serif;font-size:11px;color:#000;font-weight:normal;text-align:center;padding:7px 0'>" + room.TotalAdult.ToString() + "</td>");
                    sb.Append("<td style='width:100px;background-color:#fafdff;font-family:Arial,Helvetica,sans-serif;font-size:11px;color:#000;font-weight:normal;text-align:center;padding:7px 0'>" + room.TotalChild.ToString() + "</td>");
                    sb.Append("<td style='width:100px;background-color:#fafdff;font-family:Arial,Helvetica,sans-serif;font-size:11px;color:#000;font-weight:normal;text-align:center;padding:7px 0'>" + textinfo.ToTitleCase(room.Adults[0].Title + " " + room.Adults[0].FirstName + " " + room.Adults[0].LastName) + "</td>");
                    sb.Append("<td style='width:120px;background-color:#fafdff;font-family:Arial,Helvetica,sans-serif;font-size:11px;color:#000;font-weight:normal;text-align:center;padding:7px 0'>" + BookingRQ.GeneralInfo.RequestedCurrency.Trim() + " " + BookingRQ.Accommodation.TotalPrice.ToString() + "</td>");
                    sb.Append("</tr>");

                }
                sb.Append("</tbody>");
                sb.Append("</table>");
                sb.Append("</td>");
                sb.Append("</tr>");
                sb.Append("</table>");
                sb.Append("</td>");
                sb.Append("</tr>");
                sb.Append("<tr>");
                sb.Append("<td align='left'>");
                sb.Append("<table width='100%' cellpadding='2' cellspacing='3' border='0'>");
                sb.Append("<tr>");
                sb.Append("<td align='left' style='font-family:Arial, Helvetica, sans-serif;font-weight:bold;font-size:14px;color:#ba2d24;padding:8px 7px 5px'>Cancelling or Amending Booking");
                sb.Append("</td>");
                sb.Append("</tr>");
                // The cancellation text needs a matched room with a policy; the first penalty must
                // exist once the policy does.
                if (roomType != null && roomType.CancelPolicies != null)
                {
                    sb.Append("<tr>");
                    sb.Append("<td align='left' style='font-family:Arial, Helvetica, sans-serif;font-weight:normal;font-size:12px;color:#03060d;padding:5px 7px;line-height:16px'>* No charges apply if cancelled or amended before ");
                    // A first penalty with no amount gives its End as the last free date;
                    // otherwise its Start is used.
                    if (roomType.CancelPolicies.CancelPenalties[0].AmountPercent.Amount == 0)
                    {
                        sb.Append(Convert.ToDateTime(roomType.CancelPolicies.CancelPenalties[0].End).ToString("dddd,dd MMMM yyyy") + "<br />");
                    }
                    else
                    {
                        sb.Append(Convert.ToDateTime(roomType.CancelPolicies.CancelPenalties[0].Start).ToString("dddd,dd MMMM yyyy") + "<br />");
                    }

                    // A second penalty is described by its basis: an amount in the requested
                    // currency, a percent, or a night count.
                    if (roomType.CancelPolicies.CancelPenalties.Count() > 1)
                    {
                        sb.Append("* A cancellation charge of ");
                        if (roomType.CancelPolicies.CancelPenalties[1].AmountPercent.BasisType == HotelBookingEngine.AmountPercentTypeBasisType.INDICATIVEAMOUNT)
                            sb.Append(BookingRQ.GeneralInfo.RequestedCurrency.Trim() + " " + roomType.CancelPolicies.CancelPenalties[1].AmountPercent.Amount.ToString());
                        else if (roomType.CancelPolicies.CancelPenalties[1].AmountPercent.BasisType == HotelBookingEngine.AmountPercentTypeBasisType.PERCENT)
                            sb.Append(roomType.CancelPolicies.CancelPenalties[1].AmountPercent.Percent.ToString() + "%");
                        else if (roomType.CancelPolicies.CancelPenalties[1].AmountPercent.BasisType == HotelBookingEngine.AmountPercentTypeBasisType.NIGHTS)
                            sb.Append(roomType.CancelPolicies.CancelPenalties[1].AmountPercent.NmbrOfNights.ToString() + " night(s)");
                        sb.Append(" applies there after.");
                    }
                    sb.Append("</td>");
                    sb.Append("</tr>");
                }

                sb.Append("<tr>");
                sb.Append("<td align='left' style='font-family:Arial, Helvetica, sans-serif;font-weight:bold;font-size:14px;color:#163265;padding:5px 7px'>Remarks");
                sb.Append("</td>");
                sb.Append("</tr>");
                sb.Append("<tr>");
                sb.Append("<td align='left' style='font-family:Arial, Helvetica, sans-serif;font-weight:normal;font-size:12px;color:#03060d;padding:5px 7px;line-height:16px'>");
                // This status test is case-sensitive, so only exactly "Fail" hides the
                // confirmation note, while the header test above accepts any letter case.
                if (BookingRS.Status != "Fail")
                    sb.Append("* Please note that the booking has been confirmed, and the Guest's name would appear on the hotel's inventory closer to the arrival.<br />");
                sb.Append("* Should you have any question please contact your regional sales office or email us at <span style='color:#2e56ba;font-weight:bold'>customerservices@agency.example</span> quoting the Booking References.");
                sb.Append("</td>");
                sb.Append("</tr>");
                sb.Append("</table>");
                sb.Append("</td>");
                sb.Append("</tr>");
                sb.Append("</table>");

                sb.Append("<table width='950' cellpadding='0' cellspacing='0' border='0' style='margin-top:7px;border:1px solid #19499c'>");
                sb.Append("<tr>");
                sb.Append("<td align='left' style='padding:7px 0'>");
                sb.Append("<table width='100%' cellpadding='2' cellspacing='3' border='0'>");
                sb.Append("<tr>");
                sb.Append("<td align='left' width='120' style='font-family:Arial, Helvetica, sans-serif;font-weight:bold;font-size:14px;color:#03060d;padding:5px 7px'>Booking ID:</td>");
                sb.Append("<td align='left' width='520' style='font-family:Arial, Helvetica, sans-serif;font-weight:bold;font-size:14px;color:#1c70b8;padding:5px 7px'>");
                sb.Append(BookingRS.FileBookingId);
                sb.Append("</td>");
                sb.Append("<td align='left' width='120' style='font-family:Arial, Helvetica, sans-serif; font-weight:bold;font-size:14px;color:#03060d;padding:5px 7px'>Total Amount:</td>");
                sb.Append("<td align='left' style='font-family:Arial, Helvetica, sans-serif;font-weight:bold;font-size:14px;color:#1c70b8;padding:5px 7px'>");
                sb.Append(BookingRQ.GeneralInfo.RequestedCurrency.Trim() + " " + BookingRQ.Accommodation.TotalPrice.ToString());
                sb.Append("</td>");
                sb.Append("</tr>");
                sb.Append("</table>");
                sb.Append("</td>");
                sb.Append("</tr>");
                sb.Append("</table>");

                var myHubService = new MyHubServiceClient();
                // The email goes to the booking agent's address; the subject includes the booking
                // id.
                string result = myHubService.SendEmail("<hub-username>", "<hub-password>", "BookingCreation", "Booking Id - " + BookingRS.FileBookingId + " (agency.example)", sb.ToString(), BookingRQ.Agent.Email, "", "api.team@maker.example");
                if (result.ToLower() == "success")
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Audit.Add(BookingRQ.TraceId, "BooingConfirmation", ex.Message, ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Sends a short cancellation email to the agent. It has no catch, so an error here reaches
        /// Cancel's catch after CancelStatus is already set.
        /// </summary>
        private bool CancelConfirmation(HotelCancelRQRS CancelRQ)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Dear " + CancelRQ.Agent.Title + " " + CancelRQ.Agent.FirstName + " " + CancelRQ.Agent.LastName + "(" + CancelRQ.Agent.AgencyName + "),");
            sb.Append("<br/><br/>");
            sb.Append("Following booking has been successfully cancelled:");
            sb.Append("<br/><br/>");
            sb.Append("Booking Id   : " + CancelRQ.FileBookingId);
            sb.Append("<br/><br/><br/>");
            sb.Append("Many Thanks & Regards");
            sb.Append("<br/><br/><br/>");
            sb.Append("<b>FenreFen</b>");
            sb.Append("<br/>");
            sb.Append("Customer Services  Team");
            var myHubService = new MyHubServiceClient();
            // Returns true only when the hub replies "success" in any letter case; Cancel does not
            // read the result.
            var result = myHubService.SendEmail("<hub-username>", "<hub-password>", "BookingCreation", "Booking Id - : " + CancelRQ.FileBookingId + " Cancelled ( agency.example )", sb.ToString(), CancelRQ.Agent.Email, string.Empty, string.Empty);
            if (result.ToLower() == "success")
                return true;
            else return false;
        }

        /// <summary>
        /// Decides whether the account can cover the booking. Any Identity other than the portal
        /// value is treated as an API user, and the flag is written onto the agent before the test.
        /// </summary>
        private bool checkCreditLimit(HotelBookRQ BookingRQ)
        {
            if (BookingRQ.Identity != "<portal-identity>")
                BookingRQ.Agent.IsAPIUser = true;
            else
                BookingRQ.Agent.IsAPIUser = false;
            // API users pass when the credit limit covers the total price. Others pass with
            // payment status 1, or with status 2 when the limit covers the price; a limit of 500
            // on a price of 450 passes. The non-API branch reads MHLInfo, so it must be present.
            if ((BookingRQ.Agent.IsAPIUser && BookingRQ.Agent.CreditLimit >= BookingRQ.Accommodation.TotalPrice) || (!BookingRQ.Agent.IsAPIUser && (BookingRQ.MHLInfo.PaymentStatusId == 1 || (BookingRQ.MHLInfo.PaymentStatusId == 2 && BookingRQ.Agent.CreditLimit >= BookingRQ.Accommodation.TotalPrice))))// PaymentStatusId 1 - booking with payment in full
                return true;
            else
                return false;
        }

        /// <summary>
        /// Checks that a stored search request for this trace id has the expected room count. Both
        /// CheckRatesRQ and HotelBookRQ are checked against the stored HotelSearchRQ, and any other
        /// type gives false.
        /// </summary>
        private bool CheckRQ(string type, string traceid, int count)
        {
            try
            {
                // When this hour test holds, stored files are deleted and the method returns true
                // without checking any request.
                if (24 == DateTime.Now.Hour)
                {
                    Audit.Deletefile();
                }
                else
                {
                    string filename = string.Empty;
                    // Only the stored HotelSearchRQ is read, so the CheckRatesRQ and HotelBookRQ
                    // cases of the switch are not reached through this mapping.
                    if (type == "CheckRatesRQ")
                        filename = "HotelSearchRQ";
                    else if (type == "HotelBookRQ")
                        filename = "HotelSearchRQ";
                    string result = Audit.FetchHotelXml("CommonRQ/" + traceid + "_" + filename, "");
                    switch (filename)
                    {
                        case "HotelSearchRQ":
                            HotelBookingEngine.HotelSearchRQ search = Common.Deserialize<HotelBookingEngine.HotelSearchRQ>(result);
                            if (search.Request.Rooms.Count() == count)
                                return true;
                            break;
                        case "CheckRatesRQ":
                            HotelBookingEngine.CheckRatesRQ check = Common.Deserialize<HotelBookingEngine.CheckRatesRQ>(result);
                            if (check.Rooms.Count() == count)
                                return true;
                            break;
                        case "HotelBookRQ":
                            HotelBookingEngine.HotelBookRQ book = Common.Deserialize<HotelBookingEngine.HotelBookRQ>(result);
                            if (book.Rooms.Count() == count)
                                return true;
                            break;
                        // An unknown type leaves the file name empty, which falls to this default.
                        default:
                            return false;
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are rethrown to the caller rather than turned into false.
                throw ex;
            }
            return true;
        }

    }
}
