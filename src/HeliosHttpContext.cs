/*
 * Represents one IIS request as a single object that serves as the context, its request and its
 * response. It is backed by native IIS interfaces and HTTP.sys structures passed in as pointers at
 * construction. Every native asynchronous operation goes through one completion slot: the
 * operation reserves it, registers a CompletionCallbackHelper, and either completes synchronously
 * or is finished later when OnAsyncCompletion is called; ReleaseCompletionCallbackHelper frees the
 * slot for the next operation. Dispose marks the context finished, after which guarded members
 * throw ObjectDisposedException. Accepting a WebSocket sends a 101 response, switches the response
 * to unbuffered writes, and keeps the socket so Dispose can shut it down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.WebSockets;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.Loader.IIS.Util;
using Microsoft.AspNet.Loader.IIS.WebSockets;
using Microsoft.AspNet.Http;
using Microsoft.AspNet.Loader.IIS.NativeStructures;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Microsoft.AspNet.Loader.IIS.Infrastructure
{
    internal sealed unsafe partial class HeliosHttpContext : IHttpContext, IHttpRequest, IHttpResponse
    {
        /// <summary>
        /// Allows at most one outstanding I/O operation per context: the slot is null when idle,
        /// holds a sentinel between reservation and registration, and holds the operation's helper
        /// while it runs.
        /// </summary>
        private struct CompletionCallbackManager
        {
            private static readonly object _dummySentinel = new object();
            private Object _callbackInProgress;

            public void MarkIOOperationAboutToStart()
            {
                // Atomic check-and-set, so two racing callers cannot both reserve the slot; the
                // loser sees a non-null original and throws.
                Object original = Interlocked.CompareExchange(ref _callbackInProgress, _dummySentinel, null);

                if (original != null)
                {
                    throw new InvalidOperationException("An outstanding I/O operation is already in progress.");
                }
            }

            public void OnAsyncCompletion(int hr, uint completionBytes)
            {
                // Forwards the native result and byte count to whichever helper the current
                // operation registered.
                CompletionCallbackHelper helper = _callbackInProgress as CompletionCallbackHelper;

                helper.CompleteAsynchronously(hr, completionBytes);
            }

            public void ReleaseHelper()
            {
                // Clears the slot whether it held a helper or only the sentinel, so the next
                // MarkIOOperationAboutToStart succeeds;
                // FlushUnderlyingBuffersAfterAppendIfNecessary uses this when a buffered write
                // issues no native call.
                _callbackInProgress = null;
            }

            public void SetCompletionCallbackHelper(CompletionCallbackHelper helper)
            {
                // Plain assignment that replaces the sentinel; each caller in this class reserves
                // the slot first.
                _callbackInProgress = helper;
            }
        }

        /// <summary>
        /// Kept as a mutable struct in a non-readonly field so its methods update this field in
        /// place; copying it into a local or making the field readonly would make the calls act on
        /// a copy, and the slot would never be seen as taken.
        /// </summary>
        private CompletionCallbackManager _completionCallbackManager;

        private readonly InteropFunctions _interopFunctions;
        internal readonly HeliosPipelineProcessingIntrinsics* _pIntrinsics;
        private readonly bool _isWebSocketRequest;
        private readonly HeliosHttpApplication _httpApplication;
        private readonly Helios_CHeliosHttpStoredContext* _pHttpStoredContext;
        internal readonly IIS_IHttpContext3* _pHttpContext;
        private readonly IIS_IHttpRequest3* _pHttpRequest;
        private readonly IIS_IHttpResponse2* _pHttpResponse;
        private readonly IIS_IHttpServer2* _pHttpServer;
        private readonly HTTP_REQUEST_V2* _pNativeHttpRequest;
        private readonly HTTP_RESPONSE_V2* _pNativeHttpResponse;
        private readonly HTTP_CACHE_POLICY* _pHttpCachePolicy;
        private readonly Guid _traceActivityId;
        private HeliosWebSocket _webSocket;

        private Dictionary<String, String> _serverVariables;
        private Object _clientDisconnectedHelper;
        private readonly WindowsPrincipal _windowsPrincipal;
        private bool _disposed;
        internal bool IsHandlerExecuteSuppressed = true;

        public HeliosHttpContext(
            InteropFunctions interopFunctions,
            HeliosHttpApplication httpApplication,
            HeliosPipelineProcessingIntrinsics* pIntrinsics,
            Helios_CHeliosHttpStoredContext* pHttpStoredContext,
            IIS_IHttpContext3* pHttpContext,
            IIS_IHttpRequest3* pHttpRequest,
            IIS_IHttpResponse2* pHttpResponse,
            IIS_IHttpServer2* pHttpServer,
            HTTP_REQUEST_V2* pNativeHttpRequest,
            HTTP_RESPONSE_V2* pNativeHttpResponse,
            HTTP_CACHE_POLICY* pHttpCachePolicy,
            Guid* pTraceActivityId,
            WindowsPrincipal windowsPrincipal,
            bool isWebSocketRequest
        )
        {
            _interopFunctions = interopFunctions;
            _httpApplication = httpApplication;
            _pIntrinsics = pIntrinsics;
            _pHttpStoredContext = pHttpStoredContext;
            _pHttpContext = pHttpContext;
            _pHttpRequest = pHttpRequest;
            _pHttpResponse = pHttpResponse;
            _pHttpServer = pHttpServer;
            _pNativeHttpRequest = pNativeHttpRequest;
            _pNativeHttpResponse = pNativeHttpResponse;
            _pHttpCachePolicy = pHttpCachePolicy;
            // The activity ID is copied out of native memory now, so later reads do not depend on
            // the pointer staying valid.
            _traceActivityId = *pTraceActivityId;
            _windowsPrincipal = windowsPrincipal;
            _isWebSocketRequest = isWebSocketRequest;
        }

        CancellationToken IHttpContext.ClientDisconnectedToken
        {
            get
            {
                // HeliosHttpContext was disposed. No need to initialize the CancellationToken as the request was completed anyway.
                // Just return a default token that will never be cancelled.
                if (_disposed)
                {
                    return CancellationToken.None;
                }

                // Grab the helper from the field. Helper would be null if the CancellationToken was not initialized yet.
                CancellationTokenHelper helper = _clientDisconnectedHelper as CancellationTokenHelper;

                // The helper is stored as a plain object and created on first use; passing the
                // field by ref lets the utility store the new helper there for later reads.
                return helper == null
                    ? ClientDisconnectedTokenUtil.CreateClientDisconnectedToken(ref _clientDisconnectedHelper, this)
                    : helper.Token;
            }
        }

        IHttpRequest IHttpContext.Request
        {
            get { return this; }
        }

        IHttpResponse IHttpContext.Response
        {
            get
            {
                return this;
            }
        }

        IDictionary<String, String> IHttpContext.ServerVariables
        {
            // Filled once on first access; DisableDynamicCompression writes into this cached copy,
            // setting IIS_EnableDynamicCompression to "0" so the dictionary matches the native
            // change.
            get { return _serverVariables ?? (_serverVariables = PopulateServerVariables()); }
        }

        Guid IHttpContext.TraceActivityId
        {
            get { return _traceActivityId; }
        }

        System.Security.Claims.ClaimsPrincipal IHttpContext.User
        {
            get { return _windowsPrincipal; }
        }

        Task<WebSocket> IHttpContext.AcceptWebSocketAsync()
        {
            EnsureContextNotDisposed();

            // Checked before any response state is touched, so a non-WebSocket request throws
            // without changing the status code.
            if (!((IHttpRequest)this).IsWebSocketRequest)
            {
                throw new InvalidOperationException(Res.HttpContext_NotAWebSocketRequest);
            }

            return PerformWebSocketHandshakeAndGetWebSocketAsync();
        }

        IntPtr IHttpContext.AllocateRequestMemory(Int32 bytesToAllocate)
        {
            EnsureContextNotDisposed();

            // checked turns a negative size into an OverflowException: -1 throws instead of
            // becoming 4294967295.
            return _interopFunctions.IHttpContext_AllocateRequestMemory(_pHttpContext,
                checked((UInt32)bytesToAllocate));
        }

        bool IHttpContext.SuppressHandlerExecute
        {
            // Starts out true through the field's initializer until a caller clears it.
            get { return IsHandlerExecuteSuppressed; }
            set
            {
                IsHandlerExecuteSuppressed = value;
            }
        }

        internal void OnAsyncCompletion(int hr, uint completionBytes)
        {
            _completionCallbackManager.OnAsyncCompletion(hr, completionBytes);
        }

        internal void ReleaseCompletionCallbackHelper()
        {
            // With buffering disabled, dropping the writer makes ResponseWriterHasData false, so
            // the next write takes the bufferless path instead of appending to the writer.
            _completionCallbackManager.ReleaseHelper();

            if (_responseBufferingDisabled)
            {
                _responseWriter = null;
            }
        }

        [SuppressMessage("Microsoft.Concurrency", "CA8001", Justification = "_clientDisconnectedHelper is reset in POST_REQUEST_HANDLER_EXECUTE")]
        internal int InitializeClientDisconnectedListener()
        {
            EnsureContextNotDisposed();

            // Returns the native HRESULT as is rather than throwing on failure.
            return _interopFunctions.CHeliosHttpStoredContext_InitializeClientDisconnectedListener(_pHttpStoredContext, _pHttpContext);
        }

        internal void Dispose()
        {
            // The WebSocket is shut down before the flag is set; afterwards
            // ClientDisconnectedToken returns CancellationToken.None and guarded members throw
            // ObjectDisposedException.
            if (_webSocket != null)
            {
                _webSocket.DisposeInternal();
            }

            _disposed = true;
        }

        /// <summary>
        /// Status 101 must be set before the flush, since the flush writes the headers and the
        /// status setter throws once they are out; passing false means this flush is not treated as
        /// the final one.
        /// </summary>
        private Task PerformWebSocketHandshake()
        {
            ((IHttpResponse)this).StatusCode = 101;

            // Calling FlushAsync will send the response headers, which will complete the WebSocket handshake.
            return ((IHttpResponse)this).FlushAsync(false);
        }

        private void EnsureContextNotDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(typeof(HeliosHttpContext).Name);
            }
        }

        private Dictionary<String, String> PopulateServerVariables()
        {
            EnsureContextNotDisposed();
            // Keys compare case-insensitively, so "https" finds the HTTPS entry.
            var serverVariables = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);

            foreach (String name in new[] { "APPL_PHYSICAL_PATH", "AUTH_TYPE", "CONTENT_LENGTH", "CONTENT_TYPE", "HTTPS",
                "IIS_EnableDynamicCompression", "LOCAL_ADDR", "QUERY_STRING", "REMOTE_ADDR", "REMOTE_PORT",
                "REQUEST_METHOD", "SERVER_NAME", "SERVER_PORT", "SERVER_PROTOCOL", "URL" })
            {
                // A variable whose lookup returns a negative HRESULT is left out instead of being
                // stored as empty; the length counts characters, not bytes.
                if (_interopFunctions.IHttpContext_GetServerVariable(_pHttpContext, name, out Char* pValue, out UInt32 valueLength) >= 0)
                {
                    serverVariables[name] = new String(pValue, 0, (Int32)valueLength);
                }
            }

            return serverVariables;
        }

        /// <summary>
        /// Buffering is disabled first so the socket's writes go straight out, and the socket is
        /// kept in _webSocket so Dispose can shut it down.
        /// </summary>
        private WebSocket GetWebSocketAfterHandshake()
        {
            ((IHttpResponse)this).DisableBuffering();
            _webSocket = new HeliosWebSocket(this, this);
            return _webSocket;
        }
    }

    internal sealed partial class HeliosHttpContext
    {
        private async Task<X509Certificate2> NegotiateAndGetClientCertificateAsync()
        {
            // The certificate is read only after negotiation completes, and ConfigureAwait(false)
            // keeps the continuation off any captured context.
            await NegotiateClientCertificateAsync().ConfigureAwait(false);
            return GetClientCertificateAfterNegotiation();
        }

        private async Task<WebSocket> PerformWebSocketHandshakeAndGetWebSocketAsync()
        {
            // The 101 headers must be flushed before the socket object is created.
            await PerformWebSocketHandshake().ConfigureAwait(false);
            return GetWebSocketAfterHandshake();
        }
    }
}
