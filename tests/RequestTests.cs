using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using IisStandIn;
using Microsoft.AspNet.Http;
using Xunit;

namespace Tests;

// Each test runs a handler through the IIS stand-in and talks to it over loopback.
public class RequestTests
{
    internal static async Task<String> Send(Func<IHttpContext, Task> handler, String request, TextWriter log = null,
        Func<Stream, Task> afterRequest = null, X509Certificate2 serverCertificate = null, X509Certificate2 clientCertificate = null)
    {
        var server = new IisServer(Path.GetTempPath(), handler, serverCertificate, log ?? new StringWriter());
        using var client = new TcpClient("127.0.0.1", server.Start(0));
        Stream stream = client.GetStream();

        if (serverCertificate != null)
        {
            var sslStream = new SslStream(stream, false, (sender, certificate, chain, errors) => true, (sender, host, certificates, remote, issuers) => clientCertificate);
            await sslStream.AuthenticateAsClientAsync("localhost");
            stream = sslStream;
        }

        await stream.WriteAsync(Encoding.Latin1.GetBytes(request));
        await (afterRequest ?? (_ => Task.CompletedTask))(stream);
        // A job that never ends its response fails here instead of hanging the run.
        String response = await new StreamReader(stream, Encoding.Latin1).ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(20));
        server.Stop();
        return response;
    }

    internal static Task Write(IHttpContext context, String text)
    {
        Byte[] bytes = Encoding.UTF8.GetBytes(text);
        return context.Response.WriteEntityBodyAsync(bytes, 0, bytes.Length);
    }

    internal static async Task<String> ReadBody(IHttpContext context)
    {
        var body = new MemoryStream();
        var buffer = new Byte[3];
        Int32 read;

        while ((read = await context.Request.ReadEntityBodyAsync(buffer, 0, buffer.Length)) > 0)
        {
            body.Write(buffer, 0, read);
        }

        return Encoding.UTF8.GetString(body.ToArray());
    }

    [Fact]
    public async Task RequestLineReachesHandler()
    {
        Func<IHttpContext, Task> handler = context => Write(context, String.Join("|", context.Request.HttpMethod, context.Request.Path,
            context.Request.QueryString, context.Request.HttpVersion, context.Request.IsHttps, context.Request.LocalEndPoint.Address,
            context.Request.RemoteEndPoint.Address, context.Request.LocalEndPoint.Port > 0, context.Request.RemoteEndPoint.Port > 0));

        Assert.EndsWith("\r\n\r\nPURGE|/a b|x=1&y|1.1|False|127.0.0.1|127.0.0.1|True|True", await Send(handler, "PURGE /a%20b?x=1&y HTTP/1.1\r\n\r\n"));
        Assert.EndsWith("\r\n\r\nGET|/||1.0|False|127.0.0.1|127.0.0.1|True|True", await Send(handler, "GET / HTTP/1.0\r\n\r\n"));
    }

    [Fact]
    public async Task RequestHeadersKeepEveryValue()
    {
        String response = await Send(context => Write(context, String.Join("|", new[] { "Accept", "x-custom", "X-Twice" }
            .Select(name => String.Join(",", context.Request.Headers[name])))),
            "GET / HTTP/1.1\r\nAccept: text/plain\r\nX-Custom: a b\r\nX-Twice: 1\r\nAccept: */*\r\nX-Twice: 2\r\n\r\n");

        Assert.EndsWith("\r\n\r\ntext/plain,*/*|a b|1,2", response);
    }

    [Fact]
    public async Task RequestBodyIsReadWhole()
    {
        String response = await Send(async context =>
        {
            // Bad bounds throw before the I/O slot is taken, so the reads after them still work.
            Assert.Throws<ArgumentOutOfRangeException>(() => { context.Request.ReadEntityBodyAsync(new Byte[4], 3, 2); });
            Assert.Throws<ArgumentOutOfRangeException>(() => { context.Request.ReadEntityBodyAsync(new Byte[4], -1, 1); });
            String body = await ReadBody(context);
            await Write(context, body + "|" + await context.Request.ReadEntityBodyAsync(new Byte[4], 0, 4));
        }, "POST / HTTP/1.1\r\nContent-Length: 11\r\n\r\nhello world");

        Assert.EndsWith("\r\n\r\nhello world|0", response);
    }

    [Fact]
    public async Task SecondReadWhileOneIsPendingThrows()
    {
        var secondReadFailed = new TaskCompletionSource();
        String response = await Send(async context =>
        {
            Task<Int32> pending = context.Request.ReadEntityBodyAsync(new Byte[5], 0, 5);
            Assert.Throws<InvalidOperationException>(() => { context.Request.ReadEntityBodyAsync(new Byte[5], 0, 5); });
            secondReadFailed.SetResult();
            await Write(context, "read " + await pending);
        }, "POST / HTTP/1.1\r\nContent-Length: 5\r\n\r\n", afterRequest: async stream =>
        {
            await secondReadFailed.Task;
            await stream.WriteAsync(Encoding.ASCII.GetBytes("12345"));
        });

        Assert.EndsWith("read 5", response);
    }
}
