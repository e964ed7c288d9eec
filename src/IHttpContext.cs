/*
 * Request-scoped surface the handler receives: request, response, server variables, user, trace id
 * and disconnect token, plus WebSocket acceptance and raw memory allocation.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.Loader.IIS;

namespace Microsoft.AspNet.Http;

public interface IHttpContext
{
    CancellationToken ClientDisconnectedToken { get; }
    IHttpRequest Request { get; }
    IHttpResponse Response { get; }
    IDictionary<String, String> ServerVariables { get; }
    Guid TraceActivityId { get; }
    ClaimsPrincipal User { get; }
    Boolean SuppressHandlerExecute { get; set; }

    Task<WebSocket> AcceptWebSocketAsync();
    IntPtr AllocateRequestMemory(Int32 bytesToAllocate);
}
