using System;
using System.Data;
using System.IO;
using System.Linq;

namespace HotelBookingEngine
{
    /// <summary>
    /// Static hotel content, read from StaticHotelData.xml that ships beside the library. One row
    /// a hotel; the column named after a supplier holds that supplier's hotel codes as a comma list.
    /// </summary>
    public class HotelStaticData
    {
        private static readonly DataTable Hotels = Load();

        public string GTCityId { get; set; }
        public string GTHotelId { get; set; }

        private static DataTable Load()
        {
            DataSet data = new DataSet();
            data.ReadXml(Path.Combine(Path.GetDirectoryName(typeof(HotelStaticData).Assembly.Location), "StaticHotelData.xml"));
            return data.Tables[0];
        }

        public static string[] GetHotelId(string supplier, string GTCityId)
        {
            return Rows("GTCityId", GTCityId).Tables[0].Select()
                .SelectMany(r => Convert.ToString(r[supplier]).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                .ToArray();
        }

        public DataSet GetHotelDetailCityWise()
        {
            return Rows("GTCityId", GTCityId);
        }

        /// <summary>
        /// The hotel's row, or null when the static data has none.
        /// </summary>
        public DataSet GetHotelDetailByGTHotelId()
        {
            DataSet hotel = Rows("GTHotelId", GTHotelId);
            return hotel.Tables[0].Rows.Count > 0 ? hotel : null;
        }

        private static DataSet Rows(string column, string value)
        {
            DataTable table = Hotels.Clone();
            foreach (DataRow row in Hotels.Rows)
                if (Convert.ToString(row[column]) == value)
                    table.ImportRow(row);
            DataSet result = new DataSet();
            result.Tables.Add(table);
            return result;
        }
    }
}
