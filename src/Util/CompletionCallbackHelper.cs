/*
 * Turns one native I/O completion into a Task<Int32> of bytes transferred. The helper disposes its
 * state and releases itself from the context. It then completes the task with the byte count or
 * with an exception built from the HRESULT.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.AspNet.Loader.IIS.Infrastructure;

namespace Microsoft.AspNet.Loader.IIS.Util;

internal sealed class CompletionCallbackHelper(HeliosHttpContext context, IDisposable state, CompletionCallbackFailFlags failFlags)
{
    // HRESULT_FROM_WIN32(ERROR_HANDLE_EOF)
    internal const Int32 HResultEndOfFile = unchecked((Int32)0x80070026);

    private readonly TaskCompletionSource<Int32> _taskCompletionSource = new TaskCompletionSource<Int32>();

    internal Task<Int32> Task => _taskCompletionSource.Task;

    internal static CompletionCallbackHelper Create(HeliosHttpContext context, CompletionCallbackFailFlags failFlags) => new(context, null, failFlags);

    internal static CompletionCallbackHelper Create(HeliosHttpContext context, IDisposable state, CompletionCallbackFailFlags failFlags) => new(context, state, failFlags);

    internal void CompleteAsynchronously(Int32 hr, UInt32 completionBytes) => CompleteSynchronously(hr, (Int32)completionBytes);

    internal void CompleteSynchronously(Int32 hr, Int32 completionBytes)
    {
        state?.Dispose();
        // Released before the task completes, since SetResult may run continuations inline.
        context.ReleaseCompletionCallbackHelper();

        // End of file counts as success with 0 bytes only under ExceptOnEof; with OnAllFailures,
        // hr 0x80070026 becomes an exception like any other negative HRESULT.
        if (hr >= 0 || (hr == HResultEndOfFile && failFlags == CompletionCallbackFailFlags.ExceptOnEof))
        {
            _taskCompletionSource.SetResult((hr >= 0) ? completionBytes : 0);
        }
        else
        {
            _taskCompletionSource.SetException(Marshal.GetExceptionForHR(hr));
        }
    }
}

internal enum CompletionCallbackFailFlags
{
    OnAllFailures,
    ExceptOnEof
}
