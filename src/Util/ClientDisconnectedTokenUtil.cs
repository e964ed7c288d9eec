/*
 * Creates the client-disconnect token. The source goes into the caller's field and, as a GC
 * handle, into the intrinsics, where HeliosHttpApplication.OnClientDisconnected cancels it. The
 * native listener starts only then, and a failing HRESULT from it throws.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.AspNet.Loader.IIS.Infrastructure;

namespace Microsoft.AspNet.Loader.IIS.Util;

internal static unsafe class ClientDisconnectedTokenUtil
{
    internal static CancellationToken CreateClientDisconnectedToken(ref Object helperField, HeliosHttpContext context)
    {
        var helper = new CancellationTokenHelper();
        helperField = helper;
        context._pIntrinsics->pClientDisconnectedTokenCancellationTokenSource = GCUtil.Alloc(helper);
        Marshal.ThrowExceptionForHR(context.InitializeClientDisconnectedListener());
        return helper.Token;
    }
}

internal sealed class CancellationTokenHelper : CancellationTokenSource
{
}
