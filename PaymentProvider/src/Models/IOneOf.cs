/*
 * Union-style value exposing the runtime Type and the boxed Value it currently holds.
 */
using System;
using UnityEngine.Purchasing.PaymentProviderService.Http;

namespace UnityEngine.Purchasing.PaymentProviderService.Models
{
    internal interface IOneOf
    {
        Type Type { get; }
        object Value { get; }
    }
}
