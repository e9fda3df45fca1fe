/*
 * Tests run W2M's engine jobs (search, price, check rates, book and cancel) against a
 * SupplierService started in-process by a class fixture. The fixture points W2M's static
 * HotelActionURL at that service. xUnit builds a new W2MTests per test, so each test has its own
 * trace id, and every request helper stamps it. A test's later steps therefore find what earlier
 * ones stored under that trace, such as the rooms under Rooms/ParseRS_<trace>_W2M or the
 * CheckRates response copied at booking. Tests that need a second, unrelated flow create another
 * W2MTests, which brings a new trace id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core;
using HotelBookingEngine;
using HotelSources;
using SupplierStub;
using Xunit;

namespace HotelSources.Tests
{
    /// <summary>
    /// xUnit builds one fixture for the whole class and disposes it after the last test, so the
    /// service is started once and shared by every test and by the extra instances some tests
    /// create.
    /// </summary>
    public class SupplierFixture : IDisposable
    {
        public SupplierService Supplier { get; } = new SupplierService(0);

        public SupplierFixture()
        {
            Supplier.Start();
            // HotelActionURL is static, so every W2M object in the process, not just those of this
            // class, sends its calls to the service once this has run.
            W2M.HotelActionURL = Supplier.BaseUrl;
        }

        public void Dispose()
        {
            Supplier.Dispose();
        }
    }

    /// <summary>
    /// W2M's jobs as the engine calls them, against the supplier's stand-in started in-process.
    /// The stay is 3 nights, 40 days ahead.
    /// </summary>
    public class W2MTests : IClassFixture<SupplierFixture>
    {
        /// <summary>
        /// Static and taken from DateTime.Today, so all instances share one arrival, and the
        /// expected penalty dates below are counted back from it.
        /// </summary>
        private static readonly DateTime Arrival = DateTime.Today.AddDays(40);
        /// <summary>
        /// A new GUID per test instance, in the N format: 32 hex digits with no hyphens.
        /// </summary>
        private readonly string traceId = Guid.NewGuid().ToString("N");
        private readonly W2M w2m = new W2M();

        /// <summary>
        /// The defaults give one room in zone ZN01 priced in EUR with no meal filter. `zones` may
        /// hold several comma-separated codes. Each room gets the same two-guest count. The GBP
        /// conversion factor of 100 is what the INR test multiplies by.
        /// </summary>
        private HotelSearchRQ SearchRQ(string zones = "ZN01", string currency = "EUR", int rooms = 1, string mealType = null)
        {
            return new HotelSearchRQ
            {
                TraceId = traceId,
                AgentSupplierMapping = new List<AgentSupplierMapping>(),
                CurrencyConversion = new List<CurrencyConversion> { new CurrencyConversion { FromCurrency = "GBP", CurrentConversionFactor = 100 } },
                GeneralInfo = new GeneralInfo { ClientNationality = "UK", ClientCountry = "GB", RequestedCurrency = currency },
                Request = new Request
                {
                    MealType = mealType,
                    HotelCity = new HotelCity { GTCityId = "101", W2MCode = zones, CountryCode = "ES" },
                    StayDateRange = new StayDateRange { Start = Arrival, End = Arrival.AddDays(3) },
                    Rooms = Enumerable.Range(0, rooms).Select(r => new RoomStayCandidatesType { GuestCounts = new List<GuestCountType> { new GuestCountType { PaxCode = "10", Count = "2" } } }).ToArray()
                }
            };
        }

        /// <summary>
        /// W2M.Search fills a response passed by ref, so it starts with an empty stay list and a
        /// Filter, which the meal test reads back.
        /// </summary>
        private HotelSearchRS Search(HotelSearchRQ request)
        {
            HotelSearchRS response = new HotelSearchRS { HotelStays = new List<HotelStay>(), Filter = new Filter() };
            w2m.Search(request, ref response);
            return response;
        }

        /// <summary>
        /// Always prices against the default search request, so the hotel id alone picks what is
        /// priced. A third segment, as in 5003|H1003|FB, selects a board.
        /// </summary>
        private HotelRoomRS Price(string hotelId)
        {
            return Common.Deserialize<HotelRoomRS>(w2m.Price(SearchRQ(), hotelId));
        }

        /// <summary>
        /// PrePaymentDeadline 2 is what moves each penalty window two days earlier in the
        /// CheckRates test.
        /// </summary>
        private CheckRatesRS CheckRates(string roomTypeCode)
        {
            return Common.Deserialize<CheckRatesRS>(w2m.CheckRates(new CheckRatesRQ
            {
                TraceId = traceId,
                AgentSupplierMapping = new List<AgentSupplierMapping>(),
                Accommodation = new Accommodation { RoomTypeCode = roomTypeCode },
                StayDateRange = new StayDateRange { Start = Arrival, End = Arrival.AddDays(3) },
                GeneralInfo = new GeneralInfo { RequestedCurrency = "EUR" },
                Agent = new Agent { PrePaymentDeadline = 2, UserName = "agent" }
            }));
        }

        /// <summary>
        /// Returns the raw reply, which is an empty string when booking fails. FileBookingId is
        /// built from the trace so tests can find the audit path and the echoed id.
        /// </summary>
        private string Book(string roomTypeCode)
        {
            return w2m.Book(new HotelBookRQ
            {
                TraceId = traceId,
                FileBookingId = "FB-" + traceId,
                AgentSupplierMapping = new List<AgentSupplierMapping>(),
                Agent = new Agent { UserName = "agent" },
                GeneralInfo = new GeneralInfo { ClientNationality = "GB", ClientCountry = "GB", RequestedCurrency = "EUR" },
                StayDateRange = new StayDateRange { Start = Arrival, End = Arrival.AddDays(3) },
                Accommodation = new Accommodation { RoomTypeCode = roomTypeCode },
                Rooms = new List<RoomInfo> { new RoomInfo { TotalAdult = 2, Adults = new List<Paxinfo> { new Paxinfo { FirstName = "Ann", LastName = "Lee" }, new Paxinfo { FirstName = "Bo", LastName = "Lee" } } } }
            });
        }

        private string Cancel(string locator)
        {
            return w2m.CancelBookingRQRS(new HotelCancelRQRS { TraceId = traceId, AgentSupplierMapping = new List<AgentSupplierMapping>(), SupplierRef = locator, FileBookingId = "FB-" + traceId });
        }

        /// <summary>
        /// Book returns an empty string when no CheckRates ran on the trace (see FailedSteps), so
        /// the CheckRates call is needed here and not only for its assertion. Index 0 is the BB
        /// room at 240.00.
        /// </summary>
        private HotelBookRS BookFirstRoom()
        {
            string room = Price("5001|H1001").RoomTypes[0].RoomTypeCode;
            Assert.Equal("Success", CheckRates(room).Status);
            return Common.Deserialize<HotelBookRS>(Book(room));
        }

        #region Jobs
        [Fact]
        public void CitySearch_GivesStaticCodesAndNamesAndTheStaysCheapestPrice()
        {
            HotelSearchRS response = Search(SearchRQ());

            Assert.Equal(new[] { "5001|H1001", "5002|H1002", "5003|H1003", "5004|H2001", "5005|H2002" }, response.HotelStays.Select(h => h.BasicPropertyInfo.HotelCode).OrderBy(c => c));
            HotelStay central = response.HotelStays.Single(h => h.BasicPropertyInfo.HotelCode == "5001|H1001");
            Assert.Equal("Grand Central Hotel", central.BasicPropertyInfo.HotelName);
            // The cheapest OK option, Room Only at 65 a night, for 3 nights.
            Assert.Equal(195.00m, central.TotalAmount);
            Assert.Equal("RO", central.BasicPropertyInfo.BedType);

            // A fresh instance runs the two-room search under a new trace id. Two rooms at 195.00
            // each give 390.00.
            W2MTests other = new W2MTests();
            Assert.Equal(390.00m, other.Search(other.SearchRQ(rooms: 2)).HotelStays.Single(h => h.BasicPropertyInfo.HotelCode == "5001|H1001").TotalAmount);
        }

        [Fact]
        public void TwoZoneSearch_GivesTheHotelsOfBothZonesThatTheStaticDataHolds()
        {
            HotelSearchRS response = Search(SearchRQ("ZN01,ZN02"));

            // H1009 of zone ZN01 is not in the static data and is left out.
            Assert.Equal(new[] { "5001|H1001", "5002|H1002", "5003|H1003", "5004|H2001", "5005|H2002" }, response.HotelStays.Select(h => h.BasicPropertyInfo.HotelCode).OrderBy(c => c));
            // 420.00 over three nights is 140.00 a night for H2001 in zone ZN02.
            Assert.Equal(420.00m, response.HotelStays.Single(h => h.BasicPropertyInfo.HotelCode == "5004|H2001").TotalAmount);
        }

        [Fact]
        public void MealFilteredRepeat_KeepsOnlyHotelsAndPricesOfTheBoard()
        {
            // The unfiltered search comes first on the same trace, so the BB search that follows
            // is a repeat of it.
            Search(SearchRQ("ZN01,ZN02"));

            HotelSearchRS response = Search(SearchRQ("ZN01,ZN02", mealType: "BB"));

            // Codes gain a |BB segment, and H2001 drops out because it has no BB option; 240.00 is
            // 80.00 a night.
            Assert.Equal(new[] { "5001|H1001|BB", "5002|H1002|BB", "5003|H1003|BB", "5005|H2002|BB" }, response.HotelStays.Select(h => h.BasicPropertyInfo.HotelCode).OrderBy(c => c));
            Assert.Equal(240.00m, response.HotelStays.Single(h => h.BasicPropertyInfo.HotelCode == "5001|H1001|BB").TotalAmount);
            Assert.Equal("BB", response.Filter.Meals);
        }

        [Fact]
        public void Price_ListsTheHotelsRoomsThatAreNotOnRequest()
        {
            HotelRoomRS rooms = Price("5001|H1001");

            Assert.Equal("5001|H1001", rooms.HotelCode);
            Assert.Equal("Grand Central Hotel", rooms.HotelName);
            // Rooms come BB first, then RO, and the BB room's code is the one the later tests
            // reuse.
            Assert.Equal(new[] { "BB", "RO" }, rooms.RoomTypes.Select(r => r.BoardBasis));
            Assert.Equal(new[] { 240.00m, 195.00m }, rooms.RoomTypes.Select(r => r.TotalPrice));
            Assert.True(rooms.RoomTypes[1].NonRefundable);
            // The room code is pipe-separated: part 1 is the supplier hotel code, part 2 is taken
            // as given, and part 3 is encoded. Here part 3 decodes to the price, the currency and
            // the literal "supplierdeadline", which shows no deadline is known before CheckRates.
            string[] code = rooms.RoomTypes[0].RoomTypeCode.Split('|');
            Assert.Equal(new[] { "H1001", "15" }, code.Skip(1).Take(2));
            Assert.Equal("240.00|EUR|supplierdeadline", EncryptDecryptData.Decode(code[3]));
        }

        [Fact]
        public void CheckRates_DropsFreeWindowsAndAppliesTheAgentsDeadlineToEveryKindOfRule()
        {
            CheckRatesRS rates = CheckRates(Price("5001|H1001").RoomTypes[0].RoomTypeCode);

            Assert.Equal("Success", rates.Status);
            Assert.Equal("240.00", rates.TotalAmount);
            // A fixed price 14..8 days out, 50% 7..3 days out and one night 2..0 days out, each
            // moved 2 days earlier and charged the whole total; the free rule 30..15 is dropped.
            CancelPenaltyType[] penalties = rates.CancelPolicies.CancelPenalties;
            Assert.Equal(new[] { Arrival.AddDays(-16), Arrival.AddDays(-9), Arrival.AddDays(-4) }, penalties.Select(p => p.Start));
            Assert.Equal(new[] { Arrival.AddDays(-10), Arrival.AddDays(-5), Arrival.AddDays(-2) }, penalties.Select(p => p.End));
            // Every penalty is checked as a tuple so that amount and basis fail together.
            Assert.All(penalties, p => Assert.Equal((240.00m, AmountPercentTypeBasisType.FixedValue), (p.AmountPercent.Amount, p.AmountPercent.BasisType)));

            // A rule without DateFrom runs from today to 12 days out (10, less the agent's 2).
            W2MTests other = new W2MTests();
            // A second instance keeps this price and check-rates pair off the first trace's saved
            // rooms. The FB meal segment leaves exactly one room.
            CancelPenaltyType fromToday = other.CheckRates(other.Price("5003|H1003|FB").RoomTypes.Single().RoomTypeCode).CancelPolicies.CancelPenalties.Single();
            Assert.Equal((DateTime.Today, Arrival.AddDays(-12)), (fromToday.Start, fromToday.End));
        }

        [Fact]
        public void Book_GivesTheSuppliersLocator()
        {
            HotelBookRS booking = BookFirstRoom();

            Assert.Equal("Success", booking.Status);
            Assert.Equal("FB-" + traceId, booking.FileBookingId);
            // Only non-empty is checked, because the locator is assigned by the service.
            Assert.False(string.IsNullOrEmpty(booking.SupplierRef));
            // IsSaveBookingLogs is "1": the trace's stored XML is copied under the booking.
            Assert.True(Audit.IsExist("Bookings/FB-" + traceId + "/Booking/CheckRates_RS_" + traceId, ""));
        }

        [Fact]
        public void Cancel_ConfirmsTheBooking()
        {
            string locator = BookFirstRoom().SupplierRef;

            HotelCancelRQRS cancel = Common.Deserialize<HotelCancelRQRS>(Cancel(locator));

            Assert.Equal("Confirmed", cancel.CancelStatus);
            // The cancel reply echoes the booking locator as CancelId.
            Assert.Equal(locator, cancel.CancelId);
        }
        #endregion

        #region Rules
        [Fact]
        public void OtherCurrency_AsksForGbpAndConvertsWithTheGbpFactor()
        {
            // INR is neither EUR nor GBP here. The only conversion entry SearchRQ supplies is GBP
            // with factor 100, and the expected total comes from it.
            HotelSearchRS response = Search(SearchRQ(currency: "INR"));

            // 195.00 EUR is 167.70 GBP at the stand-in's rate, times the GBP factor 100.
            Assert.Equal(16770.00m, response.HotelStays.Single(h => h.BasicPropertyInfo.HotelCode == "5001|H1001").TotalAmount);
        }

        [Fact]
        public void Price_WithAMealSegment_KeepsOnlyRoomsOfThatBoard()
        {
            HotelRoomRS rooms = Price("5003|H1003|FB");

            Assert.Equal("FB", rooms.RoomTypes.Single().BoardBasis);
            // 780.00 over three nights is 260.00 a night.
            Assert.Equal(780.00m, rooms.RoomTypes.Single().TotalPrice);
        }

        [Fact]
        public void CheckRates_ChangedPrice_ReplacesTheSavedRoomsPriceAndPutsTheDeadlineInItsCode()
        {
            RoomsType[] listed = Price("5002|H1002").RoomTypes;

            // listed[1] was priced at 174.00; CheckRates returns 183.00 and flags the change.
            CheckRatesRS rates = CheckRates(listed[1].RoomTypeCode);

            Assert.Equal("183.00", rates.TotalAmount);
            Assert.Contains("warnPriceChanged", rates.ImportantInfo);
            RoomsType[] saved = Common.Deserialize<HotelRoomRS>(Audit.FetchHotelXml("Rooms/ParseRS_" + traceId + "_W2M", "")).RoomTypes;
            // Only the re-checked room is changed. The first keeps its 150.00 and its code.
            Assert.Equal(new[] { 150.00m, 183.00m }, saved.Select(r => r.TotalPrice));
            Assert.Equal(listed[0].RoomTypeCode, saved[0].RoomTypeCode);
            // The code's encoded part still holds the listed 174.00. Its deadline field, though,
            // now holds a date five days before arrival, formatted with the current culture just
            // as the expected string is built.
            string info = EncryptDecryptData.Decode(saved[1].RoomTypeCode.Split('|')[3]);
            Assert.Equal("174.00|EUR|" + Arrival.AddDays(-5), info);
            // The saved room now carries the single penalty returned by CheckRates.
            Assert.Single(saved[1].CancelPolicies.CancelPenalties);
        }

        [Fact]
        public void FailedSteps_GiveNoBookingNoCancellationAndAnErrorRS()
        {
            string room = Price("5001|H1001").RoomTypes[0].RoomTypeCode;

            // Booking without a prior CheckRates on this trace returns an empty string.
            Assert.Equal("", Book(room));
            // An unknown locator cancels nothing and returns an empty string.
            Assert.Equal("", Cancel("NOSUCHREF"));
            // H1009 is absent from the static data, so pricing it returns an ErrorRS document
            // instead of throwing.
            Assert.StartsWith("<ErrorRS>", w2m.Price(SearchRQ(), "9999|H1009"));
        }
        #endregion
    }
}
