/*
 * Server-side WebSocket over the request's own entity body. A managed WebSocket from
 * WebSocket.CreateFromStream runs the protocol, and every public member forwards to it. Frames are
 * read with IHttpRequest.ReadEntityBodyAsync and written with IHttpResponse.WriteEntityBodyAsync
 * through a MemoryStream subclass.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Loader.IIS.WebSockets;

// No keep-alive pings: they would write beside a pending read, and a request allows one I/O at a time.
internal sealed class HeliosWebSocket : WebSocket
{
    private readonly WebSocket _webSocket;

    internal HeliosWebSocket(IHttpRequest request, IHttpResponse response)
    {
        // isServer is true, so outgoing frames are unmasked and incoming ones must be masked; no
        // subprotocol is set.
        _webSocket = CreateFromStream(new RequestStream(request, response), true, null, Timeout.InfiniteTimeSpan);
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

    /// <summary>
    /// Aborts instead of closing, so no close handshake takes place.
    /// </summary>
    internal void DisposeInternal() => _webSocket.Abort();

    // Reads and writes go to the request; MemoryStream only lends the rest.
    private sealed class RequestStream(IHttpRequest request, IHttpResponse response) : MemoryStream
    {
        /// <summary>
        /// Only the Memory-based async overloads are replaced; synchronous and array-based reads
        /// and writes still act on MemoryStream's own in-memory buffer.
        /// </summary>
        public override ValueTask<Int32> ReadAsync(Memory<Byte> buffer, CancellationToken cancellationToken)
        {
            // Only array-backed memory can be forwarded, since the request API takes an array,
            // offset and count.
            MemoryMarshal.TryGetArray((ReadOnlyMemory<Byte>)buffer, out ArraySegment<Byte> segment);
            return new ValueTask<Int32>(request.ReadEntityBodyAsync(segment.Array, segment.Offset, segment.Count));
        }

        public override ValueTask WriteAsync(ReadOnlyMemory<Byte> buffer, CancellationToken cancellationToken)
        {
            MemoryMarshal.TryGetArray(buffer, out ArraySegment<Byte> segment);
            return new ValueTask(response.WriteEntityBodyAsync(segment.Array, segment.Offset, segment.Count));
        }
    }
}
