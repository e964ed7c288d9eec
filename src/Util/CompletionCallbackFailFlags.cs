namespace Microsoft.AspNet.Loader.IIS.Util;

// Which failed HRESULTs fault an operation: all, or all but the end of the request body.
internal enum CompletionCallbackFailFlags
{
    OnAllFailures,
    ExceptOnEof
}
