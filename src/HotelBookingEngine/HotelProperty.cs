using System;
using System.Collections.Generic;
using System.Data;

namespace HotelBookingEngine
{
    /// <summary>
    /// Fills supplier results with the static hotel content.
    /// </summary>
    public static class HotelProperty
    {
        /// <summary>
        /// The stay's hotel code arrives as the supplier's code. It becomes
        /// "GTHotelId|supplierCode" with the static content filled in where the map holds the
        /// code, and "|supplierCode" where it does not.
        /// </summary>
        public static void GetCommonHotelInfo_V1(Dictionary<string, DataRow> hotelMap, ref HotelSearchRS response, ref HotelStay hotel, string supplierColumn)
        {
            BasicPropertyInfoType info = hotel.BasicPropertyInfo;
            DataRow row;
            if (!hotelMap.TryGetValue(info.HotelCode, out row))
            {
                info.HotelCode = "|" + info.HotelCode;
                return;
            }
            info.HotelCode = Convert.ToString(row["GTHotelId"]) + "|" + info.HotelCode;
            info.HotelName = Convert.ToString(row["HotelName"]);
            string address = Convert.ToString(row["Address"]);
            if (!string.IsNullOrEmpty(address))
                info.Address = new AddressType { AddressLines = new[] { address } };
        }

        /// <summary>
        /// Fills the room response from the hotel's static row: its HotelCode, the supplier's code
        /// on entry, becomes "GTHotelId|supplierCode".
        /// </summary>
        public static void GetHotelData(ref HotelRoomRS hotelRooms, DataSet hotelData, ref BasicAmenity amenities, ref string otherFacilities)
        {
            DataRow row = hotelData.Tables[0].Rows[0];
            hotelRooms.HotelCode = Convert.ToString(row["GTHotelId"]) + "|" + hotelRooms.HotelCode;
            hotelRooms.HotelName = Convert.ToString(row["HotelName"]);
        }

        public static void GetCityInfo(ref HotelRoomRS hotelRooms, HotelCity city)
        {
            hotelRooms.GTCityId = city.GTCityId;
            hotelRooms.CountryCode = city.CountryCode;
        }
    }
}
