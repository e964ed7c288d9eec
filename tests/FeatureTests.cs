using System;
using System.Buffers.Text;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using IisStandIn;
using Microsoft.AspNet.Loader.IIS.Util;
using Xunit;
using static Tests.RequestTests;

namespace Tests;

public class FeatureTests
{
    private const String Get = "GET / HTTP/1.1\r\n\r\n";

    private static X509Certificate2 CreateCertificate(String subject)
    {
        return new CertificateRequest(subject, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
    }

    // One TokenBinding of RFC 8471: its type, the TokenBindingID (key parameters, then the key with its
    // length), a 64-byte signature and no extensions.
    private static Byte[] TokenBinding(Byte type, Byte keyByte)
    {
        return new Byte[] { type, 2, 0, 3, keyByte, keyByte, keyByte, 0, 64 }.Concat(new Byte[64]).Concat(new Byte[2]).ToArray();
    }

    private static String TokenBindingHeader(params Byte[][] tokenBindings)
    {
        Byte[] list = tokenBindings.SelectMany(tokenBinding => tokenBinding).ToArray();
        return Base64Url.EncodeToString(new[] { (Byte)(list.Length >> 8), (Byte)list.Length }.Concat(list).ToArray());
    }

    [Fact]
    public async Task FileIsTransmittedAfterWhatWasWritten()
    {
        String fileName = Guid.NewGuid() + ".txt";
        File.WriteAllText(Path.Combine(Path.GetTempPath(), fileName), "0123456789abcdefghij");

        String response = await Send(async context =>
        {
            await Write(context, "before|");
            await context.Response.TransmitFileAsync(fileName, 10, 5);
            await context.Response.TransmitFileAsync(Path.Combine(Path.GetTempPath(), fileName), 0, null);
        }, Get);

        Assert.EndsWith("\r\n\r\nbefore|abcde0123456789abcdefghij", response);
    }

    [Fact]
    public async Task MissingFileEndsIn500()
    {
        Exception seen = null;
        String response = await Send(async context =>
        {
            seen = await Record.ExceptionAsync(() => context.Response.TransmitFileAsync("missing-file.txt", 0, null));
            throw seen;
        }, Get);

        Assert.IsType<FileNotFoundException>(seen);
        Assert.StartsWith("HTTP/1.1 500 ", response);
    }

    [Fact]
    public async Task ClientCertificateReachesHandler()
    {
        Func<Microsoft.AspNet.Http.IHttpContext, Task> handler = async context =>
        {
            Task<X509Certificate2> certificate = context.Request.GetClientCertificateAsync();
            Assert.Same(certificate, context.Request.GetClientCertificateAsync());
            await Write(context, context.Request.IsHttps + "|" + (await certificate)?.Subject);
        };

        Assert.EndsWith("\r\n\r\nTrue|CN=client", await Send(handler, Get, serverCertificate: CreateCertificate("CN=localhost"), clientCertificate: CreateCertificate("CN=client")));
        Assert.EndsWith("\r\n\r\nTrue|", await Send(handler, Get, serverCertificate: CreateCertificate("CN=localhost")));
    }

    [Fact]
    public async Task TokenBindingIdsAreRead()
    {
        Func<Microsoft.AspNet.Http.IHttpContext, Task> handler = context =>
        {
            var info = context.Request.TlsTokenBindingInfo;
            return Write(context, (info == null) ? "none" : Convert.ToHexString(info.GetProvidedTokenBindingId()) + "|" + Convert.ToHexString(info.GetReferredTokenBindingId() ?? new Byte[0]));
        };
        X509Certificate2 certificate = CreateCertificate("CN=localhost");
        Func<String, Task<String>> send = header => Send(handler, "GET / HTTP/1.1\r\n" + header + "\r\n", serverCertificate: certificate);

        Assert.EndsWith("\r\n\r\n020003AAAAAA|020003BBBBBB", await send("Sec-Token-Binding: " + TokenBindingHeader(TokenBinding(0, 0xAA), TokenBinding(1, 0xBB)) + "\r\n"));
        Assert.EndsWith("\r\n\r\n020003AAAAAA|", await send("Sec-Token-Binding: " + TokenBindingHeader(TokenBinding(0, 0xAA)) + "\r\n"));
        Assert.EndsWith("\r\n\r\nnone", await send(""));
        // A message cut short fails the request instead of being read past its end.
        Assert.StartsWith("HTTP/1.1 500 ", await send("Sec-Token-Binding: " + TokenBindingHeader(TokenBinding(0, 0xAA).Take(40).ToArray()) + "\r\n"));
    }

    [Fact]
    public async Task WebSocketEchoesAndCloses()
    {
        var serverState = new TaskCompletionSource<WebSocketState>();
        var server = new IisServer(Path.GetTempPath(), async context =>
        {
            WebSocket webSocket = await context.AcceptWebSocketAsync();
            var buffer = new Byte[100];
            WebSocketReceiveResult received;

            while ((received = await webSocket.ReceiveAsync(buffer, CancellationToken.None)).CloseStatus == null)
            {
                await webSocket.SendAsync(new ArraySegment<Byte>(buffer, 0, received.Count), received.MessageType, true, CancellationToken.None);
            }

            await webSocket.CloseAsync(received.CloseStatus.Value, received.CloseStatusDescription, CancellationToken.None);
            serverState.SetResult(webSocket.State);
        }, null, new StringWriter());
        using var client = new ClientWebSocket();
        await client.ConnectAsync(new Uri("ws://127.0.0.1:" + server.Start(0) + "/"), CancellationToken.None);

        foreach (var message in new[] { Tuple.Create(WebSocketMessageType.Text, "hello"u8.ToArray()), Tuple.Create(WebSocketMessageType.Binary, new Byte[] { 0, 1, 2 }) })
        {
            await client.SendAsync(message.Item2, message.Item1, true, CancellationToken.None);
            var buffer = new Byte[100];
            WebSocketReceiveResult received = await client.ReceiveAsync(buffer, CancellationToken.None);
            Assert.Equal(message.Item1, received.MessageType);
            Assert.Equal(message.Item2, buffer.Take(received.Count));
        }

        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
        Assert.Equal(WebSocketCloseStatus.NormalClosure, client.CloseStatus);
        Assert.Equal("bye", client.CloseStatusDescription);
        Assert.Equal(WebSocketState.Closed, client.State);
        Assert.Equal(WebSocketState.Closed, await serverState.Task.WaitAsync(TimeSpan.FromSeconds(20)));
        server.Stop();
    }

    [Fact]
    public async Task PlainRequestIsNoWebSocket()
    {
        String response = await Send(async context =>
            await Write(context, (await Assert.ThrowsAsync<InvalidOperationException>(() => context.AcceptWebSocketAsync())).Message), Get);

        Assert.EndsWith("\r\n\r\n" + Res.HttpContext_NotAWebSocketRequest, response);
    }
}
