using System.Threading;

namespace Microsoft.AspNet.Loader.IIS.Util;

/// <summary>
/// The source of a request's client-disconnected token. It is its own type so that the context's
/// helper field can tell an initialized token from none.
/// </summary>
internal sealed class CancellationTokenHelper : CancellationTokenSource
{
}
