using System;
using System.Runtime;
using System.Threading.Tasks;

namespace UnityEngine.Purchasing.PaymentProviderService.ErrorMitigation
{
    internal delegate Exception ExceptionPredicate(Exception ex);

    /// <summary>
    /// There are two overloads. The Func&lt;int, Task&lt;T&gt;&gt; form receives the attempt
    /// number, so the operation can change its behaviour per retry, such as a longer back-off. The
    /// Func&lt;Task&lt;T&gt;&gt; form is for operations that do not need the count.
    /// </summary>
    internal interface IRetryPolicyProvider
    {
        /// <summary>
        /// Get an IRetryPolicy applicable for a specific operation.
        /// </summary>
        /// <remarks>
        /// This method should be used when the operation takes the retry attempt as
        /// an argument for increased back-off times for example
        ///
        /// For an non-argument overload of this method - see
        /// <see cref="IRetryPolicyProvider.ForOperation&lt;T&gt;(System.Func&lt;Task&lt;T&gt;&gt;)"/>
        /// </remarks>
        /// <param name="operation">An operation to be executed according to a retry policy</param>
        /// <returns>IRetryPolicy to be applied to the operation</returns>
        IRetryPolicy<T> ForOperation<T>(Func<int, Task<T>> operation);

        /// <summary>
        /// Get an IRetryPolicy applicable for a specific operation.
        /// </summary>
        /// <remarks>
        /// For an overload of this method that takes an attempt-count argument - see
        /// <see cref="IRetryPolicyProvider.ForOperation&lt;T&gt;(System.Func&lt;int, Task&lt;T&gt;&gt;)" />
        /// </remarks>
        /// <param name="operation">An operation to be executed according to a retry policy</param>
        /// <returns>IRetryPolicy to be applied to the operation</returns>
        IRetryPolicy<T> ForOperation<T>(Func<Task<T>> operation);
    }
}
