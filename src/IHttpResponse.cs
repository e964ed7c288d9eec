/*
 * Write side of a response: headers, status, body writes, file transmission and flushing, with
 * switches for buffering, compression, kernel caching, header suppression and connection teardown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Loader.IIS;

public interface IHttpResponse
{
    IDictionary<String, String[]> Headers { get; }
    UInt16 StatusCode { get; set; }

    void DisableBuffering();
    void DisableDynamicCompression();
    Task FlushAsync(Boolean finalFlush);
    void ResetConnection();
    void SetKernelCacheTimeToLive(Int32 secondsToLive);
    void SetNeedDisconnect();
    void SuppressHeaders();
    Task TransmitFileAsync(String fileName, Int64 offset, Int64? count);
    Task WriteEntityBodyAsync(Byte[] buffer, Int32 offset, Int32 count);
}
