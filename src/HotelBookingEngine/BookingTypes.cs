/*
 * Data-only classes for the CheckRates, Book and cancel steps; they are passed to an IHotel
 * adapter, and its string replies are deserialised into them. CheckRatesRQ and HotelBookRQ share
 * Agent, Accommodation, StayDateRange and GeneralInfo, so one chosen room and stay can go to both.
 * HotelCancelRQRS is both the cancel request and its reply: Program sends SupplierRef and
 * FileBookingId and reads CancelStatus back.
 */
using System.Collections.Generic;

namespace HotelBookingEngine
{
    public class Agent
    {
        /// <summary>Days before the supplier's cancellation deadline that the agent must pay.</summary>
        public int PrePaymentDeadline { get; set; }
        public string UserName { get; set; }
    }

    public class Accommodation
    {
        /// <summary>
        /// Taken from a RoomsType of the Price reply. Per EncryptDecryptData its last '|' segment
        /// carries Base64 data, so it must pass through unchanged.
        /// </summary>
        public string RoomTypeCode { get; set; }
    }

    public class CheckRatesRQ
    {
        public string TraceId { get; set; }
        public string Remarks { get; set; }
        public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        public Accommodation Accommodation { get; set; }
        public StayDateRange StayDateRange { get; set; }
        public GeneralInfo GeneralInfo { get; set; }
        public List<CurrencyConversion> CurrencyConversion { get; set; }
        public Agent Agent { get; set; }
    }

    public class CheckRatesRS
    {
        public string TraceId { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Held as a string, whereas HotelStay.TotalAmount and RoomsType.TotalPrice are decimals.
        /// </summary>
        public string TotalAmount { get; set; }
        public string ImportantInfo { get; set; }
        public CancelPenaltiesType CancelPolicies { get; set; }
    }

    public class HotelBookRQ
    {
        public string TraceId { get; set; }
        /// <summary>
        /// The engine's own booking id; Audit names a booking's file and its copied logs after it.
        /// </summary>
        public string FileBookingId { get; set; }
        public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        public Agent Agent { get; set; }
        public List<RoomInfo> Rooms { get; set; }
        public GeneralInfo GeneralInfo { get; set; }
        public StayDateRange StayDateRange { get; set; }
        public Accommodation Accommodation { get; set; }
    }

    public class RoomInfo
    {
        public List<Paxinfo> Adults { get; set; }
        public List<Paxinfo> Childs { get; set; }
        /// <summary>
        /// Held apart from the Adults list; Program sets it to 2 and lists two adults.
        /// </summary>
        public int TotalAdult { get; set; }
        public int TotalChild { get; set; }
    }

    public class Paxinfo
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Age { get; set; }
    }

    public class HotelBookRS
    {
        public string FileBookingId { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// The supplier's locator, which HotelCancelRQRS.SupplierRef sends back to cancel the
        /// booking.
        /// </summary>
        public string SupplierRef { get; set; }
    }

    public class HotelCancelRQRS
    {
        public string TraceId { get; set; }
        public List<AgentSupplierMapping> AgentSupplierMapping { get; set; }
        public string SupplierRef { get; set; }
        public string FileBookingId { get; set; }
        public string CancelId { get; set; }
        public string CancelStatus { get; set; }
    }
}
