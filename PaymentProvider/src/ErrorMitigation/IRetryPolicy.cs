using System.Threading.Tasks;

namespace UnityEngine.Purchasing.PaymentProviderService.ErrorMitigation
{
    /// <summary>
    /// A policy bound to one operation by IRetryPolicyProvider.ForOperation; running it runs the
    /// operation under the policy's retries.
    /// </summary>
    internal interface IRetryPolicy<T>
    {
        Task<T> ExecuteAsync();
    }
}
