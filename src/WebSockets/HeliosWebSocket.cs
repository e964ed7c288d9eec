using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.Loader.IIS;

namespace Microsoft.AspNet.Loader.IIS.WebSockets;

/// <summary>
/// The WebSocket of an upgraded request. The framing is the framework's; the bytes go through the
/// request's own body reads and unbuffered response writes, which allow one operation at a time, so
/// keep-alive pings, which would write beside a pending read, are off.
/// </summary>
internal sealed class HeliosWebSocket : WebSocket
{
    private readonly WebSocket _webSocket;

    internal HeliosWebSocket(IHttpRequest request, IHttpResponse response)
    {
        _webSocket = CreateFromStream(new RequestStream(request, response), true, null, Timeout.InfiniteTimeSpan);
    }

    public override WebSocketCloseStatus? CloseStatus
    {
        get { return _webSocket.CloseStatus; }
    }

    public override String CloseStatusDescription
    {
        get { return _webSocket.CloseStatusDescription; }
    }

    public override WebSocketState State
    {
        get { return _webSocket.State; }
    }

    public override String SubProtocol
    {
        get { return _webSocket.SubProtocol; }
    }

    public override void Abort()
    {
        _webSocket.Abort();
    }

    public override Task CloseAsync(WebSocketCloseStatus closeStatus, String statusDescription, CancellationToken cancellationToken)
    {
        return _webSocket.CloseAsync(closeStatus, statusDescription, cancellationToken);
    }

    public override Task CloseOutputAsync(WebSocketCloseStatus closeStatus, String statusDescription, CancellationToken cancellationToken)
    {
        return _webSocket.CloseOutputAsync(closeStatus, statusDescription, cancellationToken);
    }

    public override void Dispose()
    {
        _webSocket.Dispose();
    }

    public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<Byte> buffer, CancellationToken cancellationToken)
    {
        return _webSocket.ReceiveAsync(buffer, cancellationToken);
    }

    public override Task SendAsync(ArraySegment<Byte> buffer, WebSocketMessageType messageType, Boolean endOfMessage, CancellationToken cancellationToken)
    {
        return _webSocket.SendAsync(buffer, messageType, endOfMessage, cancellationToken);
    }

    /// <summary>
    /// Called when the request ends: whatever the application left open is cut off.
    /// </summary>
    internal void DisposeInternal()
    {
        _webSocket.Abort();
    }

    private sealed class RequestStream : Stream
    {
        private readonly IHttpRequest _request;
        private readonly IHttpResponse _response;

        internal RequestStream(IHttpRequest request, IHttpResponse response)
        {
            _request = request;
            _response = response;
        }

        public override Boolean CanRead
        {
            get { return true; }
        }

        public override Boolean CanSeek
        {
            get { return false; }
        }

        public override Boolean CanWrite
        {
            get { return true; }
        }

        public override Int64 Length
        {
            get { throw new NotSupportedException(); }
        }

        public override Int64 Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override void Flush()
        {
        }

        public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
        {
            return ReadAsync(buffer, offset, count).GetAwaiter().GetResult();
        }

        public override Task<Int32> ReadAsync(Byte[] buffer, Int32 offset, Int32 count, CancellationToken cancellationToken)
        {
            return _request.ReadEntityBodyAsync(buffer, offset, count);
        }

        public override Int64 Seek(Int64 offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(Int64 value)
        {
            throw new NotSupportedException();
        }

        public override void Write(Byte[] buffer, Int32 offset, Int32 count)
        {
            WriteAsync(buffer, offset, count).GetAwaiter().GetResult();
        }

        public override Task WriteAsync(Byte[] buffer, Int32 offset, Int32 count, CancellationToken cancellationToken)
        {
            return _response.WriteEntityBodyAsync(buffer, offset, count);
        }
    }
}
