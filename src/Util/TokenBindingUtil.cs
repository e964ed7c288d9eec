using System;

namespace Microsoft.AspNet.Loader.IIS.Util;

// Reads a token binding message (RFC 8471): TokenBindings, each a type, a TokenBindingID (the key parameters
// byte and the key), a signature and extensions, each of the last three behind a two-byte big-endian length.
internal static unsafe class TokenBindingUtil
{
    private const Byte ProvidedTokenBinding = 0;
    private const Byte ReferredTokenBinding = 1;

    internal static void GetTokenBindingIds(Byte* pMessage, UInt32 messageSize, out Byte[] providedTokenBindingId, out Byte[] referredTokenBindingId)
    {
        providedTokenBindingId = referredTokenBindingId = null;
        var message = new ReadOnlySpan<Byte>(pMessage, checked((Int32)messageSize));
        ReadOnlySpan<Byte> tokenBindings = TakeVector(ref message);

        while (!tokenBindings.IsEmpty)
        {
            Byte tokenBindingType = Take(ref tokenBindings, 1)[0];
            ReadOnlySpan<Byte> tokenBindingId = tokenBindings;
            Take(ref tokenBindings, 1);
            TakeVector(ref tokenBindings);
            tokenBindingId = tokenBindingId.Slice(0, tokenBindingId.Length - tokenBindings.Length);
            TakeVector(ref tokenBindings); // signature
            TakeVector(ref tokenBindings); // extensions

            if (tokenBindingType == ProvidedTokenBinding)
            {
                providedTokenBindingId = tokenBindingId.ToArray();
            }
            else if (tokenBindingType == ReferredTokenBinding)
            {
                referredTokenBindingId = tokenBindingId.ToArray();
            }
        }
    }

    private static ReadOnlySpan<Byte> Take(ref ReadOnlySpan<Byte> data, Int32 length)
    {
        ReadOnlySpan<Byte> taken = (length <= data.Length) ? data.Slice(0, length) : throw new FormatException("The token binding message is cut short.");
        data = data.Slice(length);
        return taken;
    }

    private static ReadOnlySpan<Byte> TakeVector(ref ReadOnlySpan<Byte> data)
    {
        ReadOnlySpan<Byte> length = Take(ref data, 2);
        return Take(ref data, length[0] << 8 | length[1]);
    }
}
