using System;
using System.Text;

namespace HotelBookingEngine
{
    /// <summary>
    /// A reversible encoding of the info that rides as the last '|' segment of RoomTypeCode.
    /// Base64 holds neither '|' nor '^'.
    /// </summary>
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
