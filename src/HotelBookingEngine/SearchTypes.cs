/*
 * Carries the search step. HotelSearchRQ holds who is asking (GeneralInfo), currency data and the
 * Request with its city, stay and rooms. HotelSearchRS collects one HotelStay per hotel found,
 * plus a Filter. Supplier codes travel in HotelCity next to the engine's own GTCityId, and the
 * hotel code in BasicPropertyInfoType changes form once the static content is filled in.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace HotelBookingEngine
{
    /// <summary>
    /// W2M is the only source listed.
    /// </summary>
    public enum HotelSource
    {
        W2M
    }

    public class AgentSupplierMapping
    {
    }

    public class HotelSearchRQ
    {
        public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        public string TraceId { get; set; }
        public string EchoToken { get; set; }
        public Request Request { get; set; }
        public GeneralInfo GeneralInfo { get; set; }
        public DataSet dsHotelData { get; set; }
        public List<CurrencyConversion> CurrencyConversion { get; set; }
    }

    public class GeneralInfo
    {
        public string ClientNationality { get; set; }
        public string ClientCountry { get; set; }
        public string RequestedCurrency { get; set; }
    }

    public class CurrencyConversion
    {
        public string FromCurrency { get; set; }
        public decimal CurrentConversionFactor { get; set; }
    }

    public class Request
    {
        /// <summary>
        /// A master board code, one of RO, BB, HB, FB or AI as MapHotelBoardBasis maps them.
        /// </summary>
        public string MealType { get; set; }
        public HotelRef HotelRef { get; set; }
        public HotelCity HotelCity { get; set; }
        /// <summary>
        /// One entry per room, each listing its guests by PaxCode and Count.
        /// </summary>
        public RoomStayCandidatesType[] Rooms { get; set; }
        public StayDateRange StayDateRange { get; set; }
    }

    public class HotelRef
    {
        public string HotelId { get; set; }
    }

    public class HotelCity
    {
        /// <summary>The supplier's zone code, or a comma list of them for a multi-zone city.</summary>
        public string W2MCode { get; set; }
        /// <summary>
        /// Matched against the GTCityId column of the static data, whose rows give the supplier's
        /// hotel codes for the city.
        /// </summary>
        public string GTCityId { get; set; }
        /// <summary>The supplier's hotel codes to ask for, as a comma list.</summary>
        public string W2MHC { get; set; }
        public string CountryCode { get; set; }
    }

    public class StayDateRange
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }

    public class RoomStayCandidatesType
    {
        public List<GuestCountType> GuestCounts { get; set; }
    }

    public class GuestCountType
    {
        /// <summary>"10" for an adult, "8" for a child.</summary>
        public string PaxCode { get; set; }
        /// <summary>
        /// A count kept as text, such as "2" for the two adults in Program.
        /// </summary>
        public string Count { get; set; }
        /// <summary>A comma list of ages, one per child.</summary>
        public string Age { get; set; }
    }

    public class HotelSearchRS
    {
        public List<HotelStay> HotelStays { get; set; }
        public Filter Filter { get; set; }
    }

    public class Filter
    {
        public string Meals { get; set; }
        public string HotelRating { get; set; }
    }

    public class HotelStay
    {
        public int SourceId { get; set; }
        public BasicPropertyInfoType BasicPropertyInfo { get; set; }
        /// <summary>
        /// A decimal, unlike CheckRatesRS.TotalAmount, which is a string.
        /// </summary>
        public decimal TotalAmount { get; set; }
    }

    public class BasicPropertyInfoType
    {
        /// <summary>
        /// Arrives as the supplier's code, and GetCommonHotelInfo_V1 changes it. If the map holds
        /// "H1" with GTHotelId "500", the code becomes "500|H1"; if the map does not hold "H1", it
        /// becomes "|H1".
        /// </summary>
        public string HotelCode { get; set; }
        public string HotelName { get; set; }
        public string StarRating { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public string HotelPictures { get; set; }
        public string HotelDescription { get; set; }
        public string Meals { get; set; }
        public string Offer { get; set; }
        public string BedType { get; set; }
        public AddressType Address { get; set; }
    }

    public class AddressType
    {
        /// <summary>
        /// Filled with the single static Address line when that is non-empty; otherwise left as it
        /// was.
        /// </summary>
        public string[] AddressLines { get; set; }
    }
}
