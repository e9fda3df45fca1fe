/*
 * Shapes the room reply for one hotel: HotelRoomRS lists its RoomsType options, each with a price,
 * a board, flags and optional cancellation penalties. Each penalty is a date window with an
 * AmountPercentType holding an amount, a percent and a night count, and a BasisType that is one of
 * three fixed kinds.
 */
using System;

namespace HotelBookingEngine
{
    public class HotelRoomRS
    {
        public string EchoToken { get; set; }
        public string TransactionIdentifier { get; set; }
        public DateTime TimeStamp { get; set; }
        public int SourceId { get; set; }
        /// <summary>
        /// Holds the supplier's code until HotelProperty.GetHotelData prefixes it as
        /// "GTHotelId|supplierCode".
        /// </summary>
        public string HotelCode { get; set; }
        public string HotelName { get; set; }
        public string StarRating { get; set; }
        public string GTCityId { get; set; }
        public string CountryCode { get; set; }
        public RoomsType[] RoomTypes { get; set; }
    }

    public class RoomsType
    {
        public string Status { get; set; }
        public string RoomType { get; set; }
        public string Offer { get; set; }
        public string FilterMealType { get; set; }
        public string BoardBasis { get; set; }
        public string OtherFacilities { get; set; }
        /// <summary>
        /// Passed back unchanged as Accommodation.RoomTypeCode to pick this option for CheckRates
        /// and Book.
        /// </summary>
        public string RoomTypeCode { get; set; }
        public bool CheckCNX { get; set; }
        public bool CheckRatesMandatory { get; set; }
        public bool NonRefundable { get; set; }
        public decimal TotalPrice { get; set; }
        public BasicAmenity RoomAmenities { get; set; }
        public CancelPenaltiesType CancelPolicies { get; set; }
    }

    public class BasicAmenity
    {
    }

    public class CancelPenaltiesType
    {
        public CancelPenaltyType[] CancelPenalties { get; set; }
    }

    public class CancelPenaltyType
    {
        public AmountPercentType AmountPercent { get; set; }
        /// <summary>
        /// CancelPolicy.getCancelPolicyDeadLine moves Start and End earlier by the agent's
        /// PrePaymentDeadline, stopping at today. With 2 days, a window from 5 to 3 days ahead
        /// becomes 3 to 1 days ahead, and a date 1 day ahead becomes today.
        /// </summary>
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }

    public class AmountPercentType
    {
        public AmountPercentTypeBasisType BasisType { get; set; }
        public decimal Amount { get; set; }
        public decimal Percent { get; set; }
        public int NmbrOfNights { get; set; }
    }

    public enum AmountPercentTypeBasisType
    {
        FixedValue,
        NightsByPercent,
        NightsFromCost
    }
}
