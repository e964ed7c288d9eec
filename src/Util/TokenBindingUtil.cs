/*
 * Extracts Token Binding IDs from a TokenBindingMessage, keeping the last binding of type 0 as
 * provided and the last of type 1 as referred, and skipping other types; a missing type leaves
 * null.
 */
using System;
using System.Buffers.Binary;

namespace Microsoft.AspNet.Loader.IIS.Util;

internal static unsafe class TokenBindingUtil
{
    // RFC 8471 TokenBindings: type, TokenBindingID (key parameters, key), signature, extensions.
    internal static void GetTokenBindingIds(Byte* pMessage, UInt32 messageSize, out Byte[] providedTokenBindingId, out Byte[] referredTokenBindingId)
    {
        providedTokenBindingId = referredTokenBindingId = null;
        var message = new ReadOnlySpan<Byte>(pMessage, checked((Int32)messageSize));
        // The first two bytes give the list length; a length beyond the data makes Slice throw.
        ReadOnlySpan<Byte> tokenBindings = message.Slice(2, BinaryPrimitives.ReadUInt16BigEndian(message));

        while (!tokenBindings.IsEmpty)
        {
            // Type, key parameters and key length take 4 bytes: a 65-byte key puts the signature
            // at 69 and copies bytes 1 to 68 as the ID, and a 64-byte signature puts extensions at
            // 135.
            Int32 signatureStart = 4 + BinaryPrimitives.ReadUInt16BigEndian(tokenBindings.Slice(2));
            Int32 extensionsStart = signatureStart + 2 + BinaryPrimitives.ReadUInt16BigEndian(tokenBindings.Slice(signatureStart));
            Byte[] tokenBindingId = tokenBindings.Slice(1, signatureStart - 1).ToArray();

            if (tokenBindings[0] == 0)
            {
                providedTokenBindingId = tokenBindingId;
            }
            else if (tokenBindings[0] == 1)
            {
                referredTokenBindingId = tokenBindingId;
            }

            tokenBindings = tokenBindings.Slice(extensionsStart + 2 + BinaryPrimitives.ReadUInt16BigEndian(tokenBindings.Slice(extensionsStart)));
        }
    }
}
