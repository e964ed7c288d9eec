using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNet.Http;
using Xunit;
using static Tests.RequestTests;

namespace Tests;

public class ResponseTests
{
    private const String Get = "GET / HTTP/1.1\r\n\r\n";

    [Fact]
    public async Task StatusCodeIsSentWithItsPhrase()
    {
        String response = await Send(async context =>
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => context.Response.StatusCode = 100);
            Assert.Throws<ArgumentOutOfRangeException>(() => context.Response.StatusCode = 600);
            context.Response.StatusCode = 404;
            await context.Response.FlushAsync(false);
            Assert.Throws<InvalidOperationException>(() => context.Response.StatusCode = 200);
            await Write(context, "checked");
        }, Get);

        Assert.StartsWith("HTTP/1.1 404 Not Found\r\n", response);
        Assert.EndsWith("checked", response);
    }

    [Fact]
    public async Task ResponseHeadersAndDeclaredLengthArrive()
    {
        String response = await Send(async context =>
        {
            context.Response.Headers["X-Custom"] = new[] { "a", "b" };
            context.Response.Headers["Content-Type"] = new[] { "text/plain" };
            context.Response.Headers.Add("Content-Length", new[] { "11" });
            await Write(context, "hello ");
            await context.Response.FlushAsync(false);
            Assert.Throws<InvalidOperationException>(() => context.Response.Headers["X-Late"] = new[] { "c" });
            await Write(context, "world");
        }, Get);

        Assert.All(new[] { "Content-Type: text/plain", "Content-Length: 11", "X-Custom: a\r\nX-Custom: b" }, header => Assert.Contains("\r\n" + header + "\r\n", response));
        Assert.EndsWith("\r\n\r\nhello world", response);
    }

    [Fact]
    public async Task BufferedWritesArriveInOrder()
    {
        String response = await Send(async context =>
        {
            await Write(context, "one ");
            await Write(context, "two ");
            await context.Response.FlushAsync(false);
            await Write(context, "three");
        }, Get);

        Assert.EndsWith("\r\n\r\none two three", response);
    }

    [Fact]
    public async Task UnbufferedWritesGoOutAtOnce()
    {
        var firstSeen = new TaskCompletionSource();
        var endSeen = new TaskCompletionSource();
        String received = "";
        await Send(async context =>
        {
            context.Response.DisableBuffering();
            await Write(context, "first");
            await firstSeen.Task;
            await Write(context, "last");
            await context.Response.FlushAsync(true);
            await endSeen.Task;
        }, Get, afterRequest: async stream =>
        {
            var reader = new StreamReader(stream, Encoding.Latin1);
            var buffer = new Char[100];

            while (!received.EndsWith("first"))
            {
                received += new String(buffer, 0, await reader.ReadAsync(buffer));
            }

            firstSeen.SetResult();
            received += await reader.ReadToEndAsync();
            endSeen.SetResult();
        });

        Assert.EndsWith("\r\n\r\nfirstlast", received);
    }

    [Fact]
    public async Task FailureBeforeSendingGives500AndEndedContextIsDisposed()
    {
        IHttpContext ended = null;
        String response = await Send(async context =>
        {
            ended = context;
            await Write(context, "dropped");
            throw new InvalidOperationException("handler failed");
        }, Get);

        Assert.StartsWith("HTTP/1.1 500 Internal Server Error\r\n", response);
        Assert.EndsWith("\r\n\r\n", response);
        Assert.Throws<ObjectDisposedException>(() => ended.Response.SetNeedDisconnect());
        Assert.Throws<ObjectDisposedException>(() => ended.AllocateRequestMemory(1));
    }
}
