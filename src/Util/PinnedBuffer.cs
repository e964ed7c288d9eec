/*
 * Pins a byte array so native code can use Pointer, which addresses the byte at offset. Without
 * pinBuffer nothing is pinned, Pointer stays null and Dispose does nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace Microsoft.AspNet.Loader.IIS.Util;

internal sealed unsafe class PinnedBuffer : IDisposable
{
    private GCHandle _handle;
    internal readonly Byte* Pointer;

    internal PinnedBuffer(Byte[] buffer, Int32 offset, Int32 count, Boolean pinBuffer)
    {
        if (pinBuffer)
        {
            _handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            Pointer = (Byte*)_handle.AddrOfPinnedObject() + offset;
        }
    }

    internal static void ValidateBufferOffsets(Byte[] buffer, Int32 offset, Int32 count)
    {
        // Casting to UInt32 makes a negative value huge, so one comparison rejects it; with length
        // 10 and offset 4, a count of 7 fails because it exceeds 6.
        ArgumentOutOfRangeException.ThrowIfGreaterThan((UInt32)offset, (UInt32)buffer.Length, nameof(offset));
        ArgumentOutOfRangeException.ThrowIfGreaterThan((UInt32)count, (UInt32)(buffer.Length - offset), nameof(count));
    }

    public void Dispose()
    {
        if (_handle.IsAllocated)
        {
            _handle.Free();
        }
    }
}
