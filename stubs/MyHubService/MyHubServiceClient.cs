// Stand-in for the MyHub back-office service, which cannot be had here: only the members that HotelHandler.cs and
// Helper.cs call. Agents, supplier mappings, markups and exchange rates come from MyHub.xml beside it, read on each
// call; bookings, holds and supplier references are kept in memory; each mail is written as a file under the audit
// folder (Mail/).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;

namespace Handler.MyHubService
{
    public class MHLInfo
    {
        public string FileBookingId { get; set; }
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
        public string NationalityOfPax { get; set; }
        public int AgencyId { get; set; }
        public int AgentId { get; set; }
        public int DirectClientId { get; set; }
        public int PaymentStatusId { get; set; }
        public int SalesPersonId { get; set; }
        public int SalesSourceId { get; set; }
    }

    public class Hotel
    {
        public DateTime CheckIn { get; set; }
        public DateTime CheckOut { get; set; }
        public Rooms[] Rooms { get; set; }
        public int CountryCode_MoneyReceive { get; set; }
        public decimal SalesAmount { get; set; }
        public string SalesCurrency { get; set; }
        public string _phoneNo1 { get; set; }
        public string PostCode { get; set; }
        public string _cityName { get; set; }
        public string CountryName { get; set; }
        public string _address { get; set; }
        public string _fax { get; set; }
        public string _hotelName { get; set; }
        public int SupplierId { get; set; }
        public string SupplierName { get; set; }
        public string CheckInTime { get; set; }
        public string CheckOutTime { get; set; }
        public DateTime AgentMinCnxDate { get; set; }
        public DateTime SupplierMinCnxDate { get; set; }
        public decimal SupplierAmount { get; set; }
        public string SupplierCurrency { get; set; }
        public decimal CostAmountInSalesCurrency { get; set; }
        public string CancelPolicyRemark { get; set; }
        public string AgencyReference { get; set; }
    }

    public class Rooms
    {
        public int Adults { get; set; }
        public int Children { get; set; }
        public string RoomType { get; set; }
        public string BoardBasis { get; set; }
        public string GuestName { get; set; }
    }

    public class HoldBooking
    {
        public char Check { get; set; }
        public int HoldBookingId { get; set; }
        public string Type { get; set; }
        public decimal Amount { get; set; }
        public string Currency { get; set; }
        public string BookingRefNo { get; set; }
        public string SupplierRefNo { get; set; }
        public string APIReferenceNo { get; set; }
        public int SupplierId { get; set; }
        public string SupplierName { get; set; }
        public string ServiceName { get; set; }
        public string StarRating { get; set; }
        public string CityName { get; set; }
        public string CountryName { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int Rooms { get; set; }
        public int TotalPax { get; set; }
        public string GuestName { get; set; }
        public decimal CnxAmount { get; set; }
        public DateTime CnxDeadline { get; set; }
        public string CnxPolicy { get; set; }
        public string HoldBy { get; set; }
        public string IPAddress { get; set; }
    }

    public class MyHubServiceClient
    {
        private class FileBooking
        {
            public MHLInfo Info;
            public Hotel Hotel;
            public string SupplierReference;
            public bool Cancelled;
        }

        private static readonly object Sync = new object();
        private static readonly Dictionary<string, FileBooking> Bookings = new Dictionary<string, FileBooking>();
        private static readonly Dictionary<int, HoldBooking> Holds = new Dictionary<int, HoldBooking>();
        private static int lastFileBookingId = 100000, lastBookingId = 500000, lastHoldBookingId = 9000;

        public DataSet GetDMCAgentsUserWise(string apiUserName, string apiPassword, string userName, string password)
        {
            return Select("Agent", r => (string)r["UserName"] == userName && (string)r["Password"] == password);
        }

        public DataSet GetDMCAgentSupplierMappingAgentWise(string apiUserName, string apiPassword, long agentId)
        {
            return Select("AgentSupplierMapping", r => (long)r["AgentId"] == agentId);
        }

        public DataSet GetDMCAgentsMarkup(string apiUserName, string apiPassword)
        {
            return Select("Markup", r => true);
        }

        public string GetConversionRate(string apiUserName, string apiPassword)
        {
            return Select("ConversionRate", r => true).GetXml();
        }

        public string BookHotel(string userName, string password, MHLInfo info, Hotel hotel)
        {
            lock (Sync)
            {
                string fileBookingId = (++lastFileBookingId).ToString();
                Bookings[fileBookingId] = new FileBooking { Info = info, Hotel = hotel };
                return "<Root><FileBookingId>" + fileBookingId + "</FileBookingId><BookingId>" + ++lastBookingId + "</BookingId></Root>";
            }
        }

        public string UpdateSupplierReference(string userName, string password, string fileBookingId, string bookingId, string reference, bool isHoldBooking)
        {
            lock (Sync)
            {
                FileBooking booking;
                if (!Bookings.TryGetValue(fileBookingId, out booking))
                    return "Failure: unknown booking " + fileBookingId;
                booking.SupplierReference = reference;
                return "Success";
            }
        }

        public string GetSupplierReference(string userName, string password, string fileBookingId, string serviceType)
        {
            lock (Sync)
            {
                FileBooking booking;
                if (!Bookings.TryGetValue(fileBookingId ?? "", out booking) || booking.SupplierReference == null)
                    return "<Root><Status>Failure</Status><Message>No supplier reference for this booking</Message></Root>";
                return "<Root><APIReferenceNo>" + booking.SupplierReference + "</APIReferenceNo></Root>";
            }
        }

        public string CancelBooking(string userName, string password, string fileBookingId)
        {
            lock (Sync)
            {
                FileBooking booking;
                if (!Bookings.TryGetValue(fileBookingId, out booking) || booking.Cancelled)
                    return "Failure: no open booking " + fileBookingId;
                booking.Cancelled = true;
                return "Success";
            }
        }

        /// <summary>Check 'i' inserts the hold, 'd' deletes the hold HoldBookingId.</summary>
        public string UpdateHoldBooking(string userName, string password, HoldBooking hold)
        {
            lock (Sync)
            {
                if (hold.Check == 'i')
                {
                    hold.HoldBookingId = ++lastHoldBookingId;
                    Holds[hold.HoldBookingId] = hold;
                    return "<Root><HoldBookingId>" + hold.HoldBookingId + "</HoldBookingId><Status>OnHold</Status></Root>";
                }
                return hold.Check == 'd' && Holds.Remove(hold.HoldBookingId) ? "Success" : "Failure: no hold booking " + hold.HoldBookingId;
            }
        }

        public string SendEmail(string userName, string password, string type, string subject, string body, string to, string cc, string bcc)
        {
            string path = Path.Combine(Core.Audit.Folder, "Mail", Regex.Replace(subject, "[^A-Za-z0-9]+", "_") + DateTime.Now.Ticks + ".html");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "<!-- " + type + " | Subject: " + subject + " | To: " + to + " | Cc: " + cc + " | Bcc: " + bcc + " -->" + Environment.NewLine + body);
            return "Success";
        }

        private static DataSet Select(string table, Func<DataRow, bool> filter)
        {
            DataSet data = new DataSet();
            data.ReadXml(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "MyHubService", "MyHub.xml"));
            DataTable rows = data.Tables[table].Clone();
            foreach (DataRow row in data.Tables[table].Rows)
                if (filter(row))
                    rows.ImportRow(row);
            DataSet result = new DataSet();
            result.Tables.Add(rows);
            return result;
        }
    }
}
