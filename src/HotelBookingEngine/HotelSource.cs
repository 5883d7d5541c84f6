using System;
using System.Text;

namespace HotelBookingEngine
{
    /// <summary>The hotel suppliers by source id, as file names and supplier references name them.</summary>
    public enum HotelSource
    {
        Atlas = 1,
        Orbit = 2
    }

    /// <summary>The same suppliers, named by the upper-case SupplierCode of the hub's mappings.</summary>
    public enum HotelSource1
    {
        ATLAS = 1,
        ORBIT = 2
    }

    /// <summary>Base64 of the text's UTF-8 bytes: carries the last part of a RoomTypeCode, which holds '|'.</summary>
    public static class EncryptDecryptData
    {
        public static string Encode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        public static string Decode(string text)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(text));
        }
    }
}
