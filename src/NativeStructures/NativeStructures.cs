/*
 * Managed mirrors of HTTP Server API structures and of IIS interface handles. Code reads and
 * writes them through raw pointers, so field order and sizes must match the native layout exactly.
 * The empty structs are opaque types used only behind pointers.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.AspNet.Loader.IIS.NativeStructures;

/// <summary>
/// Member order fixes the native numbering, and callers compare by it: values above HttpVerbInvalid
/// are real verbs.
/// </summary>
internal enum HTTP_VERB
{
    HttpVerbUnparsed, HttpVerbUnknown, HttpVerbInvalid, HttpVerbOPTIONS, HttpVerbGET, HttpVerbHEAD, HttpVerbPOST,
    HttpVerbPUT, HttpVerbDELETE, HttpVerbTRACE, HttpVerbCONNECT, HttpVerbTRACK, HttpVerbMOVE, HttpVerbCOPY,
    HttpVerbPROPFIND, HttpVerbPROPPATCH, HttpVerbMKCOL, HttpVerbLOCK, HttpVerbUNLOCK, HttpVerbSEARCH
}

internal enum HTTP_DATA_CHUNK_TYPE
{
    HttpDataChunkFromMemory, HttpDataChunkFromFileHandle
}

internal enum HTTP_CACHE_POLICY_TYPE
{
    /// <summary>
    /// TimeToLive is 2 to keep the native numbering, whose value 1 is not used here.
    /// </summary>
    HttpCachePolicyNocache, HttpCachePolicyTimeToLive = 2
}

internal enum HTTP_REQUEST_INFO_TYPE
{
    HttpRequestInfoTypeSslTokenBinding = 4
}

internal struct HTTP_VERSION
{
    internal UInt16 MajorVersion, MinorVersion;
}

internal unsafe struct HTTP_COOKED_URL
{
    /// <summary>
    /// Lengths count bytes of UTF-16 text, not characters.
    /// </summary>
    internal UInt16 FullUrlLength, HostLength, AbsPathLength, QueryStringLength;
    internal Char* pFullUrl, pHost, pAbsPath, pQueryString;

    internal String GetAbsolutePath() => new String(pAbsPath, 0, AbsPathLength / 2);

    /// <summary>
    /// Drops the leading '?': "?a=1" has QueryStringLength 8, which is 4 characters; reading 3 of
    /// them from index 1 gives "a=1", and a zero length gives an empty string.
    /// </summary>
    internal String GetQueryString() => (QueryStringLength == 0) ? String.Empty : new String(pQueryString, 1, QueryStringLength / 2 - 1);
}

internal unsafe struct SOCKADDR
{
    internal UInt16 sa_family;
    /// <summary>
    /// This is only the 16-byte generic header; SockAddrUtil reads IPv6 fields past its end, so the
    /// memory behind a pointer must hold the full address.
    /// </summary>
    internal fixed Byte sa_data[14];
}

internal unsafe struct HTTP_TRANSPORT_ADDRESS
{
    internal SOCKADDR* pRemoteAddress, pLocalAddress;
}

internal unsafe struct HTTP_KNOWN_HEADER
{
    /// <summary>
    /// The value is read as exactly RawValueLength Latin-1 bytes.
    /// </summary>
    internal UInt16 RawValueLength;
    internal SByte* pRawValue;
}

internal unsafe struct HTTP_UNKNOWN_HEADER
{
    internal UInt16 NameLength, RawValueLength;
    internal SByte* pName, pRawValue;
}

/// <summary>
/// Slots are indexed by position in HeaderUtil.RequestHeaderNames, which has exactly 41 names.
/// </summary>
[InlineArray(41)]
internal struct HTTP_REQUEST_KNOWN_HEADERS
{
    private HTTP_KNOWN_HEADER _element0;
}

/// <summary>
/// Slots are indexed by position in HeaderUtil.ResponseHeaderNames, whose 30 names match this
/// count.
/// </summary>
[InlineArray(30)]
internal struct HTTP_RESPONSE_KNOWN_HEADERS
{
    private HTTP_KNOWN_HEADER _element0;
}

internal unsafe struct HTTP_REQUEST_HEADERS
{
    internal UInt16 UnknownHeaderCount;
    internal HTTP_UNKNOWN_HEADER* pUnknownHeaders;
    internal UInt16 TrailerCount;
    internal HTTP_UNKNOWN_HEADER* pTrailers;
    internal HTTP_REQUEST_KNOWN_HEADERS KnownHeaders;
}

internal unsafe struct HTTP_RESPONSE_HEADERS
{
    internal UInt16 UnknownHeaderCount;
    internal HTTP_UNKNOWN_HEADER* pUnknownHeaders;
    internal UInt16 TrailerCount;
    internal HTTP_UNKNOWN_HEADER* pTrailers;
    internal HTTP_RESPONSE_KNOWN_HEADERS KnownHeaders;
}

internal struct HTTP_BYTE_RANGE
{
    internal UInt64 StartingOffset, Length;
}

internal struct HTTP_DATA_CHUNK_FROM_MEMORY
{
    internal IntPtr pBuffer;
    internal UInt32 BufferLength;
}

internal struct HTTP_DATA_CHUNK_FROM_FILE_HANDLE
{
    internal HTTP_BYTE_RANGE ByteRange;
    internal IntPtr FileHandle;
}

/// <summary>
/// Both variants start at offset 0; HTTP_DATA_CHUNK.DataChunkType says which one holds valid data.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
internal struct HTTP_DATA_CHUNK_UNION
{
    [FieldOffset(0)] internal HTTP_DATA_CHUNK_FROM_MEMORY FromMemory;
    [FieldOffset(0)] internal HTTP_DATA_CHUNK_FROM_FILE_HANDLE FromFileHandle;
}

internal struct HTTP_DATA_CHUNK
{
    /// <summary>
    /// Zero means memory, so a zero-filled chunk is already a memory chunk, which ResponseWriter
    /// relies on.
    /// </summary>
    internal HTTP_DATA_CHUNK_TYPE DataChunkType;
    internal HTTP_DATA_CHUNK_UNION Union;
}

internal unsafe struct HTTP_SSL_CLIENT_CERT_INFO
{
    internal UInt32 CertFlags, CertEncodedSize;
    internal Byte* pCertEncoded;
    internal IntPtr Token;
    internal Byte CertDeniedByMapper;
}

internal unsafe struct HTTP_SSL_INFO
{
    internal UInt16 ServerCertKeySize, ConnectionKeySize;
    internal UInt32 ServerCertIssuerSize, ServerCertSubjectSize;
    internal SByte* pServerCertIssuer, pServerCertSubject;
    internal HTTP_SSL_CLIENT_CERT_INFO* pClientCertInfo;
    internal UInt32 SslClientCertNegotiated;
}

internal unsafe struct HTTP_REQUEST_INFO
{
    internal HTTP_REQUEST_INFO_TYPE InfoType;
    internal UInt32 InfoLength;
    internal void* pInfo;
}

internal unsafe struct HTTP_REQUEST_TOKEN_BINDING_INFO
{
    internal Byte* TokenBinding;
    internal UInt32 TokenBindingSize;
    internal Byte* EKM;
    internal UInt32 EKMSize;
    internal Byte KeyType;
}

internal unsafe struct HTTP_REQUEST_V1
{
    internal UInt32 Flags;
    internal UInt64 ConnectionId, RequestId, UrlContext;
    internal HTTP_VERSION Version;
    internal HTTP_VERB Verb;
    internal UInt16 UnknownVerbLength, RawUrlLength;
    internal SByte* pUnknownVerb, pRawUrl;
    internal HTTP_COOKED_URL CookedUrl;
    internal HTTP_TRANSPORT_ADDRESS Address;
    internal HTTP_REQUEST_HEADERS Headers;
    internal UInt64 BytesReceived;
    internal UInt16 EntityChunkCount;
    internal HTTP_DATA_CHUNK* pEntityChunks;
    internal UInt64 RawConnectionId;
    internal HTTP_SSL_INFO* pSslInfo;
}

internal unsafe struct HTTP_REQUEST_V2
{
    /// <summary>
    /// V1 is embedded first, so a pointer to V2 also addresses the V1 fields.
    /// </summary>
    internal HTTP_REQUEST_V1 RequestV1;
    internal UInt16 RequestInfoCount;
    internal HTTP_REQUEST_INFO* pRequestInfo;
}

internal unsafe struct HTTP_RESPONSE_V1
{
    internal UInt32 Flags;
    internal HTTP_VERSION Version;
    internal UInt16 StatusCode, ReasonLength;
    internal SByte* pReason;
    internal HTTP_RESPONSE_HEADERS Headers;
    internal UInt16 EntityChunkCount;
    internal HTTP_DATA_CHUNK* pEntityChunks;
}

internal unsafe struct HTTP_RESPONSE_V2
{
    internal HTTP_RESPONSE_V1 ResponseV1;
    internal UInt16 ResponseInfoCount;
    internal void* pResponseInfo;
}

internal struct HTTP_CACHE_POLICY
{
    internal HTTP_CACHE_POLICY_TYPE Policy;
    internal UInt32 SecondsToLive;
}

/// <summary>
/// ProcessRequest returns PENDING; EndRequest later stores CONTINUE or FINISH_REQUEST.
/// </summary>
internal enum REQUEST_NOTIFICATION_STATUS
{
    RQ_NOTIFICATION_CONTINUE, RQ_NOTIFICATION_PENDING, RQ_NOTIFICATION_FINISH_REQUEST
}

/// <summary>
/// Opaque native objects; only pointers to them are passed around.
/// </summary>
internal struct IIS_IHttpContext3 { }

internal struct IIS_IHttpRequest3 { }

internal struct IIS_IHttpResponse2 { }

internal struct IIS_IHttpServer2 { }

internal struct Helios_CHeliosHttpStoredContext { }
