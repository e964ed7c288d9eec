/*
 * Table of delegates through which managed code calls native IIS and module functions; the
 * object's creator fills the fields, and each call passes the native object it targets as its
 * first argument. Int32 results are HRESULTs, with negative values meaning failure, which is how
 * CompletionCallbackHelper and Marshal.ThrowExceptionForHR treat them.
 */
using System;
using Microsoft.AspNet.Loader.IIS.NativeStructures;

namespace Microsoft.AspNet.Loader.IIS.Infrastructure;

internal sealed unsafe class InteropFunctions
{
    internal delegate Int32 ReadEntityBodyFunction(IIS_IHttpRequest3* pHttpRequest, Byte* pvBuffer, UInt32 cbBuffer, Boolean fAsync, out UInt32 pcbBytesReceived, out Boolean pfCompletionPending);
    internal delegate Int32 NegotiateClientCertificateFunction(IIS_IHttpRequest3* pHttpRequest, Boolean fAsync, out Boolean pfCompletionPending);
    internal delegate Int32 GetClientCertificateFunction(IIS_IHttpRequest3* pHttpRequest, out HTTP_SSL_CLIENT_CERT_INFO* ppClientCertInfo, out Boolean pfClientCertNegotiated);
    internal delegate Int32 FlushFunction(IIS_IHttpResponse2* pHttpResponse, Boolean fAsync, Boolean fMoreData, out UInt32 pcbSent, out Boolean pfCompletionExpected);
    internal delegate Int32 WriteEntityChunksFunction(IIS_IHttpResponse2* pHttpResponse, HTTP_DATA_CHUNK* pDataChunks, UInt16 nChunks, Boolean fAsync, Boolean fMoreData, out UInt32 pcbSent, out Boolean pfCompletionExpected);
    internal delegate void ResponseAction(IIS_IHttpResponse2* pHttpResponse);
    /// <summary>
    /// Returns native memory of cbAllocation bytes; HeaderUtil copies header names and values into
    /// such blocks and never frees them, so the memory belongs to the request.
    /// </summary>
    internal delegate IntPtr AllocateRequestMemoryFunction(IIS_IHttpContext3* pHttpContext, UInt32 cbAllocation);
    /// <summary>
    /// ppszValue is a Char pointer, so the value comes back as UTF-16 code units, and
    /// pcchValueLength gives their count.
    /// </summary>
    internal delegate Int32 GetServerVariableFunction(IIS_IHttpContext3* pHttpContext, String pszVariableName, out Char* ppszValue, out UInt32 pcchValueLength);
    internal delegate Int32 PostCompletionFunction(IIS_IHttpContext3* pHttpContext, UInt32 cbBytes);
    internal delegate Int32 ContextFunction(IIS_IHttpContext3* pHttpContext);
    internal delegate Int32 StoredContextFunction(Helios_CHeliosHttpStoredContext* pHttpStoredContext, IIS_IHttpContext3* pHttpContext);

    internal ReadEntityBodyFunction IHttpRequest_ReadEntityBody;
    internal NegotiateClientCertificateFunction IHttpRequest_NegotiateClientCertificate;
    internal GetClientCertificateFunction IHttpRequest_GetClientCertificate;
    internal FlushFunction IHttpResponse_Flush;
    internal WriteEntityChunksFunction IHttpResponse_WriteEntityChunks;
    internal ResponseAction IHttpResponse_DisableBuffering, IHttpResponse_ResetConnection, IHttpResponse_SetNeedDisconnect, IHttpResponse_SuppressHeaders;
    internal AllocateRequestMemoryFunction IHttpContext_AllocateRequestMemory;
    internal GetServerVariableFunction IHttpContext_GetServerVariable;
    /// <summary>
    /// Called once per handled request, by HeliosHttpApplication.EndRequest, after the completion
    /// status is stored.
    /// </summary>
    internal PostCompletionFunction IHttpContext_PostCompletion;
    internal ContextFunction Helios_DisableDynamicCompression;
    internal StoredContextFunction CHeliosHttpStoredContext_InitializeClientDisconnectedListener;
}
