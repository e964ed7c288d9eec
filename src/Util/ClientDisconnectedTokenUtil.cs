using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.AspNet.Loader.IIS.Infrastructure;

namespace Microsoft.AspNet.Loader.IIS.Util;

internal static unsafe class ClientDisconnectedTokenUtil
{
    /// <summary>
    /// Creates the token's source, hands a handle to it to the native side and asks the host to listen
    /// for the client going away; HeliosHttpApplication.OnClientDisconnected then cancels it.
    /// </summary>
    internal static CancellationToken CreateClientDisconnectedToken(ref Object helperField, HeliosHttpContext context)
    {
        var helper = new CancellationTokenHelper();

        // When another thread stored its helper first, its token is the one that everybody shares.
        Object existingHelper = Interlocked.CompareExchange(ref helperField, helper, null);

        if (existingHelper != null)
        {
            helper.Dispose();
            return ((CancellationTokenHelper)existingHelper).Token;
        }

        context._pIntrinsics->pClientDisconnectedTokenCancellationTokenSource = GCUtil.Alloc(helper);
        Marshal.ThrowExceptionForHR(context.InitializeClientDisconnectedListener());
        return helper.Token;
    }
}
