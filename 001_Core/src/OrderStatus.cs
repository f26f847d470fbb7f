/*
 * Lists four order states; each takes its default number, 0 through 3, in declared order.
 */
namespace com.dalderix.Core;

public enum OrderStatus
{
    Pending,
    Paid,
    Shipped,
    Refunded,
}
