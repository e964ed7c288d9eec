using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Loader.IIS.WebSockets;

// Keep-alive pings are off: they would write beside a pending read, and the request allows one I/O at a time.
internal sealed class HeliosWebSocket : WebSocket
{
    private readonly WebSocket _webSocket;

    internal HeliosWebSocket(IHttpRequest request, IHttpResponse response)
    {
        _webSocket = CreateFromStream(new RequestStream { Request = request, Response = response }, true, null, Timeout.InfiniteTimeSpan);
    }

    public override WebSocketCloseStatus? CloseStatus => _webSocket.CloseStatus;
    public override String CloseStatusDescription => _webSocket.CloseStatusDescription;
    public override WebSocketState State => _webSocket.State;
    public override String SubProtocol => _webSocket.SubProtocol;

    public override void Abort() => _webSocket.Abort();

    public override Task CloseAsync(WebSocketCloseStatus closeStatus, String statusDescription, CancellationToken cancellationToken) =>
        _webSocket.CloseAsync(closeStatus, statusDescription, cancellationToken);

    public override Task CloseOutputAsync(WebSocketCloseStatus closeStatus, String statusDescription, CancellationToken cancellationToken) =>
        _webSocket.CloseOutputAsync(closeStatus, statusDescription, cancellationToken);

    public override void Dispose() => _webSocket.Dispose();

    public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<Byte> buffer, CancellationToken cancellationToken) =>
        _webSocket.ReceiveAsync(buffer, cancellationToken);

    public override Task SendAsync(ArraySegment<Byte> buffer, WebSocketMessageType messageType, Boolean endOfMessage, CancellationToken cancellationToken) =>
        _webSocket.SendAsync(buffer, messageType, endOfMessage, cancellationToken);

    internal void DisposeInternal() => _webSocket.Abort();

    private sealed class RequestStream : Stream
    {
        internal IHttpRequest Request;
        internal IHttpResponse Response;

        public override Boolean CanRead => true;
        public override Boolean CanSeek => false;
        public override Boolean CanWrite => true;
        public override Int64 Length => throw new NotSupportedException();
        public override Int64 Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Flush()
        {
        }

        public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count) => Request.ReadEntityBodyAsync(buffer, offset, count).GetAwaiter().GetResult();

        public override Task<Int32> ReadAsync(Byte[] buffer, Int32 offset, Int32 count, CancellationToken cancellationToken) => Request.ReadEntityBodyAsync(buffer, offset, count);

        public override Int64 Seek(Int64 offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(Int64 value) => throw new NotSupportedException();

        public override void Write(Byte[] buffer, Int32 offset, Int32 count) => Response.WriteEntityBodyAsync(buffer, offset, count).GetAwaiter().GetResult();

        public override Task WriteAsync(Byte[] buffer, Int32 offset, Int32 count, CancellationToken cancellationToken) => Response.WriteEntityBodyAsync(buffer, offset, count);
    }
}
