/*
 * Read side of a request as the handler sees it: method, version, path, query, headers, endpoints
 * and TLS facts, the client certificate, and the entity body read into a caller-supplied array
 * slice.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Loader.IIS;

public interface IHttpRequest
{
    IDictionary<String, String[]> Headers { get; }
    String HttpMethod { get; }
    Version HttpVersion { get; }
    Boolean IsHttps { get; }
    Boolean IsWebSocketRequest { get; }
    IPEndPoint LocalEndPoint { get; }
    String Path { get; }
    String QueryString { get; }
    IPEndPoint RemoteEndPoint { get; }
    ITlsTokenBindingInfo TlsTokenBindingInfo { get; }

    Task<X509Certificate2> GetClientCertificateAsync();
    Task<Int32> ReadEntityBodyAsync(Byte[] buffer, Int32 offset, Int32 count);
}
