/*
 * Maps between managed header dictionaries and the native known/unknown header layout. A header
 * whose name is in the matching name table and has exactly one value fills the known slot at that
 * name's index. Every other value becomes an unknown-header entry. All strings are copied as
 * Latin-1 into memory from IHttpContext_AllocateRequestMemory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.AspNet.Loader.IIS.Infrastructure;
using Microsoft.AspNet.Loader.IIS.NativeStructures;

namespace Microsoft.AspNet.Loader.IIS.Util;

internal static unsafe class HeaderUtil
{
    /// <summary>
    /// Order is the native slot order: index i fills known-header slot i, so entries must not be
    /// reordered.
    /// </summary>
    internal static readonly String[] RequestHeaderNames =
    {
        "Cache-Control", "Connection", "Date", "Keep-Alive", "Pragma", "Trailer", "Transfer-Encoding", "Upgrade",
        "Via", "Warning", "Allow", "Content-Length", "Content-Type", "Content-Encoding", "Content-Language",
        "Content-Location", "Content-MD5", "Content-Range", "Expires", "Last-Modified", "Accept", "Accept-Charset",
        "Accept-Encoding", "Accept-Language", "Authorization", "Cookie", "Expect", "From", "Host", "If-Match",
        "If-Modified-Since", "If-None-Match", "If-Range", "If-Unmodified-Since", "Max-Forwards",
        "Proxy-Authorization", "Referer", "Range", "TE", "Translate", "User-Agent"
    };

    /// <summary>
    /// The first 20 request names, Cache-Control through Last-Modified, share their slots with the
    /// response; ten response-only names follow, 30 in all.
    /// </summary>
    internal static readonly String[] ResponseHeaderNames = RequestHeaderNames.Take(20).Concat(new[]
    {
        "Accept-Ranges", "Age", "ETag", "Location", "Proxy-Authenticate", "Retry-After", "Server", "Set-Cookie",
        "Vary", "WWW-Authenticate"
    }).ToArray();

    internal static Dictionary<String, String[]> ListToDictionary(List<KeyValuePair<String, String>> headers)
    {
        // Groups names case-insensitively, keeping the first spelling as the key and values in
        // their original order; "Accept: a" and "accept: b" give Accept => [a, b].
        return headers.GroupBy(header => header.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Select(header => header.Value).ToArray(), StringComparer.OrdinalIgnoreCase);
    }

    internal static void SetResponseHeaders(HeaderCollection headers, InteropFunctions interopFunctions, IIS_IHttpContext3* pHttpContext, HTTP_RESPONSE_V2* pNativeHttpResponse, ref UInt64? responseBodyRemainingBytes)
    {
        // Only the first value is read, and UInt64.Parse throws on a non-numeric Content-Length.
        if (headers.TryGetValue("Content-Length", out String[] contentLength))
        {
            responseBodyRemainingBytes = UInt64.Parse(contentLength[0]);
        }

        HTTP_RESPONSE_HEADERS* pHeaders = &pNativeHttpResponse->ResponseV1.Headers;
        *pHeaders = default(HTTP_RESPONSE_HEADERS);
        SetHeaders(headers, ResponseHeaderNames, &pHeaders->KnownHeaders, &pHeaders->UnknownHeaderCount, &pHeaders->pUnknownHeaders, interopFunctions, pHttpContext);
    }

    internal static void SetHeaders(IDictionary<String, String[]> headers, String[] knownNames, void* pKnownHeaders, UInt16* pUnknownHeaderCount, HTTP_UNKNOWN_HEADER** ppUnknownHeaders, InteropFunctions interopFunctions, IIS_IHttpContext3* pHttpContext)
    {
        *ppUnknownHeaders = (HTTP_UNKNOWN_HEADER*)interopFunctions.IHttpContext_AllocateRequestMemory(pHttpContext, (UInt32)(headers.Values.Sum(values => values.Length) * sizeof(HTTP_UNKNOWN_HEADER)));

        foreach (KeyValuePair<String, String[]> header in headers)
        {
            Int32 index = Array.FindIndex(knownNames, name => name.Equals(header.Key, StringComparison.OrdinalIgnoreCase));
            // The pointer is dereferenced only when index is not negative.
            HTTP_KNOWN_HEADER* pKnownHeader = (HTTP_KNOWN_HEADER*)pKnownHeaders + index;

            if (index >= 0 && header.Value.Length == 1)
            {
                pKnownHeader->pRawValue = CopyToRequestMemory(interopFunctions, pHttpContext, header.Value[0], out pKnownHeader->RawValueLength);
                continue;
            }

            foreach (String value in header.Value)
            {
                HTTP_UNKNOWN_HEADER* pUnknownHeader = &(*ppUnknownHeaders)[(*pUnknownHeaderCount)++];
                pUnknownHeader->pName = CopyToRequestMemory(interopFunctions, pHttpContext, header.Key, out pUnknownHeader->NameLength);
                pUnknownHeader->pRawValue = CopyToRequestMemory(interopFunctions, pHttpContext, value, out pUnknownHeader->RawValueLength);
            }
        }
    }

    internal static SByte* CopyToRequestMemory(InteropFunctions interopFunctions, IIS_IHttpContext3* pHttpContext, String value, out UInt16 length)
    {
        Byte[] bytes = Encoding.Latin1.GetBytes(value);
        // Values over 65535 bytes throw OverflowException; Latin-1 encoding turns characters above
        // U+00FF into '?'.
        length = checked((UInt16)bytes.Length);
        IntPtr pValue = interopFunctions.IHttpContext_AllocateRequestMemory(pHttpContext, length);
        Marshal.Copy(bytes, 0, pValue, bytes.Length);
        return (SByte*)pValue;
    }
}
