/*
 * Bridges a native request to the managed handler. ProcessRequest wraps the native pointers in a
 * HeliosHttpContext and stores a GC handle to it in the intrinsics, so later native callbacks can
 * find it. It then starts the handler on the thread pool and reports the request pending. When the
 * handler ends, RunRequestAsync turns a failure before headers go out into status 500 and performs
 * any final flush. EndRequest then disposes the context, records how the pipeline goes on and
 * posts completion to native code.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.Http;
using Microsoft.AspNet.Loader.IIS.NativeStructures;
using Microsoft.AspNet.Loader.IIS.Util;

namespace Microsoft.AspNet.Loader.IIS.Infrastructure;

internal sealed class HeliosHttpApplication(InteropFunctions interopFunctions, String applicationPhysicalPath, Func<IHttpContext, Task> processRequest)
{
    /// <summary>
    /// An empty relativePath yields the physical path unchanged; a rooted relativePath is returned
    /// as is, as Path.Combine does.
    /// </summary>
    internal String MapPath(String relativePath) => Path.Combine(applicationPhysicalPath, relativePath);

    internal unsafe REQUEST_NOTIFICATION_STATUS ProcessRequest(HeliosPipelineProcessingIntrinsics* pIntrinsics,
        Helios_CHeliosHttpStoredContext* pHttpStoredContext, IIS_IHttpContext3* pHttpContext, IIS_IHttpRequest3* pHttpRequest,
        IIS_IHttpResponse2* pHttpResponse, IIS_IHttpServer2* pHttpServer, HTTP_REQUEST_V2* pNativeHttpRequest,
        HTTP_RESPONSE_V2* pNativeHttpResponse, HTTP_CACHE_POLICY* pHttpCachePolicy, Guid* pTraceActivityId,
        WindowsPrincipal windowsPrincipal, Boolean isWebSocketRequest)
    {
        var context = new HeliosHttpContext(interopFunctions, this, pIntrinsics, pHttpStoredContext, pHttpContext,
            pHttpRequest, pHttpResponse, pHttpServer, pNativeHttpRequest, pNativeHttpResponse, pHttpCachePolicy,
            pTraceActivityId, windowsPrincipal, isWebSocketRequest);

        // Stored before the handler starts, so completion callbacks raised by its first I/O can
        // already resolve the context.
        pIntrinsics->pOpaqueManagedData = GCUtil.Alloc(context);
        RunRequestAsync(context);
        return REQUEST_NOTIFICATION_STATUS.RQ_NOTIFICATION_PENDING;
    }

    internal unsafe void OnAsyncCompletion(HeliosPipelineProcessingIntrinsics* pIntrinsics, Int32 hr, UInt32 cbBytes) =>
        ((HeliosHttpContext)GCUtil.GetTarget(pIntrinsics->pOpaqueManagedData)).OnAsyncCompletion(hr, cbBytes);

    internal unsafe void OnClientDisconnected(HeliosPipelineProcessingIntrinsics* pIntrinsics) =>
        ((CancellationTokenSource)GCUtil.GetTarget(pIntrinsics->pClientDisconnectedTokenCancellationTokenSource)).Cancel();

    private async void RunRequestAsync(HeliosHttpContext context)
    {
        try
        {
            await Task.Run(() => processRequest(context));
        }
        catch (Exception) when (!context._responseHeadersWritten)
        {
            context.ClearResponseBuffer();
            ((IHttpResponse)context).StatusCode = 500;
        }
        catch (Exception)
        {
        }

        try
        {
            if (context.RequiresFinalFlush)
            {
                await ((IHttpResponse)context).FlushAsync(true);
            }
        }
        catch (Exception)
        {
        }

        EndRequest(context);
    }

    private unsafe void EndRequest(HeliosHttpContext context)
    {
        context.Dispose();
        context._pIntrinsics->dwAsyncCompletionStatus = context.IsHandlerExecuteSuppressed
            ? REQUEST_NOTIFICATION_STATUS.RQ_NOTIFICATION_FINISH_REQUEST
            : REQUEST_NOTIFICATION_STATUS.RQ_NOTIFICATION_CONTINUE;
        context._pIntrinsics->MarkRequestProcessingCompleted();
        // Posted last, so native code sees the status stored just above.
        interopFunctions.IHttpContext_PostCompletion(context._pHttpContext, 0);
    }
}
