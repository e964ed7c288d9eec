using System.Buffers.Text;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using IisStandIn;
using Microsoft.AspNet.Http;
using Xunit;

namespace Tests;

public class JobTests
{
    /// <summary>
    /// Bare request line with no headers, used wherever a case needs no request content.
    /// </summary>
    private const String Get = "GET / HTTP/1.1\r\n\r\n";
    /// <summary>
    /// Server log sink passed to every IisServer this instance starts; Job appends its text to the
    /// response so patterns can match log fields such as CONTINUE or cache=.
    /// </summary>
    private readonly StringWriter _log = new StringWriter();

    /// <summary>
    /// Starts a server, writes the request, runs afterRequest while the connection is still open,
    /// then reads until the server closes the stream. The read completes only when the server ends
    /// the connection, and each wait is capped at 20 seconds.
    /// </summary>
    private async Task<String> Send(Func<IHttpContext, Task> handler, String request = Get, Func<Stream, Task> afterRequest = null, Boolean tls = false, X509Certificate2 clientCertificate = null)
    {
        // Start(0) is given port 0, and its result serves as the port to connect to. The transmit
        // case shows that relative file names resolve under the root passed here, the temp
        // directory.
        using var client = new TcpClient("127.0.0.1", new IisServer(Path.GetTempPath(), handler, tls ? Certificate("CN=localhost") : null, _log).Start(0));
        Stream stream = client.GetStream();

        if (tls)
        {
            // Accepts any server certificate because the test certificate is self-signed; the
            // selection callback offers clientCertificate, and null means no certificate is sent.
            stream = new SslStream(stream, false, (sender, certificate, chain, errors) => true, (sender, host, certificates, remote, issuers) => clientCertificate);
            await ((SslStream)stream).AuthenticateAsClientAsync("localhost");
        }

        await stream.WriteAsync(Encoding.Latin1.GetBytes(request));
        await (afterRequest?.Invoke(stream) ?? Task.CompletedTask).WaitAsync(TimeSpan.FromSeconds(20));
        return await new StreamReader(stream, Encoding.Latin1).ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(20));
    }

    /// <summary>
    /// Writes the UTF-8 bytes of text.ToString(); the count is the UTF-8 byte count, not the char
    /// count.
    /// </summary>
    private static Task Write(IHttpContext context, Object text) => context.Response.WriteEntityBodyAsync(Encoding.UTF8.GetBytes(text.ToString()), 0, Encoding.UTF8.GetByteCount(text.ToString()));

    /// <summary>
    /// Self-signed ECDsa certificate valid for one day, used both as the server's TLS certificate
    /// and as a client certificate.
    /// </summary>
    private static X509Certificate2 Certificate(String subject) =>
        new CertificateRequest(subject, ECDsa.Create(), HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));

    /// <summary>
    /// Rows of request, handler and regex; patterns with ^ pin the status line, while ones starting
    /// with \r\n\r\n match the body after the headers.
    /// </summary>
    public static TheoryData<String, Func<IHttpContext, Task>, String> Jobs => new()
    {
        { "PURGE /a%20b?x=1 HTTP/1.0\r\nAccept: a\r\nX-Custom: b\r\nX-Custom: c\r\nAccept: d\r\n\r\n", context =>
        {
            // Shows that %20 in the path is decoded, the query comes without '?', HTTP/1.0 is
            // reported as 1.0, and repeated headers join in arrival order under a case-insensitive
            // name.
            var request = context.Request;
            return Write(context, $"{request.HttpMethod} {request.Path} {request.QueryString} {request.HttpVersion} {request.IsHttps} {request.LocalEndPoint} {request.RemoteEndPoint.Address} "
                + String.Join(" ", new[] { "Accept", "x-custom" }.Select(name => String.Join(",", request.Headers[name]))));
        },
            "\r\n\r\nPURGE /a b x=1 1.0 False 127.0.0.1:[1-9][0-9]* 127.0.0.1 a,d b,c" },
        { Get, async context =>
        {
            // 600 is out of range, and the rejected set leaves the status unchanged.
            Assert.Throws<ArgumentOutOfRangeException>(() => context.Response.StatusCode = 600);
            context.Response.StatusCode = 404;
            context.Response.Headers["X-Custom"] = new[] { "a", "b" };
            // Expected length 13 = "one " (4) + "two " (4) + "three" (5); the expected output puts
            // Content-Length before X-Custom.
            context.Response.Headers.Add("Content-Length", new[] { "13" });
            await Write(context, "one ");
            await Write(context, "two ");
            // Flushing sends the headers, so the status and headers are then fixed and setting
            // them throws InvalidOperationException.
            await context.Response.FlushAsync(false);
            Assert.Throws<InvalidOperationException>(() => context.Response.StatusCode = 200);
            Assert.Throws<InvalidOperationException>(() => context.Response.Headers["X-Late"] = new[] { "c" });
            await Write(context, "three");
        }, "^HTTP/1.1 404 Not Found\r\nContent-Length: 13\r\nX-Custom: a\r\nX-Custom: b\r\nConnection: close\r\n\r\none two three" },
        { Get, async context =>
        {
            // Twenty known characters, so offset 10 with length 5 yields "abcde" and offset 0 with
            // length 3 yields "012".
            File.WriteAllText(Path.GetTempPath() + "transmitted.txt", "0123456789abcdefghij");
            await Write(context, "before ");
            await context.Response.TransmitFileAsync("transmitted.txt", 10, 5);
            await context.Response.TransmitFileAsync(Path.GetTempPath() + "transmitted.txt", 0, 3);
        }, "\r\n\r\nbefore abcde012" },
        { Get, async context =>
        {
            await Write(context, "dropped");
            // Records the missing-file exception and then sets a header; the header still shows up
            // in the 500 response.
            Exception seen = await Record.ExceptionAsync(() => context.Response.TransmitFileAsync("missing.txt", 0, null));
            context.Response.Headers["X-Seen"] = new[] { seen.GetType().Name };
            throw seen;
        }, "^HTTP/1.1 500 Internal Server Error\r\nX-Seen: FileNotFoundException\r\nConnection: close\r\n\r\n" },
        { "GET / HTTP/1.1\r\nUpgrade: websocket\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\n\r\n\u0081\u0082\0\0\0\0hi\u0082\u0081\0\0\0\0\u0001\u0088\u0085\0\0\0\0\u0003\u00E8bye", async context =>
        {
            WebSocket webSocket = await context.AcceptWebSocketAsync();
            var buffer = new Byte[10];
            WebSocketReceiveResult received;

            // Echoes each message with its type until a close frame arrives; the 10-byte buffer
            // holds every message in the request.
            while ((received = await webSocket.ReceiveAsync(buffer, default)).CloseStatus == null)
            {
                await webSocket.SendAsync(buffer.AsMemory(0, received.Count), received.MessageType, true, default);
            }

            // Answering the close moves the socket to Closed, which clears SuppressHandlerExecute
            // and leads to CONTINUE in the log.
            await webSocket.CloseAsync(received.CloseStatus.Value, received.CloseStatusDescription, default);
            // CONTINUE in the log: Closed.
            context.SuppressHandlerExecute = webSocket.State != WebSocketState.Closed;
        }, "^HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK\\+xOo=\r\n\r\n"
            + "\u0081\u0002hi\u0082\u0001\u0001\u0088\u0005\u0003\u00E8bye.*CONTINUE" },
        { Get, async context => await Write(context, (await Assert.ThrowsAsync<InvalidOperationException>(context.AcceptWebSocketAsync)).Message),
            "\r\n\r\nThe request is not a WebSocket request." },
        { "POST /a?b=1 HTTP/1.1\r\nContent-Length: 0\r\n\r\n", context =>
        {
            // The compression variable reads 1 before DisableDynamicCompression and 0 after,
            // giving "10" in the pattern; HTTPS is "off" over plain TCP.
            String before = String.Join(" ", new[] { "REQUEST_METHOD", "URL", "QUERY_STRING", "REMOTE_ADDR", "HTTPS", "IIS_EnableDynamicCompression" }.Select(name => context.ServerVariables[name]));
            context.Response.DisableDynamicCompression();
            return Write(context, before + context.ServerVariables["IIS_EnableDynamicCompression"]);
        }, "\r\n\r\nPOST /a b=1 127.0.0.1 off 10.* compression=off " },
        { Get, context =>
        {
            // With headers suppressed, the response starts straight with the body and has no
            // status line.
            context.Response.SuppressHeaders();
            return Write(context, "body");
        }, "^body" },
        { Get, async context =>
        {
            // These settings surface only in the log: needDisconnect=True, a 60 second TimeToLive
            // cache policy, and CONTINUE because SuppressHandlerExecute is false.
            context.Response.SetNeedDisconnect();
            context.Response.SetKernelCacheTimeToLive(60);
            context.SuppressHandlerExecute = false;
        }, " 200 cache=HttpCachePolicyTimeToLive/60s .*needDisconnect=True .*CONTINUE" },
        { Get, async context =>
        {
            context.Response.SetKernelCacheTimeToLive(60);
            // With status 404, the log shows Nocache/0s even though a TTL was set, and FINISH
            // since SuppressHandlerExecute is not cleared.
            context.Response.StatusCode = 404;
        }, " 404 cache=HttpCachePolicyNocache/0s .*FINISH" },
        { Get, context =>
        {
            // Native memory of at least 4 bytes; a size of -1 throws OverflowException.
            IntPtr memory = context.AllocateRequestMemory(4);
            Marshal.WriteInt32(memory, 1234);
            Assert.Throws<OverflowException>(() => context.AllocateRequestMemory(-1));
            return Write(context, Marshal.ReadInt32(memory));
        }, "\r\n\r\n1234" },
        { Get, context => Write(context, $"{context.Request.HttpMethod} {context.Request.HttpVersion} {context.User == null} {context.TraceActivityId}"), "\r\n\r\nGET 1.1 True ([-0-9a-f]{36})\\1 " }
    };

    [Theory]
    [MemberData(nameof(Jobs))]
    public async Task Job(String request, Func<IHttpContext, Task> handler, String pattern)
    {
        // Appending the log lets one regex check both the response and what the server logged for
        // this row.
        Assert.Matches(pattern, await Send(handler, request) + _log);
    }

    [Fact]
    public async Task RequestBodyIsReadWhole()
    {
        // Holds the client's body back until the handler has seen a second read fail, so the first
        // read is still pending at that point.
        var secondReadFailed = new TaskCompletionSource();
        String response = await Send(async context =>
        {
            var body = new Byte[12];
            Int32 length = 0;
            // Offset 11 plus count 2 is 13, past the 12-byte buffer.
            Assert.Throws<ArgumentOutOfRangeException>(() => { context.Request.ReadEntityBodyAsync(body, 11, 2); });
            Task<Int32> pending = context.Request.ReadEntityBodyAsync(body, 0, 3);
            Assert.Throws<InvalidOperationException>(() => { context.Request.ReadEntityBodyAsync(body, 0, 3); });
            secondReadFailed.SetResult();

            // Accumulates partial reads into body; with 11 body bytes and a 12-byte buffer, the
            // last read asks for 1 byte and gets 0, which ends the loop.
            for (Int32 read = await pending; read > 0; read = await context.Request.ReadEntityBodyAsync(body, length, 12 - length))
            {
                length += read;
            }

            await context.Response.WriteEntityBodyAsync(body, 0, length);
        }, "POST / HTTP/1.1\r\nContent-Length: 11\r\n\r\n", async stream =>
        {
            await secondReadFailed.Task;
            await stream.WriteAsync(Encoding.ASCII.GetBytes("hello world"));
        });

        Assert.EndsWith("\r\n\r\nhello world", response);
    }

    [Fact]
    public async Task UnbufferedWritesGoOutAtOnce()
    {
        // The handler waits: the write goes out at once, the end with FlushAsync(true).
        var firstSeen = new TaskCompletionSource();
        // Keeps the handler alive so that the response ending cannot come from the handler
        // returning.
        var endSeen = new TaskCompletionSource();
        await Send(async context =>
        {
            context.Response.DisableBuffering();
            await Write(context, "first\n");
            await firstSeen.Task;
            await context.Response.FlushAsync(true);
            await endSeen.Task;
        }, afterRequest: async stream =>
        {
            var reader = new StreamReader(stream);

            // Starts at "" to enter the loop and skips header lines; a null line means the stream
            // ended before "first" arrived.
            for (String line = ""; line != "first"; line = await reader.ReadLineAsync())
            {
                Assert.NotNull(line);
            }

            firstSeen.SetResult();
            Assert.Equal("", await reader.ReadToEndAsync());
            endSeen.SetResult();
        });
    }

    [Fact]
    public async Task ClientCertificateAndTokenBindingReachHandler()
    {
        // RFC 8471: TokenBindings of a type, TokenBindingID, signature and extensions.
        Byte[] message = [0, 150, 0, 2, 0, 3, 1, 1, 1, 0, 64, .. new Byte[66], 1, 2, 0, 3, 2, 2, 2, 0, 64, .. new Byte[66]];
        // Token binding message layout: each binding is type, key parameters, 2-byte key length, 3
        // key bytes, 2-byte signature length of 64, the signature, and 2 bytes of empty
        // extensions, so 75 bytes each and 150 for both.
        Func<String, X509Certificate2, Task<String>> send = (header, certificate) => Send(async context =>
        {
            var info = context.Request.TlsTokenBindingInfo;
            await Write(context, $"{context.Request.IsHttps} {(await context.Request.GetClientCertificateAsync())?.Subject} "
                + ((info == null) ? "none" : Convert.ToHexString(info.GetProvidedTokenBindingId()) + " " + Convert.ToHexString(info.GetReferredTokenBindingId())));
        }, $"GET / HTTP/1.1\r\n{header}\r\n", tls: true, clientCertificate: certificate);

        // Type 0 is the provided binding and type 1 the referred one; each ID is key parameters,
        // length and key, for example 020003010101.
        Assert.EndsWith("\r\n\r\nTrue CN=client 020003010101 020003020202", await send($"Sec-Token-Binding: {Base64Url.EncodeToString(message)}\r\n", Certificate("CN=client")));
        Assert.EndsWith("\r\n\r\nTrue  none", await send("", null));
        // A header cut to its first 40 bytes is malformed and makes the request answer 500.
        Assert.StartsWith("HTTP/1.1 500 ", await send($"Sec-Token-Binding: {Base64Url.EncodeToString(message[..40])}\r\n", null));
    }

    [Fact]
    public async Task ClientDisconnectCancelsTheTokenAndEndedContextIsDisposed()
    {
        // Runs continuations asynchronously so the test resumes off the handler's thread.
        var cancelled = new TaskCompletionSource<IHttpContext>(TaskCreationOptions.RunContinuationsAsynchronously);
        await Assert.ThrowsAnyAsync<Exception>(() => Send(async context =>
        {
            Assert.Equal(context.ClientDisconnectedToken, context.ClientDisconnectedToken);
            // Waits until the disconnect token fires; ContinueWith runs whether or not the delay
            // was cancelled.
            await Task.Delay(-1, context.ClientDisconnectedToken).ContinueWith(delay => cancelled.SetResult(context));
        }, afterRequest: async stream => stream.Close()));
        IHttpContext ended = await cancelled.Task;

        // The log gains text once the server is done with the request; only then is the context
        // checked as ended.
        SpinWait.SpinUntil(() => _log.ToString() != "");
        Assert.Equal(CancellationToken.None, ended.ClientDisconnectedToken);
        Assert.Throws<ObjectDisposedException>(() => ended.Response.SetNeedDisconnect());
    }

    [Fact]
    public async Task ResetConnectionResetsIt()
    {
        // The client's read fails with an IOException once the handler resets the connection, and
        // the log records reset=True.
        await Assert.ThrowsAnyAsync<IOException>(() => Send(async context => context.Response.ResetConnection()));
        Assert.Contains(" reset=True ", _log.ToString());
    }
}
