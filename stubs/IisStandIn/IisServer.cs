// Stands in for IIS and the module's native half: an HTTP/1.1 server on loopback, one request a connection.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNet.Http;
using Microsoft.AspNet.Loader.IIS.Infrastructure;
using Microsoft.AspNet.Loader.IIS.NativeStructures;
using Microsoft.AspNet.Loader.IIS.Util;
using Microsoft.Win32.SafeHandles;

namespace IisStandIn;

public sealed class IisServer
{
    internal readonly HeliosHttpApplication Application;
    internal readonly InteropFunctions InteropFunctions;
    internal readonly X509Certificate2 Certificate;
    internal readonly TextWriter Log;
    private TcpListener _listener;

    public unsafe IisServer(String physicalPath, Func<IHttpContext, Task> handler, X509Certificate2 certificate, TextWriter log)
    {
        Certificate = certificate;
        Log = TextWriter.Synchronized(log);
        // Several entries differ from IIS. DisableBuffering does nothing, where IIS stops
        // buffering the response. NegotiateClientCertificate returns success without
        // renegotiating, so only a certificate from the initial handshake is seen. Flush and
        // WriteEntityChunks ignore fAsync, always finish synchronously and report 0 bytes sent,
        // where IIS reports the bytes written.
        InteropFunctions = new InteropFunctions
        {
            IHttpRequest_ReadEntityBody = (pHttpRequest, pvBuffer, cbBuffer, fAsync, out pcbBytesReceived, out pfCompletionPending) =>
                Exchange.Of(pHttpRequest).StartRead((IntPtr)pvBuffer, cbBuffer, out pcbBytesReceived, out pfCompletionPending),
            IHttpRequest_NegotiateClientCertificate = (pHttpRequest, fAsync, out pfCompletionPending) => Exchange.Completed(0, out _, out pfCompletionPending),
            IHttpRequest_GetClientCertificate = (pHttpRequest, out ppClientCertInfo, out pfClientCertNegotiated) =>
                Exchange.Of(pHttpRequest).GetClientCertificate(out ppClientCertInfo, out pfClientCertNegotiated),
            IHttpResponse_Flush = (pHttpResponse, fAsync, fMoreData, out pcbSent, out pfCompletionExpected) =>
                Exchange.Completed(Exchange.Of(pHttpResponse).Send(null, 0, fMoreData), out pcbSent, out pfCompletionExpected),
            IHttpResponse_WriteEntityChunks = (pHttpResponse, pDataChunks, nChunks, fAsync, fMoreData, out pcbSent, out pfCompletionExpected) =>
                Exchange.Completed(Exchange.Of(pHttpResponse).Send(pDataChunks, nChunks, fMoreData), out pcbSent, out pfCompletionExpected),
            IHttpResponse_DisableBuffering = pHttpResponse => { },
            IHttpResponse_ResetConnection = pHttpResponse => Exchange.Of(pHttpResponse).Reset(),
            IHttpResponse_SetNeedDisconnect = pHttpResponse => Exchange.Of(pHttpResponse).NeedDisconnect = true,
            IHttpResponse_SuppressHeaders = pHttpResponse => Exchange.Of(pHttpResponse).SuppressHeaders = true,
            IHttpContext_AllocateRequestMemory = (pHttpContext, cbAllocation) => (IntPtr)Exchange.Of(pHttpContext).Allocate(cbAllocation),
            IHttpContext_GetServerVariable = (pHttpContext, pszVariableName, out ppszValue, out pcchValueLength) =>
                Exchange.Of(pHttpContext).GetServerVariable(pszVariableName, out ppszValue, out pcchValueLength),
            IHttpContext_PostCompletion = (pHttpContext, cbBytes) => Exchange.Of(pHttpContext).PostCompletion(),
            Helios_DisableDynamicCompression = pHttpContext => Exchange.Of(pHttpContext).DisableDynamicCompression(),
            CHeliosHttpStoredContext_InitializeClientDisconnectedListener = (pHttpStoredContext, pHttpContext) => Exchange.Of(pHttpContext).WatchForDisconnect()
        };
        Application = new HeliosHttpApplication(InteropFunctions, Path.GetFullPath(physicalPath), handler);
    }

    public Int32 Start(Int32 port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        AcceptConnectionsAsync();
        return ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    public void Stop() => _listener.Stop();

    private async void AcceptConnectionsAsync()
    {
        try
        {
            while (true)
            {
                TcpClient client = await _listener.AcceptTcpClientAsync();
                _ = Task.Run(() => new Exchange(this, client).Run());
            }
        }
        catch (Exception)
        {
            // Stop closed the listener.
        }
    }
}

// A request's native memory; its address is every opaque IIS object.
internal struct NativeRequest
{
    internal IntPtr Exchange;
    internal HeliosPipelineProcessingIntrinsics Intrinsics;
    internal HTTP_REQUEST_V2 Request;
    internal HTTP_RESPONSE_V2 Response;
    internal HTTP_CACHE_POLICY CachePolicy;
    internal Guid TraceActivityId;
}

internal sealed unsafe class Exchange(IisServer server, TcpClient client)
{
    private readonly ConcurrentBag<IntPtr> _allocations = new ConcurrentBag<IntPtr>();
    private readonly TaskCompletionSource _completed = new TaskCompletionSource();
    private Task _disconnectWatcher = Task.CompletedTask;
    private Stream _stream;
    private Dictionary<String, String[]> _headers;
    private String[] _requestLine;
    private String _path;
    private String _queryString;
    private Int64 _bodyRemaining;
    private Boolean _isWebSocketRequest, _upgraded, _headersSent, _finished, _reset, _compressionOff;
    internal Boolean NeedDisconnect, SuppressHeaders;
    private NativeRequest* _pNative;

    internal static Exchange Of(void* pObject) => (Exchange)GCUtil.GetTarget(*(IntPtr*)pObject);

    internal void* Allocate(UInt32 size)
    {
        void* pMemory = NativeMemory.AllocZeroed(size);
        _allocations.Add((IntPtr)pMemory);
        return pMemory;
    }

    private T* Allocate<T>() where T : unmanaged => (T*)Allocate((UInt32)sizeof(T));

    private Byte* Copy(Byte[] value)
    {
        var pValue = (Byte*)Allocate((UInt32)value.Length);
        value.CopyTo(new Span<Byte>(pValue, value.Length));
        return pValue;
    }

    private SByte* Copy(String value, out UInt16 length) => HeaderUtil.CopyToRequestMemory(server.InteropFunctions, (IIS_IHttpContext3*)_pNative, value, out length);

    private Char* CopyUtf16(String value, out UInt16 byteLength)
    {
        byteLength = (UInt16)(value.Length * 2);
        return (Char*)Copy(Encoding.Unicode.GetBytes(value));
    }

    private String GetHeader(String name) => _headers.GetValueOrDefault(name)?[0];

    internal void Run()
    {
        _pNative = Allocate<NativeRequest>();
        _pNative->Exchange = GCUtil.Alloc(this);
        _pNative->TraceActivityId = Guid.NewGuid();

        try
        {
            _stream = client.GetStream();

            if (server.Certificate != null)
            {
                var sslStream = new SslStream(_stream, false, (sender, certificate, chain, errors) => true);
                sslStream.AuthenticateAsServer(new SslServerAuthenticationOptions { ServerCertificate = server.Certificate, ClientCertificateRequired = true });
                _stream = sslStream;
            }

            LayOutRequest();
            server.Application.ProcessRequest(&_pNative->Intrinsics, (Helios_CHeliosHttpStoredContext*)_pNative, (IIS_IHttpContext3*)_pNative,
                (IIS_IHttpRequest3*)_pNative, (IIS_IHttpResponse2*)_pNative, (IIS_IHttpServer2*)_pNative, &_pNative->Request,
                &_pNative->Response, &_pNative->CachePolicy, &_pNative->TraceActivityId, null, _isWebSocketRequest);
            _completed.Task.Wait();
            _disconnectWatcher.Wait();
            GCUtil.Free(_pNative->Intrinsics.pClientDisconnectedTokenCancellationTokenSource);
        }
        catch (Exception e)
        {
            server.Log.WriteLine(e.Message);
        }
        finally
        {
            client.Dispose();
            GCUtil.Free(_pNative->Exchange);
            _allocations.ToList().ForEach(pMemory => NativeMemory.Free((void*)pMemory));
        }
    }

    private void LayOutRequest()
    {
        var head = new StringBuilder();

        while (!head.ToString().EndsWith("\r\n\r\n"))
        {
            Int32 value = _stream.ReadByte();
            head.Append(value < 0 ? throw new EndOfStreamException() : (Char)value);
        }

        String[] lines = head.ToString().Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        _requestLine = lines[0].Split(' ');
        Int32 queryStart = (_requestLine[1] + "?").IndexOf('?');
        _path = Uri.UnescapeDataString(_requestLine[1].Substring(0, queryStart));
        _queryString = _requestLine[1].Substring(queryStart);
        _headers = HeaderUtil.ListToDictionary(lines.Skip(1).Select(line => line.Split(':', 2)).Select(parts => KeyValuePair.Create(parts[0].Trim(), parts[1].Trim())).ToList());
        _bodyRemaining = Int64.Parse(GetHeader("Content-Length") ?? "0");
        _isWebSocketRequest = "websocket".Equals(GetHeader("Upgrade"), StringComparison.OrdinalIgnoreCase);

        _pNative->Response.ResponseV1.StatusCode = 200;
        _pNative->Response.ResponseV1.pReason = Copy("OK", out _pNative->Response.ResponseV1.ReasonLength);
        HTTP_REQUEST_V1* pRequest = &_pNative->Request.RequestV1;
        pRequest->Version.MajorVersion = (UInt16)(_requestLine[2][5] - '0');
        pRequest->Version.MinorVersion = (UInt16)(_requestLine[2][7] - '0');
        HTTP_VERB verb;
        pRequest->Verb = (Enum.TryParse("HttpVerb" + _requestLine[0], out verb) && verb > HTTP_VERB.HttpVerbInvalid) ? verb : HTTP_VERB.HttpVerbUnknown;
        // This is filled for every verb, while HTTP.sys sets pUnknownVerb only when Verb is
        // HttpVerbUnknown.
        pRequest->pUnknownVerb = Copy(_requestLine[0], out pRequest->UnknownVerbLength);
        pRequest->CookedUrl.pAbsPath = CopyUtf16(_path, out pRequest->CookedUrl.AbsPathLength);
        pRequest->CookedUrl.pQueryString = CopyUtf16(_queryString, out pRequest->CookedUrl.QueryStringLength);
        // The framework lays out an IPv4 address as Windows does.
        pRequest->Address.pLocalAddress = (SOCKADDR*)Copy(client.Client.LocalEndPoint.Serialize().Buffer.ToArray());
        pRequest->Address.pRemoteAddress = (SOCKADDR*)Copy(client.Client.RemoteEndPoint.Serialize().Buffer.ToArray());

        HeaderUtil.SetHeaders(_headers, HeaderUtil.RequestHeaderNames, &pRequest->Headers.KnownHeaders,
            &pRequest->Headers.UnknownHeaderCount, &pRequest->Headers.pUnknownHeaders, server.InteropFunctions, (IIS_IHttpContext3*)_pNative);

        if (_stream is SslStream sslStream)
        {
            pRequest->pSslInfo = Allocate<HTTP_SSL_INFO>();

            if (sslStream.RemoteCertificate != null)
            {
                Byte[] encodedCertificate = sslStream.RemoteCertificate.GetRawCertData();
                HTTP_SSL_CLIENT_CERT_INFO* pClientCertInfo = pRequest->pSslInfo->pClientCertInfo = Allocate<HTTP_SSL_CLIENT_CERT_INFO>();
                pClientCertInfo->pCertEncoded = Copy(encodedCertificate);
                pClientCertInfo->CertEncodedSize = (UInt32)encodedCertificate.Length;
            }

            if (GetHeader("Sec-Token-Binding") != null)
            {
                Byte[] message = System.Buffers.Text.Base64Url.DecodeFromChars(GetHeader("Sec-Token-Binding"));
                var pTokenBindingInfo = Allocate<HTTP_REQUEST_TOKEN_BINDING_INFO>();
                pTokenBindingInfo->TokenBinding = Copy(message);
                pTokenBindingInfo->TokenBindingSize = (UInt32)message.Length;
                _pNative->Request.pRequestInfo = Allocate<HTTP_REQUEST_INFO>();
                _pNative->Request.pRequestInfo->InfoType = HTTP_REQUEST_INFO_TYPE.HttpRequestInfoTypeSslTokenBinding;
                _pNative->Request.pRequestInfo->pInfo = pTokenBindingInfo;
                _pNative->Request.RequestInfoCount = 1;
            }
        }
    }

    internal Int32 Send(HTTP_DATA_CHUNK* pChunks, Int32 chunkCount, Boolean moreData)
    {
        try
        {
            HTTP_RESPONSE_V1* pResponse = &_pNative->Response.ResponseV1;

            if (!_headersSent && !SuppressHeaders)
            {
                _upgraded = _isWebSocketRequest && pResponse->StatusCode == 101;
                String head = "HTTP/1.1 " + pResponse->StatusCode + " " + NativeStructuresUtil.GetString(pResponse->pReason, pResponse->ReasonLength) + "\r\n"
                    + String.Concat(NativeStructuresUtil.GetHeaders(&_pNative->Response).Select(header => header.Key + ": " + header.Value + "\r\n"))
                    + (_upgraded ? "Upgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(GetHeader("Sec-WebSocket-Key") + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"))) : "Connection: close");
                _stream.Write(Encoding.Latin1.GetBytes(head + "\r\n\r\n"));
            }

            _headersSent = true;

            if (pChunks == null)
            {
                pChunks = pResponse->pEntityChunks;
                chunkCount = pResponse->EntityChunkCount;
                pResponse->EntityChunkCount = 0;
            }

            for (HTTP_DATA_CHUNK* pChunk = pChunks; pChunk < pChunks + chunkCount; pChunk++)
            {
                HTTP_DATA_CHUNK_FROM_FILE_HANDLE* pFile = &pChunk->Union.FromFileHandle;

                if (pChunk->DataChunkType == HTTP_DATA_CHUNK_TYPE.HttpDataChunkFromFileHandle)
                {
                    var data = new Byte[pFile->ByteRange.Length];
                    _stream.Write(data, 0, RandomAccess.Read(new SafeFileHandle(pFile->FileHandle, false), data, (Int64)pFile->ByteRange.StartingOffset));
                }
                else
                {
                    _stream.Write(new ReadOnlySpan<Byte>((Byte*)pChunk->Union.FromMemory.pBuffer, (Int32)pChunk->Union.FromMemory.BufferLength));
                }
            }

            if (!moreData && !_finished)
            {
                _finished = true;
                (_stream as SslStream)?.ShutdownAsync().Wait();
                client.Client.Shutdown(SocketShutdown.Send);
            }

            return 0;
        }
        catch (Exception e)
        {
            return e.HResult;
        }
    }

    internal static Int32 Completed(Int32 hr, out UInt32 bytes, out Boolean pending)
    {
        bytes = 0;
        pending = false;
        return hr;
    }

    internal Int32 StartRead(IntPtr pBuffer, UInt32 size, out UInt32 bytesRead, out Boolean pending)
    {
        bytesRead = 0;
        pending = true;
        // fAsync is ignored: every read is reported pending and finished later through
        // OnAsyncCompletion, whereas IIS completes a synchronous read before returning.
        Task.Run(() =>
        {
            Int32 count = 0;
            Int32 hr = CompletionCallbackHelper.HResultEndOfFile;

            try
            {
                var wanted = (Int32)(_upgraded ? size : Math.Min(size, _bodyRemaining));
                count = (wanted == 0) ? 0 : _stream.Read(new Span<Byte>((Byte*)pBuffer, wanted));
                _bodyRemaining -= count;
                hr = (count == 0) ? hr : 0;
            }
            catch (Exception e)
            {
                hr = e.HResult;
            }

            server.Application.OnAsyncCompletion(&_pNative->Intrinsics, hr, (UInt32)count);
        });
        return 0;
    }

    internal Int32 GetClientCertificate(out HTTP_SSL_CLIENT_CERT_INFO* pClientCertInfo, out Boolean negotiated)
    {
        HTTP_SSL_INFO* pSslInfo = _pNative->Request.RequestV1.pSslInfo;
        negotiated = (pClientCertInfo = (pSslInfo == null) ? null : pSslInfo->pClientCertInfo) != null;
        return 0;
    }

    internal Int32 DisableDynamicCompression()
    {
        _compressionOff = true;
        return 0;
    }

    internal void Reset()
    {
        _reset = _finished = true;
        client.Client.LingerState = new LingerOption(true, 0);
        client.Client.Close();
    }

    internal Int32 WatchForDisconnect()
    {
        _disconnectWatcher = Task.Run(() =>
        {
            try
            {
                while (!_completed.Task.IsCompleted && !(client.Client.Poll(100000, SelectMode.SelectRead) && client.Client.Available == 0))
                {
                }

                if (!_completed.Task.IsCompleted)
                {
                    server.Application.OnClientDisconnected(&_pNative->Intrinsics);
                }
            }
            catch (ObjectDisposedException)
            {
            }
        });
        return 0;
    }

    internal Int32 GetServerVariable(String name, out Char* pValue, out UInt32 length)
    {
        var localEndPoint = (IPEndPoint)client.Client.LocalEndPoint;
        var remoteEndPoint = (IPEndPoint)client.Client.RemoteEndPoint;
        // Only these names resolve, and AUTH_TYPE is always empty; IIS supports many more server
        // variables.
        String value = name switch
        {
            "APPL_PHYSICAL_PATH" => server.Application.MapPath(""),
            "AUTH_TYPE" => "",
            "CONTENT_LENGTH" => GetHeader("Content-Length") ?? "0",
            "CONTENT_TYPE" => GetHeader("Content-Type") ?? "",
            "HTTPS" => (server.Certificate != null) ? "on" : "off",
            "IIS_EnableDynamicCompression" => _compressionOff ? "0" : "1",
            "LOCAL_ADDR" => localEndPoint.Address.ToString(),
            "QUERY_STRING" => _queryString.TrimStart('?'),
            "REMOTE_ADDR" => remoteEndPoint.Address.ToString(),
            "REMOTE_PORT" => remoteEndPoint.Port.ToString(),
            "REQUEST_METHOD" => _requestLine[0],
            "SERVER_NAME" => (GetHeader("Host") ?? "localhost").Split(':')[0],
            "SERVER_PORT" => localEndPoint.Port.ToString(),
            "SERVER_PROTOCOL" => _requestLine[2],
            "URL" => _path,
            _ => null
        };
        pValue = CopyUtf16(value ?? "", out _);
        length = (UInt32)(value ?? "").Length;
        return (value == null) ? unchecked((Int32)0x80070585) /* ERROR_INVALID_INDEX */ : 0;
    }

    /// <summary>
    /// IIS answers PostCompletion by calling the module's OnAsyncCompletion. Here the call instead
    /// logs the request, sends anything still unsent and ends the exchange, without calling back.
    /// </summary>
    internal Int32 PostCompletion()
    {
        server.Log.WriteLine($"{_pNative->TraceActivityId} {_requestLine[0]} {_path} {_pNative->Response.ResponseV1.StatusCode} cache={_pNative->CachePolicy.Policy}/"
            + $"{_pNative->CachePolicy.SecondsToLive}s compression={(_compressionOff ? "off" : "on")} needDisconnect={NeedDisconnect} reset={_reset} {_pNative->Intrinsics.dwAsyncCompletionStatus}");

        if (!_finished)
        {
            Send(null, 0, false);
        }

        _completed.SetResult();
        return 0;
    }
}
