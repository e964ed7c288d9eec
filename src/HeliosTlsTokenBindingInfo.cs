/*
 * Holds the provided and referred token-binding IDs from a TLS request and hands out copies, so
 * callers cannot change the stored arrays.
 */
using System;

namespace Microsoft.AspNet.Loader.IIS.Infrastructure
{
    internal sealed class HeliosTlsTokenBindingInfo : ITlsTokenBindingInfo
    {
        private readonly Byte[] _providedBindingId;
        private readonly Byte[] _referredBindingId;

        public HeliosTlsTokenBindingInfo(Byte[] providedBindingId, Byte[] referredBindingId)
        {
            _providedBindingId = providedBindingId;
            _referredBindingId = referredBindingId;
        }

        /// <summary>
        /// Missing IDs stay null; otherwise each call returns a fresh copy of the bytes.
        /// </summary>
        public Byte[] GetProvidedTokenBindingId()
        {
            if (_providedBindingId == null)
            {
                return null;
            }

            return (Byte[])_providedBindingId.Clone();
        }

        public Byte[] GetReferredTokenBindingId()
        {
            if (_referredBindingId == null)
            {
                return null;
            }

            return (Byte[])_referredBindingId.Clone();
        }
    }
}
