/*
 * Loads agent, supplier-mapping, markup and currency-rate data from the hub service client and
 * keeps it in WCFCache, so repeated calls within a cache lifetime skip the remote fetch. Each
 * lookup reads the cache first, treats a null or empty entry as a miss, calls the hub with the
 * fixed API credentials, maps the returned rows into engine model objects and writes them back.
 * CheckAuthentication also writes the caller's credentials and access code into the static
 * GlobalInfo, where later code can read them. The remaining two helpers build an error response
 * and map country codes to currencies without any remote call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Linq;
using System.Data;
using HotelBookingEngine;
using Auditer;
using System.Data.SqlClient;
using Core;
using Handler.MyHubService;

namespace Handler
{
    public class Helper
    {
        /// <summary>
        /// Service credentials passed as the first two arguments to every hub call in this class,
        /// separate from the agent credentials being checked.
        /// </summary>
        public static readonly string ApiUserName = "demo_api_user";
        public static readonly string ApiPassword = "<API_PASSWORD>";

        /// <summary>
        /// Returns the agent whose UserName and stored Password column both equal the arguments, or
        /// null when none does. Rows are fetched per user name and cached under that name, so a
        /// later call with the same name but a wrong password is checked against the cached list
        /// without a remote call.
        /// </summary>
        public static Agent CheckAuthentication(string UserName, string Password)
        {
            string CacheKey = "Credential_" + UserName;
            var AgentDetails = (List<Agent>)WCFCache.Current[CacheKey];
            // An empty cached list counts as a miss, so a user name with no rows triggers a fresh
            // hub query on every call.
            if (AgentDetails == null || AgentDetails.Count == 0)
            {
                DataTable dt = new MyHubServiceClient().GetDMCAgentsUserWise(ApiUserName, ApiPassword, UserName, Password).Tables[0];
                AgentDetails = dt.AsEnumerable().Select(x => new Agent
                {
                    Title = x.Field<string>("Title"),
                    FirstName = x.Field<string>("FirstName"),
                    LastName = x.Field<string>("LastName"),
                    UserName = x.Field<string>("UserName"),
                    Email = x.Field<string>("Email") + (!string.IsNullOrEmpty(x.Field<string>("OpsEmail")) ? ";" + x.Field<string>("OpsEmail") : ""),
                    PasswordHash = x.Field<string>("Password"),
                    AgentId = x.Field<long>("AgentId"),
                    AgencyId = x.Field<int>("AgencyId"),
                    AgencyName = x.Field<string>("AgencyName"),
                    ViewPriceCurrency = x.Field<string>("ViewPriceCurrency"),
                    XMLProcessTime = x.Field<int>("XMLProcessTime"),
                    MarkupLevel = x.Field<int>("MarkupLevel"),
                    PrePaymentDeadline = x.Field<int>("PrePaymentDeadline"),
                    IsAllowBooking = x.Field<bool>("IsAllowBooking"),
                    IsAllowBookingUnderCancellation = x.Field<bool>("IsAllowBookingUnderCancellation"),
                    IsAPIUser = x.Field<bool>("IsAPI")
                }).ToList();

                WCFCache.Current[CacheKey] = AgentDetails;
            }
            var AgentDetail = AgentDetails.FirstOrDefault(x => x.UserName == UserName && x.PasswordHash == Password);
            // GlobalInfo is updated even when authentication fails, with AccessCode reset to 0 so
            // an earlier agent's code does not remain.
            GlobalInfo.UserName = UserName;
            GlobalInfo.Password = Password;
            GlobalInfo.AccessCode = AgentDetail != null ? AgentDetail.AccessCode : 0;
            return AgentDetail;
        }
        /// <summary>
        /// Returns supplier mappings for one agent, cached per agent id. Only rows with
        /// ComponentTypeId 1 whose AgentId matches the argument are kept, and an empty result is
        /// refetched on each call.
        /// </summary>
        public static List<AgentSupplierMapping> GetAgentSupplierMapping(long AgentId)
        {
            string CacheKey = string.Format("AgentSupplierMapping_{0}", AgentId);
            var AgentSupplierMappingDetails = (List<AgentSupplierMapping>)WCFCache.Current[CacheKey];
            if (AgentSupplierMappingDetails == null || AgentSupplierMappingDetails.Count == 0)
            {
                DataTable dt = new MyHubServiceClient().GetDMCAgentSupplierMappingAgentWise(ApiUserName, ApiPassword, AgentId).Tables[0];
                AgentSupplierMappingDetails = dt.AsEnumerable().Where(x => x.Field<int>("ComponentTypeId") == 1 && x.Field<long>("AgentId") == AgentId).Select(x => new AgentSupplierMapping
                {
                    AgentId = x.Field<long>("AgentId"),
                    SupplierId = x.Field<int>("SupplierId"),
                    SupplierCode = x.Field<string>("SupplierCode"),
                    MarkupValue = x.Field<decimal>("MarkupValue"),
                    MarkupPercentage = x.Field<decimal>("MarkupPercentage"),
                    LiveUserName = x.Field<string>("UserName"),
                    LivePassword = x.Field<string>("Password"),
                    LiveMiscellaneousField = x.Field<string>("MiscellaneousField")
                }).ToList();

                WCFCache.Current[CacheKey] = AgentSupplierMappingDetails;
            }
            return AgentSupplierMappingDetails;
        }

        /// <summary>
        /// Returns a single-element list whose MarkupPercentage comes from the first row of the
        /// markup table, in the column named Level plus the level number, e.g. MarkupLevel 3 reads
        /// column "Level3". With no rows it yields zero; a level with no matching column throws
        /// from the DataRow indexer.
        /// </summary>
        public static List<Markup> GetMarkup(int MarkupLevel)
        {
            DataSet ds = (DataSet)WCFCache.Current["Markup"];
            // The whole DataSet is cached under one key shared by all levels, so one fetch serves
            // every MarkupLevel.
            if (ds == null || ds.Tables.Count == 0)
            {
                ds = new MyHubServiceClient().GetDMCAgentsMarkup(ApiUserName, ApiPassword);
                WCFCache.Current["Markup"] = ds;
            }
            List<Markup> MarkupList = new List<Markup>();
            HotelBookingEngine.Markup Markup = new HotelBookingEngine.Markup();
            Markup.MarkupPercentage = ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 ? Convert.ToDecimal(ds.Tables[0].Rows[0]["Level" + MarkupLevel.ToString()]) : decimal.Zero;
            MarkupList.Add(Markup);
            return MarkupList;
        }

        /// <summary>
        /// Returns the cached rates whose ToCurrency exactly matches the argument (case-sensitive),
        /// or an empty list when none do.
        /// </summary>
        public static List<CurrencyConversion> GetConversionRate(string ToCurrency)
        {
            var CurrencyConversionList = (List<CurrencyConversion>)WCFCache.Current["ConversionRate"];
            if (CurrencyConversionList == null || CurrencyConversionList.Count == 0)
            {
                CurrencyConversionList = new List<CurrencyConversion>();
                string response = new MyHubServiceClient().GetConversionRate(ApiUserName, ApiPassword);
                XmlTextReader reader = new XmlTextReader(new StringReader(response));
                // A null resolver stops the reader from fetching external DTDs or entities
                // referenced by the response.
                reader.XmlResolver = null;
                // Advances to the first node before ReadXml infers tables from the rest of the
                // document.
                reader.Read();
                DataSet dsCurrencyConversion = new DataSet();
                dsCurrencyConversion.ReadXml(reader, XmlReadMode.Auto);
                if (dsCurrencyConversion != null && dsCurrencyConversion.Tables.Count > 0 && dsCurrencyConversion.Tables[0].Rows.Count > 0)
                {
                    foreach (DataRow dr in dsCurrencyConversion.Tables[0].Rows)
                    {
                        // The factor is converted through its string form, so parsing follows the
                        // current culture's decimal separator.
                        CurrencyConversionList.Add(new CurrencyConversion
                        {
                            FromCurrency = Convert.ToString(dr["FromCurrency"]),
                            ToCurrency = Convert.ToString(dr["ToCurrency"]),
                            CurrentConversionFactor = Convert.ToDecimal(Convert.ToString(dr["CurrentConversionFactor"]))
                        });
                    }
                    // Only a non-empty list is cached, with a 24-hour TimeSpan; an empty response
                    // leaves the cache unset so the next call retries the hub.
                    WCFCache.Current.Insert("ConversionRate", CurrencyConversionList, new TimeSpan(0, 24, 0, 0), true);
                }
            }
            return CurrencyConversionList.Where(x => x.ToCurrency == ToCurrency).ToList();
        }

        /// <summary>
        /// Wraps one error carrying the given text and trace id in an otherwise empty HotelSearchRS
        /// and returns its serialized string.
        /// </summary>
        public static string SerializeError(string ShortText, string TraceId)
        {
            HotelSearchRS rs = new HotelSearchRS();

            rs.Error = new ErrorsType();
            rs.Error.Error = new ErrorType[1];
            rs.Error.Error[0] = new ErrorType();
            rs.Error.Error[0].ShortText = ShortText;
            rs.Error.Error[0].RecordID = TraceId;

            return Core.Common.Serialize(rs);
        }

        /// <summary>
        /// Upper-cases the code before matching, so "in" also gives "INR"; every other code, listed
        /// or not, returns GBP. A null CountryCode throws NullReferenceException.
        /// </summary>
        public static string GetCurrency(string CountryCode)
        {
            switch (CountryCode.ToUpper())
            {
                case "IN":
                    return "INR";
                case "CA":
                    return "GBP";
                case "AE":
                    return "GBP";
                case "US":
                    return "GBP";
                case "CH":
                    return "GBP";
                case "BE":
                case "FR":
                case "DE":
                case "IE":
                case "NL":
                case "PL":
                case "AL":
                case "AD":
                case "AT":
                case "BY":
                case "BA":
                case "BG":
                case "HR":
                case "CY":
                case "CZ":
                case "DK":
                case "EE":
                case "FO":
                case "FI":
                case "GI":
                case "GR":
                case "HU":
                case "IS":
                case "IT":
                case "XK":
                case "LV":
                case "LI":
                case "LT":
                case "LU":
                case "MK":
                case "MT":
                case "MD":
                case "MC":
                case "ME":
                case "NO":
                case "PT":
                case "RO":
                case "RU":
                case "SM":
                case "RS":
                case "SK":
                case "SI":
                case "ES":
                case "SE":
                case "UA":
                case "VA":
                    return "GBP";

                default:
                    return "GBP";
            }
        }
    }

    
}
