/*
 * Message texts for exceptions raised by this code, such as HeaderCollection's once headers are
 * sent.
 */
using System;

namespace Microsoft.AspNet.Loader.IIS.Util;

internal static class Res
{
    internal const String HttpContext_NotAWebSocketRequest = "The request is not a WebSocket request.";
    internal const String HttpContext_ResponseAlreadySent = "The response headers have already been sent.";
}
