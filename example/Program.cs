// Plays the booking engine's part: search -> Price -> CheckRates -> Book -> cancel on a sample city
// of the static data, against the supplier's service at the base URL given as the argument.
using System;
using System.Collections.Generic;
using System.Linq;
using Core;
using HotelBookingEngine;
using HotelSources;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Each step feeds the next: the first hotel of the search is priced, the first room type
        /// of that price reply is checked and booked, and the booking's locator is cancelled. Only
        /// the first argument is read, and starting with none throws IndexOutOfRangeException here.
        /// </summary>
        public static void Main(string[] args)
        {
            // Trimming before appending gives exactly one trailing slash whether or not the
            // argument ends with one. HotelActionURL is set through the type, so it is static and
            // must be set before the first W2M call.
            W2M.HotelActionURL = args[0].TrimEnd('/') + "/";
            // One id in "N" form (32 hex digits, no hyphens) goes into every request below as
            // TraceId, and on the search also as EchoToken, so all five calls share it.
            string traceId = Guid.NewGuid().ToString("N");
            // Thirty-five to thirty-eight days ahead is three nights. The same object goes into
            // CheckRates and Book, so every step asks about the same dates.
            StayDateRange stay = new StayDateRange { Start = DateTime.Today.AddDays(35), End = DateTime.Today.AddDays(38) };
            // The printouts below add " EUR" by hand, so they read right only while
            // RequestedCurrency stays "EUR".
            GeneralInfo info = new GeneralInfo { ClientNationality = "GB", ClientCountry = "GB", RequestedCurrency = "EUR" };
            W2M w2m = new W2M();

            // Asks for one room with two guests of PaxCode "10", which GuestCountType marks as
            // adults; Price later reuses this whole request.
            HotelSearchRQ search = new HotelSearchRQ
            {
                TraceId = traceId,
                EchoToken = traceId,
                AgentSupplierMapping = new List<AgentSupplierMapping>(),
                CurrencyConversion = new List<CurrencyConversion>(),
                GeneralInfo = info,
                Request = new Request
                {
                    HotelCity = new HotelCity { GTCityId = "101", W2MCode = "ZN01", CountryCode = "ES" },
                    StayDateRange = stay,
                    Rooms = new[] { new RoomStayCandidatesType { GuestCounts = new List<GuestCountType> { new GuestCountType { PaxCode = "10", Count = "2" } } } }
                }
            };
            // Search fills this response, passed by ref, instead of returning one. HotelStays
            // starts as an empty list so the count below can be read.
            HotelSearchRS hotels = new HotelSearchRS { HotelStays = new List<HotelStay>(), Filter = new Filter() };
            w2m.Search(search, ref hotels);
            Console.WriteLine("Search: " + hotels.HotelStays.Count + " hotels");
            foreach (HotelStay hotel in hotels.HotelStays)
                Console.WriteLine("  " + hotel.BasicPropertyInfo.HotelCode + "  " + hotel.BasicPropertyInfo.HotelName + "  " + hotel.BasicPropertyInfo.BedType + "  " + hotel.TotalAmount + " EUR");
            // Every later step starts from HotelStays[0], so an empty search ends the run here.
            if (hotels.HotelStays.Count == 0)
                return;

            // Price answers with XML text, which is read back through Common.Deserialize. A reply
            // whose root is not HotelRoomRS, such as the ErrorRS of Audit.SerializeError, throws
            // InvalidOperationException here.
            HotelRoomRS rooms = Common.Deserialize<HotelRoomRS>(w2m.Price(search, hotels.HotelStays[0].BasicPropertyInfo.HotelCode));
            Console.WriteLine("Rooms of " + rooms.HotelName + ":");
            foreach (RoomsType room in rooms.RoomTypes)
                Console.WriteLine("  " + room.RoomTypeCode + "  " + room.RoomType + "  " + room.BoardBasis + "  " + room.TotalPrice + " EUR");

            // With PrePaymentDeadline 2, CancelPolicy.getCancelPolicyDeadLine moves a penalty
            // window two days earlier, never before today.
            Agent agent = new Agent { PrePaymentDeadline = 2, UserName = "example" };
            // The chosen room's code goes on unchanged; this one Accommodation object is the only
            // room choice that CheckRates and Book receive.
            Accommodation accommodation = new Accommodation { RoomTypeCode = rooms.RoomTypes[0].RoomTypeCode };
            CheckRatesRS rates = Common.Deserialize<CheckRatesRS>(w2m.CheckRates(new CheckRatesRQ
            {
                TraceId = traceId, AgentSupplierMapping = new List<AgentSupplierMapping>(), CurrencyConversion = new List<CurrencyConversion>(),
                Accommodation = accommodation, StayDateRange = stay, GeneralInfo = info, Agent = agent
            }));
            Console.WriteLine("CheckRates: " + rates.Status + ", total " + rates.TotalAmount + " EUR" + (string.IsNullOrEmpty(rates.ImportantInfo) ? "" : ", " + rates.ImportantInfo));
            // A null CancelPolicies or a null CancelPenalties makes the ?. chain give null, and
            // the empty array then skips the loop.
            foreach (CancelPenaltyType penalty in rates.CancelPolicies?.CancelPenalties ?? new CancelPenaltyType[0])
                Console.WriteLine("  cancellation from " + penalty.Start.ToString("yyyy-MM-dd") + " to " + penalty.End.ToString("yyyy-MM-dd") + ": " + penalty.AmountPercent.Amount + " EUR");

            // "FB" plus the local time to the second makes 16 characters; two runs within the same
            // second get the same id.
            string fileBookingId = "FB" + DateTime.Now.ToString("yyyyMMddHHmmss");
            // TotalAdult and the two named adults agree with the search's Count of "2".
            HotelBookRS booking = Common.Deserialize<HotelBookRS>(w2m.Book(new HotelBookRQ
            {
                TraceId = traceId, FileBookingId = fileBookingId, AgentSupplierMapping = new List<AgentSupplierMapping>(), Agent = agent,
                GeneralInfo = info, StayDateRange = stay, Accommodation = accommodation,
                Rooms = new List<RoomInfo> { new RoomInfo { TotalAdult = 2, Adults = new List<Paxinfo> { new Paxinfo { FirstName = "Ann", LastName = "Smith" }, new Paxinfo { FirstName = "John", LastName = "Smith" } } } }
            }));
            Console.WriteLine("Book: " + booking.Status + ", locator " + booking.SupplierRef);

            // The cancel request carries the locator from Book and the same FileBookingId. Its
            // reply comes back in the same type, and its CancelStatus is printed.
            HotelCancelRQRS cancel = Common.Deserialize<HotelCancelRQRS>(w2m.CancelBookingRQRS(new HotelCancelRQRS
            {
                TraceId = traceId, AgentSupplierMapping = new List<AgentSupplierMapping>(), SupplierRef = booking.SupplierRef, FileBookingId = fileBookingId
            }));
            Console.WriteLine("Cancel: " + cancel.CancelStatus);
        }
    }
}
