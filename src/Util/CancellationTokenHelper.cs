using System.Threading;

namespace Microsoft.AspNet.Loader.IIS.Util;

// The source of a request's client-disconnected token, a type of its own so that the context's helper field
// tells an initialized token from none.
internal sealed class CancellationTokenHelper : CancellationTokenSource
{
}
