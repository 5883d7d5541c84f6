/*
 * Serves cities, hotels and landmarks from one XML file, which is reloaded from disk on every
 * call, so edits to the file show at once. Hotels belong to a city through the text of their
 * GTCityId element. HotelStaticData turns a city's hotels into a DataSet that Coordinator searches
 * by HotelId. SupplierList builds its list from the HotelSource enum, not from the file.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace HotelBookingEngine
{
    /// <summary>Reads App_Data/StaticData.xml: cities, hotels and landmarks.</summary>
    internal static class StaticData
    {
        public static XElement Load()
        {
            return XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "StaticData.xml"));
        }

        public static XElement[] Hotels(string gtCityId)
        {
            // The argument is trimmed but the element text is not, so a stored " 12" never
            // matches. A hotel without GTCityId never matches.
            return Load().Elements("Hotel").Where(h => (string)h.Element("GTCityId") == gtCityId.Trim()).ToArray();
        }
    }

    public class HotelCity
    {
        public int GTCityId { get; set; }
        public int DestinationId { get; set; }
        public string CountryCode { get; set; }
        public string CityName { get; set; }
        public string CountryName { get; set; }

        /// <summary>The city of the static data whose id is gtCityId.</summary>
        public HotelCity Load(int gtCityId, int destinationId, int hotelId, string pOption)
        {
            // First throws when no city has this id, and the int casts throw when an element is
            // missing. The method returns a new HotelCity and does not fill this one.
            XElement city = StaticData.Load().Elements("City").First(c => (int)c.Element("GTCityId") == gtCityId);
            return new HotelCity
            {
                GTCityId = gtCityId,
                DestinationId = (int)city.Element("DestinationId"),
                CountryCode = (string)city.Element("CountryCode"),
                CityName = (string)city.Element("CityName"),
                CountryName = (string)city.Element("CountryName")
            };
        }

        public string GetHotelList(string cityId)
        {
            return new XElement("Hotels", StaticData.Hotels(cityId)).ToString();
        }
    }

    public class HotelStaticData
    {
        public int GTCityId { get; set; }

        /// <summary>The hotels of the city GTCityId, in a table named Hotel.</summary>
        public DataSet GetHotelDetailCityWise()
        {
            DataSet ds = new DataSet();
            // ReadXml infers the schema, so each Hotel becomes a row of a Hotel table with string
            // columns. When the city has no hotels, there is no such table.
            ds.ReadXml(new XElement("Hotels", StaticData.Hotels(GTCityId.ToString())).CreateReader());
            return ds;
        }
    }

    public class CityDetail
    {
        public string GetCityDetail(GetHotelCityRQ pRequest)
        {
            return new XElement("Cities", StaticData.Load().Elements("City")).ToString();
        }

        public string GetLandmarks()
        {
            return new XElement("Landmarks", StaticData.Load().Elements("Landmark")).ToString();
        }
    }

    public class SupplierList
    {
        public string GetSupplier()
        {
            // One Supplier element per HotelSource value, such as SourceId 1 with Name Atlas.
            return new XElement("Suppliers", Enum.GetValues(typeof(HotelSource)).Cast<HotelSource>()
                .Select(s => new XElement("Supplier", new XElement("SourceId", (int)s), new XElement("Name", s)))).ToString();
        }
    }
}
