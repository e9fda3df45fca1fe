using System;
using System.Collections.Generic;
using System.Linq;

namespace HotelBookingEngine
{
    /// <summary>
    /// Maps the suppliers' board names to the master codes that Request.MealType uses.
    /// </summary>
    public static class MapHotelBoardBasis
    {
        private static readonly Dictionary<string, string> Boards = new Dictionary<string, string>
        {
            { "ROOM ONLY", "RO" },
            { "BED & BREAKFAST", "BB" },
            { "HALF BOARD", "HB" },
            { "FULL BOARD", "FB" },
            { "ALL INCLUSIVE", "AI" }
        };

        /// <summary>
        /// A board name in any case, written with "and" or "&amp;", gives its master code; a master
        /// code gives itself; an unknown board comes back unchanged.
        /// </summary>
        public static string GetMappedBoardBasis(string board)
        {
            string name = board.Trim().ToUpper().Replace(" AND ", " & ");
            if (IsMasterBoardBasis(name))
                return name;
            string code;
            return Boards.TryGetValue(name, out code) ? code : board;
        }

        public static bool IsMasterBoardBasis(string code)
        {
            return Boards.ContainsValue(code);
        }

        public static bool checkBoardBasisExist(string boards, string code)
        {
            return boards.Split(',').Any(b => string.Equals(b.Trim(), code, StringComparison.OrdinalIgnoreCase));
        }
    }
}
