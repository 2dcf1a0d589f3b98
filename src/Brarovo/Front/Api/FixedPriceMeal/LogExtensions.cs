/*
 * Formats an order as "#number (id)" for log messages.
 */
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.FixedPriceMeal
{
    internal static class LogExtensions
    {
        public static string ToLogString(this IOrder order)
        {
            return $"#{order.Number} ({order.Id})";
        }
    }
}
