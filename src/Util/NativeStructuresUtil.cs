/*
 * Reads native header blocks back into ordered name/value lists, decoding every byte string as
 * Latin-1. Text written by HeaderUtil.CopyToRequestMemory therefore reads back unchanged when it
 * had no characters above U+00FF.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.AspNet.Loader.IIS.NativeStructures;

namespace Microsoft.AspNet.Loader.IIS.Util;

internal static unsafe class NativeStructuresUtil
{
    internal static Version GetHttpVersion(HTTP_VERSION version) => new Version(version.MajorVersion, version.MinorVersion);

    internal static List<KeyValuePair<String, String>> GetHeaders(HTTP_RESPONSE_V2* pResponse) =>
        GetHeaders(HeaderUtil.ResponseHeaderNames, &pResponse->ResponseV1.Headers.KnownHeaders, pResponse->ResponseV1.Headers.pUnknownHeaders, pResponse->ResponseV1.Headers.UnknownHeaderCount);

    internal static List<KeyValuePair<String, String>> GetHeaders(HTTP_REQUEST_HEADERS* pHeaders) =>
        GetHeaders(HeaderUtil.RequestHeaderNames, &pHeaders->KnownHeaders, pHeaders->pUnknownHeaders, pHeaders->UnknownHeaderCount);

    internal static String GetString(SByte* pValue, Int32 length) => new String(pValue, 0, length, Encoding.Latin1);

    private static List<KeyValuePair<String, String>> GetHeaders(String[] knownNames, void* pKnownHeaders, HTTP_UNKNOWN_HEADER* pUnknownHeaders, Int32 unknownCount)
    {
        var headers = new List<KeyValuePair<String, String>>();

        // Known headers come first in table order, then unknown headers in native order, so one
        // name can appear in both parts.
        for (Int32 i = 0; i < knownNames.Length; i++)
        {
            HTTP_KNOWN_HEADER* pHeader = (HTTP_KNOWN_HEADER*)pKnownHeaders + i;

            // A null pointer marks an absent known header; a non-null pointer with length 0 yields
            // an empty value.
            if (pHeader->pRawValue != null)
            {
                headers.Add(KeyValuePair.Create(knownNames[i], GetString(pHeader->pRawValue, pHeader->RawValueLength)));
            }
        }

        for (HTTP_UNKNOWN_HEADER* pHeader = pUnknownHeaders; pHeader < pUnknownHeaders + unknownCount; pHeader++)
        {
            headers.Add(KeyValuePair.Create(GetString(pHeader->pName, pHeader->NameLength), GetString(pHeader->pRawValue, pHeader->RawValueLength)));
        }

        return headers;
    }
}
