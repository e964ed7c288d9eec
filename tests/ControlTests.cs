using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IisStandIn;
using Microsoft.AspNet.Http;
using Xunit;
using static Tests.RequestTests;

namespace Tests;

// The stand-in's log line shows what reached IIS.
public class ControlTests
{
    private const String Get = "GET / HTTP/1.1\r\n\r\n";

    private static async Task<String> LogOf(Func<IHttpContext, Task> handler)
    {
        var log = new StringWriter();
        await Send(handler, Get, log);
        return log.ToString();
    }

    [Fact]
    public async Task ServerVariablesComeFromTheRequest()
    {
        String[] names = { "REQUEST_METHOD", "URL", "QUERY_STRING", "REMOTE_ADDR", "HTTPS", "CONTENT_LENGTH", "IIS_EnableDynamicCompression" };
        String response = await Send(context =>
        {
            String before = String.Join("|", names.Select(name => context.ServerVariables[name]));
            context.Response.DisableDynamicCompression();
            return Write(context, before + "|" + context.ServerVariables["IIS_EnableDynamicCompression"] + "|" + context.ServerVariables["SERVER_PORT"]);
        }, "POST /a?b=1 HTTP/1.1\r\nContent-Length: 0\r\n\r\n");
        String log = await LogOf(context =>
        {
            context.Response.DisableDynamicCompression();
            return Write(context, context.ServerVariables["IIS_EnableDynamicCompression"]);
        });

        Assert.Matches("\r\n\r\nPOST\\|/a\\|b=1\\|127.0.0.1\\|off\\|0\\|1\\|0\\|[1-9][0-9]*$", response);
        Assert.Contains("compression=off", log);
    }

    [Fact]
    public async Task ClientDisconnectCancelsTheToken()
    {
        var log = new StringWriter();
        var waiting = new TaskCompletionSource();
        var cancelled = new TaskCompletionSource<Boolean>();
        IHttpContext ended = null;
        var server = new IisServer(Path.GetTempPath(), async context =>
        {
            ended = context;
            CancellationToken token = context.ClientDisconnectedToken;
            Assert.Equal(token, context.ClientDisconnectedToken);
            waiting.SetResult();
            cancelled.SetResult(await Task.Delay(20000, token).ContinueWith(delay => delay.IsCanceled));
        }, null, log);

        using (var client = new TcpClient("127.0.0.1", server.Start(0)))
        {
            await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(Get));
            await waiting.Task;
        }

        Assert.True(await cancelled.Task);

        while (log.ToString() == "")
        {
            await Task.Delay(10);
        }

        Assert.Equal(CancellationToken.None, ended.ClientDisconnectedToken);
        server.Stop();
    }

    [Fact]
    public async Task ConnectionControlsReachTheHost()
    {
        await Assert.ThrowsAnyAsync<IOException>(() => Send(context =>
        {
            context.Response.ResetConnection();
            return Task.CompletedTask;
        }, Get));
        Assert.Equal("body", await Send(context =>
        {
            context.Response.SuppressHeaders();
            return Write(context, "body");
        }, Get));
        Assert.Contains("needDisconnect=True", await LogOf(context =>
        {
            context.Response.SetNeedDisconnect();
            return Task.CompletedTask;
        }));
    }

    [Fact]
    public async Task KernelCachingOnlyForSuccess()
    {
        Func<Int32, UInt16, Task<String>> logOf = (secondsToLive, statusCode) => LogOf(context =>
        {
            context.Response.SetKernelCacheTimeToLive(secondsToLive);
            context.Response.StatusCode = statusCode;
            return Task.CompletedTask;
        });

        Assert.Contains(" 200 cache=HttpCachePolicyTimeToLive/60s ", await logOf(60, 200));
        Assert.Contains(" 404 cache=HttpCachePolicyNocache/0s ", await logOf(60, 404));
        Assert.Contains(" 200 cache=HttpCachePolicyNocache/0s ", await logOf(-5, 200));
    }

    [Fact]
    public async Task RequestMemoryIsUsable()
    {
        String response = await Send(context =>
        {
            IntPtr memory = context.AllocateRequestMemory(4);
            Marshal.WriteInt32(memory, 1234);
            Assert.Throws<OverflowException>(() => context.AllocateRequestMemory(-1));
            return Write(context, Marshal.ReadInt32(memory).ToString());
        }, Get);

        Assert.EndsWith("\r\n\r\n1234", response);
    }

    [Fact]
    public async Task SuppressHandlerExecuteDecidesTheCompletionStatus()
    {
        Assert.Contains("RQ_NOTIFICATION_FINISH_REQUEST", await LogOf(context => Task.CompletedTask));
        Assert.Contains("RQ_NOTIFICATION_CONTINUE", await LogOf(context =>
        {
            context.SuppressHandlerExecute = false;
            return Task.CompletedTask;
        }));
    }

    [Fact]
    public async Task TraceActivityIdAndUserComeFromTheHost()
    {
        var log = new StringWriter();
        String response = await Send(context => Write(context, context.TraceActivityId + "|" + (context.User == null)), Get, log);

        Assert.EndsWith("\r\n\r\n" + log.ToString().Split(' ')[0] + "|True", response);
    }
}
