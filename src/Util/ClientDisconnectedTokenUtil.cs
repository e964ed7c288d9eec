using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.AspNet.Loader.IIS.Infrastructure;

namespace Microsoft.AspNet.Loader.IIS.Util;

internal static unsafe class ClientDisconnectedTokenUtil
{
    // The native side gets a handle to the token's source and listens for the client going away;
    // HeliosHttpApplication.OnClientDisconnected then cancels it.
    internal static CancellationToken CreateClientDisconnectedToken(ref Object helperField, HeliosHttpContext context)
    {
        var helper = new CancellationTokenHelper();

        // When another thread stored its helper first, everybody shares that one's token.
        if (Interlocked.CompareExchange(ref helperField, helper, null) is CancellationTokenHelper existingHelper)
        {
            helper.Dispose();
            return existingHelper.Token;
        }

        context._pIntrinsics->pClientDisconnectedTokenCancellationTokenSource = GCUtil.Alloc(helper);
        Marshal.ThrowExceptionForHR(context.InitializeClientDisconnectedListener());
        return helper.Token;
    }
}

// The source of a request's client-disconnected token, a type of its own so that the context's helper field
// tells an initialized token from none.
internal sealed class CancellationTokenHelper : CancellationTokenSource
{
}
