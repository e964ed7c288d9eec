/*
 * Exposes the provided and referred Token Binding IDs of a TLS connection.
 */
using System;

namespace Microsoft.AspNet.Loader.IIS;

public interface ITlsTokenBindingInfo
{
    Byte[] GetProvidedTokenBindingId();

    Byte[] GetReferredTokenBindingId();
}
