using System;
using System.Runtime.InteropServices;

namespace Microsoft.AspNet.Loader.IIS.Util;

/// <summary>
/// Keeps a managed buffer at a fixed address while native code reads or writes it.
/// </summary>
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
        ArgumentNullException.ThrowIfNull(buffer);

        if (offset < 0 || offset > buffer.Length)
        {
            throw new ArgumentOutOfRangeException("offset");
        }

        if (count < 0 || count > buffer.Length - offset)
        {
            throw new ArgumentOutOfRangeException("count");
        }
    }

    public void Dispose()
    {
        if (_handle.IsAllocated)
        {
            _handle.Free();
        }
    }
}
