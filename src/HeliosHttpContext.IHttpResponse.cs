using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNet.Loader.IIS.NativeStructures;
using Microsoft.AspNet.Loader.IIS.Util;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Microsoft.AspNet.Loader.IIS.Infrastructure
{
    internal sealed unsafe partial class HeliosHttpContext : IHttpResponse
    {
        /// <summary>
        /// This is a shared, already completed task, returned when a write only buffered its data
        /// and nothing was sent.
        /// </summary>
        private static readonly Task<int> _completed0Task = Task.FromResult(0);

        internal bool HasAnyFlushBeenPerformedYet;
        internal UInt64? _responseBodyRemainingBytes;
        private UInt32 _kernelCacheTtl;
        private bool _responseBufferingDisabled;
        private HeaderCollection _responseHeaders;
        internal bool _responseHeadersWritten;
        private ResponseWriter _responseWriter;
        private UInt16 _statusCode;

        // We populate the response headers dictionary with the response headers from the native response
        // structures when the user initially requests the field.
        // Then when the user requests us to send the response, they're updated into a native structure.
        IDictionary<String, String[]> IHttpResponse.Headers
        {
            get { return _responseHeaders ?? (_responseHeaders = PopulateResponseHeaders()); }
        }

        UInt16 IHttpResponse.StatusCode
        {
            get
            {
                // Zero means the status was never set here, so the status already in the native
                // response is reported instead.
                if (_statusCode == 0)
                {
                    return _pNativeHttpResponse->ResponseV1.StatusCode;
                }

                return _statusCode;
            }
            set
            {
                // Only 101 through 599 are accepted. Once headers are written, the status can no
                // longer change.
                if (value < 101 /* SwitchingProtocols */ || 599 /* MaximumStatusCode */ < value)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                if (_responseHeadersWritten)
                {
                    throw new InvalidOperationException(Res.HttpContext_ResponseAlreadySent);
                }

                _statusCode = value;
            }
        }

        void IHttpResponse.DisableBuffering()
        {
            EnsureContextNotDisposed();
            _interopFunctions.IHttpResponse_DisableBuffering(_pHttpResponse);
            _responseBufferingDisabled = true;
        }

        void IHttpResponse.DisableDynamicCompression()
        {
            EnsureContextNotDisposed();
            Marshal.ThrowExceptionForHR(_interopFunctions.Helios_DisableDynamicCompression(_pHttpContext));
            if (_serverVariables != null)
            {
                _serverVariables["IIS_EnableDynamicCompression"] = "0";
            }
        }

        Task IHttpResponse.FlushAsync(Boolean finalFlush)
        {
            EnsureContextNotDisposed();
            // The I/O slot is claimed before the headers are written. If another operation is
            // outstanding, this throws before anything is sent.
            _completionCallbackManager.MarkIOOperationAboutToStart();
            EnsureHeadersWritten();
            return FlushAsyncImpl(finalFlush);
        }

        void IHttpResponse.ResetConnection()
        {
            EnsureContextNotDisposed();
            _interopFunctions.IHttpResponse_ResetConnection(_pHttpResponse);
        }

        void IHttpResponse.SetKernelCacheTimeToLive(Int32 secondsToLive)
        {
            // Negative values are clamped to 0, which leaves kernel caching off (no-cache policy).
            _kernelCacheTtl = (UInt32)Math.Max(0, secondsToLive);
        }

        void IHttpResponse.SetNeedDisconnect()
        {
            EnsureContextNotDisposed();
            _interopFunctions.IHttpResponse_SetNeedDisconnect(_pHttpResponse);
        }

        void IHttpResponse.SuppressHeaders()
        {
            EnsureContextNotDisposed();
            _interopFunctions.IHttpResponse_SuppressHeaders(_pHttpResponse);
        }

        Task IHttpResponse.WriteEntityBodyAsync(Byte[] buffer, Int32 offset, Int32 count)
        {
            EnsureContextNotDisposed();
            PinnedBuffer.ValidateBufferOffsets(buffer, offset, count);
            _completionCallbackManager.MarkIOOperationAboutToStart();

            if (!ShouldUseBufferedResponseWriter)
            {
                EnsureHeadersWritten();
                return WriteEntityBodyAsync_Bufferless(buffer, offset, count);
            }

            (_responseWriter ?? (_responseWriter = new ResponseWriter(_pNativeHttpResponse))).Append(buffer, offset, count);

            if (_responseBufferingDisabled || _responseWriter.ShouldFlushToResponse)
            {
                EnsureHeadersWritten();
            }

            return FlushUnderlyingBuffersAfterAppendIfNecessary();
        }

        internal Boolean RequiresFinalFlush
        {
            get
            {
                return !HasAnyFlushBeenPerformedYet || ResponseWriterHasData;
            }
        }

        private bool ResponseWriterHasData
        {
            get
            {
                // Reports true only when a writer exists and holds data that has not yet been
                // flushed.
                return _responseWriter != null && _responseWriter.HasData;
            }
        }

        private bool ShouldUseBufferedResponseWriter
        {
            // We should use the buffered response writer if there's data currently in it or we need to buffer data
            // from writes due to enabled response buffering.
            get { return ResponseWriterHasData || !_responseBufferingDisabled; }
        }

        internal void ClearResponseBuffer()
        {
            if (_responseWriter != null)
            {
                ((IDisposable)_responseWriter).Dispose();
                _responseWriter = null;
            }
        }

        internal void EnsureHeadersWritten()
        {
            if (_responseHeadersWritten)
            {
                return;
            }

            EnsureContextNotDisposed();
            // The flag is set before the native calls. A failure partway through therefore is not
            // retried on a later flush.
            _responseHeadersWritten = true;

            SetResponseCachePolicy();
            SendStatusCodeAndReasonPhrase();

            if (_responseHeaders != null)
            {
                // Copying headers can set _responseBodyRemainingBytes from a declared content
                // length. The flush and write methods later count it down.
                HeaderUtil.SetResponseHeaders(_responseHeaders, _interopFunctions, _pHttpContext, _pNativeHttpResponse, ref _responseBodyRemainingBytes);

                // We don't need to maintain both dictionaries at this point since the headers have been
                // copied out
                _responseHeaders.Sent = true;
            }
        }

        private Task FlushAsyncImpl(Boolean? finalFlush)
        {
            // Even if the write itself fails, we don't need to retry the flush later
            HasAnyFlushBeenPerformedYet = true;

            // Passing the writer to the helper only when it holds data keeps the buffered bytes
            // alive until the native flush completes.
            var completionCallbackHelper = (_responseWriter != null && _responseWriter.HasData)
                ? CompletionCallbackHelper.Create(this, _responseWriter, CompletionCallbackFailFlags.OnAllFailures)
                : CompletionCallbackHelper.Create(this, CompletionCallbackFailFlags.OnAllFailures);

            _completionCallbackManager.SetCompletionCallbackHelper(completionCallbackHelper);

            Boolean sendingFinalHttpChunk = false;

            // If there's a buffered response writer, instruct it to write any pending changes to the native response
            // so that they are present in the response buffers, and calculate how many bytes were written to the
            // response.
            if (_responseWriter != null && _responseWriter.HasData)
            {
                Int64 flushedBytes = _responseWriter.PrepareToFlushToResponse();

                // Only decrement _responseBodyRemainingBytes if the response already has its content length specified,
                // e.g. sending static files
                if (_responseBodyRemainingBytes.HasValue)
                {
                    // We can't simply compare _responseBodyRemainingBytes to flushedBytes
                    // as flushedBytes might actually end up including flushes of additional
                    // header data used by some modules
                    UInt64 newBytesRemaining = _responseBodyRemainingBytes.GetValueOrDefault()
                        - (UInt64)flushedBytes;

                    if (newBytesRemaining == 0)
                    {
                        // We're sending the final http chunk
                        sendingFinalHttpChunk = true;
                    }

                    _responseBodyRemainingBytes = newBytesRemaining;
                }
            }

            uint cbSent;
            bool fCompletionExpected;
            // An explicit finalFlush argument decides more-data. A null argument falls back to
            // whether the declared length has been reached.
            int hr = _interopFunctions.IHttpResponse_Flush(_pHttpResponse, true, !(finalFlush ?? sendingFinalHttpChunk), out cbSent, out fCompletionExpected);

            if (!fCompletionExpected)
            {
                // The cbSent parameter is by documented protocol only valid for async operations, so reset the
                // out parameter's value.
                completionCallbackHelper.CompleteSynchronously(hr, 0);
            }

            return completionCallbackHelper.Task;
        }

        /// <summary>
        /// Flushes the response buffer to the client if needed.
        /// </summary>
        private Task FlushUnderlyingBuffersAfterAppendIfNecessary()
        {
            // If the response buffering is disabled or the response writer shouldn't buffer flushes to the response,
            // sends and flushes the response to the client.
            if (_responseBufferingDisabled || _responseWriter.ShouldFlushToResponse)
            {
                return FlushAsyncImpl(null /* finalFlush */);
            }

            // Otherwise, releases the existing completion callback helper and returns a completed task.
            _completionCallbackManager.ReleaseHelper();
            return _completed0Task;
        }

        private String GetAbsolutePathToFile(String filename)
        {
            // If the filename specified is not rooted, then resolve it using IIS mapping.
            if (!Path.IsPathRooted(filename))
            {
                // Relative names are mapped through the application, then normalized so that "."
                // and ".." segments are resolved.
                filename = _httpApplication.MapPath(filename);
            }

            // IIS typically does not allow queries with '..' or '.' in the path, except for those that resolve within
            // the application.  This call will resolve such paths before sending them to the kernel.
            return Path.GetFullPath(filename);
        }

        private HeaderCollection PopulateResponseHeaders()
        {
            var headers = NativeStructuresUtil.GetHeaders(_pNativeHttpResponse);
            // A dictionary built after headers were sent is marked Sent from the start.
            return new HeaderCollection(HeaderUtil.ListToDictionary(headers)) {Sent = _responseHeadersWritten};
        }

        private void SendStatusCodeAndReasonPhrase()
        {
            if (_statusCode == 0)
            {
                return;
            }

            // "Not Found": the status's name with its words spaced.
            String reason = Regex.Replace(((HttpStatusCode)_statusCode).ToString(), "(?<=[a-z])(?=[A-Z])", " ");
            _pNativeHttpResponse->ResponseV1.StatusCode = _statusCode;
            _pNativeHttpResponse->ResponseV1.pReason = HeaderUtil.CopyToRequestMemory(_interopFunctions, _pHttpContext,
                reason, out _pNativeHttpResponse->ResponseV1.ReasonLength);
        }

        private void SetResponseCachePolicy()
        {
            // We only want to enable kernel caching for responses with 200 status code.
            // If the response status code is not set (i.e. _statusCode is 0) it is treated as 200.
            bool enableKernelCaching = (_statusCode == 200 || _statusCode == 0);

            // Configure output cache
            if (enableKernelCaching)
            {
                _pHttpCachePolicy->SecondsToLive = _kernelCacheTtl;
                // A TTL of 0 means no-cache. Any positive TTL caches for that many seconds.
                _pHttpCachePolicy->Policy = (_kernelCacheTtl == 0)
                    ? HTTP_CACHE_POLICY_TYPE.HttpCachePolicyNocache
                    : HTTP_CACHE_POLICY_TYPE.HttpCachePolicyTimeToLive;
            }
            else
            {
                _pHttpCachePolicy->SecondsToLive = 0;
                _pHttpCachePolicy->Policy = HTTP_CACHE_POLICY_TYPE.HttpCachePolicyNocache;
            }
        }

        private Task TransmitFileAsync_Bufferless(SafeFileHandle fileHandle, UInt64 offset, UInt64 count)
        {
            var completionCallbackHelper = CompletionCallbackHelper.Create(this, fileHandle, CompletionCallbackFailFlags.OnAllFailures);

            _completionCallbackManager.SetCompletionCallbackHelper(completionCallbackHelper);

            var chunk = new HTTP_DATA_CHUNK();
            chunk.DataChunkType = HTTP_DATA_CHUNK_TYPE.HttpDataChunkFromFileHandle;
            // The raw handle is passed to native code. The helper keeps fileHandle referenced
            // until completion so it is not closed early.
            chunk.Union.FromFileHandle.FileHandle = fileHandle.DangerousGetHandle();
            chunk.Union.FromFileHandle.ByteRange.StartingOffset = offset;
            chunk.Union.FromFileHandle.ByteRange.Length = count;

            uint cbSent;
            bool fCompletionExpected;
            int hr = _interopFunctions.IHttpResponse_WriteEntityChunks(_pHttpResponse, &chunk, 1,
                fAsync: true, fMoreData: true, pcbSent: out cbSent, pfCompletionExpected: out fCompletionExpected);

            if (!fCompletionExpected)
            {
                // The cbSent parameter is by documented protocol only valid for async operations, so reset the
                // out parameter's value.
                completionCallbackHelper.CompleteSynchronously(hr, 0);
            }

            return completionCallbackHelper.Task;
        }

        private Task WriteEntityBodyAsync_Bufferless(Byte[] buffer, Int32 offset, Int32 count)
        {
            var pinnedBuffer = new PinnedBuffer(buffer, offset, count, true /* pinBuffer */);
            var completionWrapper = CompletionCallbackHelper.Create(this, pinnedBuffer, CompletionCallbackFailFlags.OnAllFailures);
            _completionCallbackManager.SetCompletionCallbackHelper(completionWrapper);

            var chunk = new HTTP_DATA_CHUNK();
            chunk.DataChunkType = HTTP_DATA_CHUNK_TYPE.HttpDataChunkFromMemory;
            chunk.Union.FromMemory.pBuffer = (IntPtr)pinnedBuffer.Pointer;
            chunk.Union.FromMemory.BufferLength = (UInt32)count;

            Boolean sendingFinalHttpChunk = false;

            if (_responseBodyRemainingBytes.HasValue)
            {
                // The subtraction is unsigned. For example, 10 remaining minus a count of 10 gives
                // 0, so this becomes the last chunk and fMoreData is false.
                UInt64 newBytesRemaining = _responseBodyRemainingBytes.GetValueOrDefault()
                    - (UInt32)count;

                if (newBytesRemaining == 0)
                {
                    // We're sending the final http chunk
                    sendingFinalHttpChunk = true;
                }

                _responseBodyRemainingBytes = newBytesRemaining;
            }

            uint cbSent;
            bool fCompletionExpected;
            int hr = _interopFunctions.IHttpResponse_WriteEntityChunks(_pHttpResponse, &chunk, 1, true,
                !sendingFinalHttpChunk, out cbSent, out fCompletionExpected);
            
            if (!fCompletionExpected)
            {
                // The cbSent parameter is by documented protocol only valid for async operations, so reset the
                // out parameter's value.
                completionWrapper.CompleteSynchronously(hr, 0); // 0 bytes flushed
            }

            return completionWrapper.Task;
        }
    }

    internal sealed partial class HeliosHttpContext
    {
        async Task IHttpResponse.TransmitFileAsync(String fileName, Int64 offset, Int64? count)
        {
            EnsureContextNotDisposed();
            SafeFileHandle fileHandle = File.OpenHandle(GetAbsolutePathToFile(fileName));
            UInt64 length = (UInt64)(count ?? RandomAccess.GetLength(fileHandle) - offset);

            if (ResponseWriterHasData)
            {
                await ((IHttpResponse)this).FlushAsync(false);
            }

            _completionCallbackManager.MarkIOOperationAboutToStart();
            EnsureHeadersWritten();
            await TransmitFileAsync_Bufferless(fileHandle, (UInt64)offset, length);
        }
    }
}
