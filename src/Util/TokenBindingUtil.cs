using System;

namespace Microsoft.AspNet.Loader.IIS.Util;

/// <summary>
/// Reads a token binding message (RFC 8471): a list of TokenBindings, each a type, a TokenBindingID
/// (the key parameters byte and the length-prefixed key), a signature and extensions. Lengths are
/// two bytes, big-endian.
/// </summary>
internal static unsafe class TokenBindingUtil
{
    private const Byte ProvidedTokenBinding = 0;
    private const Byte ReferredTokenBinding = 1;

    internal static void GetTokenBindingIds(Byte* pMessage, UInt32 messageSize, out Byte[] providedTokenBindingId, out Byte[] referredTokenBindingId)
    {
        providedTokenBindingId = null;
        referredTokenBindingId = null;
        var message = new ReadOnlySpan<Byte>(pMessage, checked((Int32)messageSize));
        ReadOnlySpan<Byte> tokenBindings = TakeVector(ref message);

        while (!tokenBindings.IsEmpty)
        {
            Byte tokenBindingType = Take(ref tokenBindings, 1)[0];
            ReadOnlySpan<Byte> tokenBindingIdStart = tokenBindings;
            Take(ref tokenBindings, 1);
            TakeVector(ref tokenBindings);
            Byte[] tokenBindingId = tokenBindingIdStart.Slice(0, tokenBindingIdStart.Length - tokenBindings.Length).ToArray();
            TakeVector(ref tokenBindings); // signature
            TakeVector(ref tokenBindings); // extensions

            if (tokenBindingType == ProvidedTokenBinding)
            {
                providedTokenBindingId = tokenBindingId;
            }
            else if (tokenBindingType == ReferredTokenBinding)
            {
                referredTokenBindingId = tokenBindingId;
            }
        }
    }

    private static ReadOnlySpan<Byte> Take(ref ReadOnlySpan<Byte> data, Int32 length)
    {
        if (length > data.Length)
        {
            throw new FormatException("The token binding message is cut short.");
        }

        ReadOnlySpan<Byte> taken = data.Slice(0, length);
        data = data.Slice(length);
        return taken;
    }

    private static ReadOnlySpan<Byte> TakeVector(ref ReadOnlySpan<Byte> data)
    {
        ReadOnlySpan<Byte> length = Take(ref data, 2);
        return Take(ref data, length[0] << 8 | length[1]);
    }
}
