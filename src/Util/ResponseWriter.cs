/*
 * Buffers response body bytes in managed memory. On request it moves them into one native block
 * holding an HTTP_DATA_CHUNK followed by the data, which the native response then lists as its
 * only entity chunk.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.AspNet.Loader.IIS.NativeStructures;

namespace Microsoft.AspNet.Loader.IIS.Util;

internal sealed unsafe class ResponseWriter(HTTP_RESPONSE_V2* pNativeHttpResponse) : IDisposable
{
    private const Int32 FlushThreshold = 64 * 1024;

    private readonly MemoryStream _buffer = new MemoryStream();
    private HTTP_DATA_CHUNK* _pFlushedChunk;

    internal Boolean HasData => _buffer.Length > 0;

    internal Boolean ShouldFlushToResponse => _buffer.Length >= FlushThreshold;

    internal void Append(Byte[] buffer, Int32 offset, Int32 count) => _buffer.Write(buffer, offset, count);

    internal Int64 PrepareToFlushToResponse()
    {
        var length = (Int32)_buffer.Length;
        // Frees the previous flush's block, so the native side must be done with it before the
        // next flush; freeing null does nothing.
        NativeMemory.Free(_pFlushedChunk);
        // Zero-filled, so DataChunkType is already the memory type; 70,000 buffered bytes give one
        // allocation of the chunk size plus 70,000.
        _pFlushedChunk = (HTTP_DATA_CHUNK*)NativeMemory.AllocZeroed((UIntPtr)(sizeof(HTTP_DATA_CHUNK) + length));
        _pFlushedChunk->Union.FromMemory.pBuffer = (IntPtr)(_pFlushedChunk + 1);
        _pFlushedChunk->Union.FromMemory.BufferLength = (UInt32)length;
        _buffer.GetBuffer().AsSpan(0, length).CopyTo(new Span<Byte>(_pFlushedChunk + 1, length));
        _buffer.SetLength(0);
        pNativeHttpResponse->ResponseV1.pEntityChunks = _pFlushedChunk;
        pNativeHttpResponse->ResponseV1.EntityChunkCount = 1;
        return length;
    }

    void IDisposable.Dispose()
    {
        NativeMemory.Free(_pFlushedChunk);
        _pFlushedChunk = null;
        _buffer.SetLength(0);
    }
}
