/*
 * Two-valued switch, Error or Ignore, that shadows Newtonsoft's same-named enum inside this
 * namespace.
 */
using Newtonsoft.Json;

namespace UnityEngine.Purchasing.PaymentProviderService.Http
{
    internal enum MissingMemberHandling
    {
        Error,
        Ignore,
    }
}
