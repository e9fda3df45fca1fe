using System.Collections.Generic;

namespace HotelBookingEngine
{
    public static class HotelRoomsInfo
    {
        /// <summary>
        /// One display string of the list: room names per unit, or boards per room.
        /// </summary>
        public static string GetHotelRoomInfo(List<string> items)
        {
            return string.Join(", ", items);
        }
    }
}
