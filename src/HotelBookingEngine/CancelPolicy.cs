using System;
using System.Collections.Generic;

namespace HotelBookingEngine
{
    public static class CancelPolicy
    {
        /// <summary>
        /// Moves the window earlier by the agent's PrePaymentDeadline days, not before today, and
        /// adds it to the list.
        /// </summary>
        public static void getCancelPolicyDeadLine(ref CancelPenaltyType policy, Agent agent, DateTime start, DateTime end, string traceId, string supplier, ref List<CancelPenaltyType> policies)
        {
            DateTime today = DateTime.Now.Date;
            policy.Start = start.AddDays(-agent.PrePaymentDeadline) > today ? start.AddDays(-agent.PrePaymentDeadline) : today;
            policy.End = end.AddDays(-agent.PrePaymentDeadline) > today ? end.AddDays(-agent.PrePaymentDeadline) : today;
            policies.Add(policy);
        }
    }
}
