/*
 * Contract to run an async call and map the service exceptions it throws.
 */
using System;
using System.Threading.Tasks;

namespace UnityEngine.Purchasing.PaymentProviderService
{
    interface IPaymentProviderServiceExceptionMapper
    {
        Task<T> InvokeAndMapServiceExceptions<T>(Func<Task<T>> caller);
    }
}
