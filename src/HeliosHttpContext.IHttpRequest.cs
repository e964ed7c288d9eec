/*
 * Reads the current request's properties straight from the native HTTP_REQUEST_V2 structure and
 * the IIS request interface, both held by the context as pointers. Method, path, query string,
 * version, endpoints and headers are decoded on first access and cached in fields. Body reads and
 * client-certificate negotiation follow one pattern. Each reserves the context's single I/O slot,
 * registers a completion helper and calls the native function asynchronously. When the call did
 * not go pending, the helper is completed at once; otherwise the native completion reaches it
 * through OnAsyncCompletion.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNet.Loader.IIS.NativeStructures;
using Microsoft.AspNet.Loader.IIS.Util;
using Microsoft.Win32;

namespace Microsoft.AspNet.Loader.IIS.Infrastructure
{
    internal sealed unsafe partial class HeliosHttpContext : IHttpRequest
    {
        /// <summary>
        /// Lazily filled caches: null means the value has not been read yet, and once set the
        /// property returns the cached value without touching the native structures again.
        /// </summary>
        private Task<X509Certificate2> _clientCertificateTask;
        private IPEndPoint _localEndPoint;
        private String _httpMethod;
        private Version _httpVersion;
        private String _path;
        private String _queryString;
        private IPEndPoint _remoteEndPoint;
        private Dictionary<String, String[]> _requestHeaders;

        IDictionary<String, String[]> IHttpRequest.Headers
        {
            get
            {
                return _requestHeaders ?? (_requestHeaders = PopulateRequestHeaders());
            }
        }

        String IHttpRequest.HttpMethod
        {
            get
            {
                if (_httpMethod == null)
                {
                    HTTP_REQUEST_V1* pRequest = &_pNativeHttpRequest->RequestV1;
                    // Known verbs become text from the enum member's name minus its "HttpVerb"
                    // prefix, so a member named HttpVerbGET yields "GET"; only an unknown verb is
                    // read as raw text, using its stored length.
                    _httpMethod = (pRequest->Verb == HTTP_VERB.HttpVerbUnknown)
                        ? NativeStructuresUtil.GetString(pRequest->pUnknownVerb, pRequest->UnknownVerbLength)
                        : pRequest->Verb.ToString().Substring("HttpVerb".Length);
                }

                return _httpMethod;
            }
        }

        Version IHttpRequest.HttpVersion
        {
            get { return _httpVersion ?? (_httpVersion = NativeStructuresUtil.GetHttpVersion(_pNativeHttpRequest->RequestV1.Version)); }
        }

        Boolean IHttpRequest.IsHttps
        {
            // Any TLS information attached to the native request marks it as HTTPS; nothing else
            // is checked.
            get { return _pNativeHttpRequest->RequestV1.pSslInfo != null; }
        }

        Boolean IHttpRequest.IsWebSocketRequest
        {
            get { return _isWebSocketRequest; }
        }

        IPEndPoint IHttpRequest.LocalEndPoint
        {
            get { return _localEndPoint ?? (_localEndPoint = SockAddrUtil.GetIPEndPoint(_pNativeHttpRequest->RequestV1.Address.pLocalAddress)); }
        }

        String IHttpRequest.Path
        {
            get { return _path ?? (_path = _pNativeHttpRequest->RequestV1.CookedUrl.GetAbsolutePath()); }
        }

        String IHttpRequest.QueryString
        {
            get { return _queryString ?? (_queryString = _pNativeHttpRequest->RequestV1.CookedUrl.GetQueryString()); }
        }

        IPEndPoint IHttpRequest.RemoteEndPoint
        {
            get { return _remoteEndPoint ?? (_remoteEndPoint = SockAddrUtil.GetIPEndPoint(_pNativeHttpRequest->RequestV1.Address.pRemoteAddress)); }
        }

        ITlsTokenBindingInfo IHttpRequest.TlsTokenBindingInfo
        {
            get
            {
                // Not cached: each read rescans the request's info entries and builds a fresh info
                // object, returning null when the request carries no token-binding entry.
                EnsureContextNotDisposed();
                HTTP_REQUEST_TOKEN_BINDING_INFO* pTokenBindingInfo = GetTlsTokenBindingRequestInfo();

                if (pTokenBindingInfo == null)
                {
                    return null;
                }

                // The native token-binding blob and its size are split into provided and referred
                // IDs, which the info object keeps and hands out only as copies.
                TokenBindingUtil.GetTokenBindingIds(pTokenBindingInfo->TokenBinding, pTokenBindingInfo->TokenBindingSize,
                    out Byte[] providedTokenBindingId, out Byte[] referredTokenBindingId);
                return new HeliosTlsTokenBindingInfo(providedTokenBindingId, referredTokenBindingId);
            }
        }

        Task<X509Certificate2> IHttpRequest.GetClientCertificateAsync()
        {
            // Negotiation starts only on the first call; later calls return the same task,
            // including a faulted one, without checking disposal again.
            if (_clientCertificateTask == null)
            {
                EnsureContextNotDisposed();
                _clientCertificateTask = NegotiateAndGetClientCertificateAsync();
            }

            return _clientCertificateTask;
        }

        Task<int> IHttpRequest.ReadEntityBodyAsync(Byte[] buffer, Int32 offset, Int32 count)
        {
            EnsureContextNotDisposed();
            // Argument checks come before the I/O slot is reserved, so an invalid range throws
            // without leaving the slot occupied.
            PinnedBuffer.ValidateBufferOffsets(buffer, offset, count);
            // Throws InvalidOperationException if another read, write or flush is still
            // outstanding on this context.
            _completionCallbackManager.MarkIOOperationAboutToStart();

            var pinnedBuffer = new PinnedBuffer(buffer, offset, count, true /* pinBuffer */);
            var completionWrapper = CompletionCallbackHelper.Create(this, pinnedBuffer, CompletionCallbackFailFlags.ExceptOnEof);
            // The helper is registered before the native call, because an asynchronous completion
            // is routed through OnAsyncCompletion to whatever helper the slot holds; the pinned
            // buffer is handed to the helper together with the operation.
            _completionCallbackManager.SetCompletionCallbackHelper(completionWrapper);

            uint bytesRead;
            bool pending;
            int hr = _interopFunctions.IHttpRequest_ReadEntityBody(_pHttpRequest, pinnedBuffer.Pointer,
                (uint)count, true, out bytesRead, out pending);

            // When the call did not go pending, no native completion follows, so hr and bytesRead
            // are passed to the helper here to finish the task.
            if (!pending)
            {
                completionWrapper.CompleteSynchronously(hr, (int)bytesRead);
            }

            return completionWrapper.Task;
        }

        private Task NegotiateClientCertificateAsync()
        {
            _completionCallbackManager.MarkIOOperationAboutToStart();
            var completionWrapper = CompletionCallbackHelper.Create(this, CompletionCallbackFailFlags.OnAllFailures);
            _completionCallbackManager.SetCompletionCallbackHelper(completionWrapper);

            bool pending;
            int hr = _interopFunctions.IHttpRequest_NegotiateClientCertificate(_pHttpRequest, true, out pending);

            if (!pending)
            {
                // Negotiation transfers no body data, so zero is reported as the byte count.
                completionWrapper.CompleteSynchronously(hr, 0);
            }

            return completionWrapper.Task;
        }

        private X509Certificate2 GetClientCertificateAfterNegotiation()
        {
            HTTP_SSL_CLIENT_CERT_INFO* pClientCertInfo;
            // A failing HRESULT becomes an exception here, which surfaces through the task from
            // NegotiateAndGetClientCertificateAsync; the third out value is discarded.
            Marshal.ThrowExceptionForHR(_interopFunctions.IHttpRequest_GetClientCertificate(_pHttpRequest, out pClientCertInfo, out _));

            // A client that sent no certificate yields null rather than an exception.
            if (pClientCertInfo == null || pClientCertInfo->CertEncodedSize == 0)
            {
                return null;
            }

            // The encoded certificate bytes are read in place from native memory and loaded into a
            // managed certificate.
            return X509CertificateLoader.LoadCertificate(new ReadOnlySpan<Byte>(pClientCertInfo->pCertEncoded, (Int32)pClientCertInfo->CertEncodedSize));
        }

        private Dictionary<String, String[]> PopulateRequestHeaders()
        {
            // Native headers are read into a list and grouped by HeaderUtil into a name-to-values
            // dictionary, which IHttpRequest.Headers then caches.
            return HeaderUtil.ListToDictionary(NativeStructuresUtil.GetHeaders(&_pNativeHttpRequest->RequestV1.Headers));
        }

        private HTTP_REQUEST_TOKEN_BINDING_INFO* GetTlsTokenBindingRequestInfo()
        {
            // Linear scan of the request's info entries; the first token-binding entry wins, and a
            // count of zero or no match returns null.
            for (Int32 i = 0; i < _pNativeHttpRequest->RequestInfoCount; i++)
            {
                HTTP_REQUEST_INFO* pRequestInfo = &_pNativeHttpRequest->pRequestInfo[i];

                if (pRequestInfo->InfoType == HTTP_REQUEST_INFO_TYPE.HttpRequestInfoTypeSslTokenBinding)
                {
                    return (HTTP_REQUEST_TOKEN_BINDING_INFO*)pRequestInfo->pInfo;
                }
            }

            return null;
        }
    }
}
