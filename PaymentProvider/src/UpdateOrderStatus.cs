/*
 * Two target states for an order update, both also present in OrderStatus.
 */
namespace UnityEngine.Purchasing.PaymentProviderService
{
    enum UpdateOrderStatus
    {
        Fulfilled,
        Cancelled,
    }
}
