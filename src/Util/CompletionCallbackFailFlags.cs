namespace Microsoft.AspNet.Loader.IIS.Util;

/// <summary>
/// Which failed HRESULTs fault an operation's task.
/// </summary>
internal enum CompletionCallbackFailFlags
{
    OnAllFailures,
    // The end of the request body completes a read with 0 bytes instead.
    ExceptOnEof
}
