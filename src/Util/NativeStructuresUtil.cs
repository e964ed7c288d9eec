using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.AspNet.Loader.IIS.NativeStructures;

namespace Microsoft.AspNet.Loader.IIS.Util;

internal static unsafe class NativeStructuresUtil
{
    internal static Version GetHttpVersion(HTTP_VERSION version)
    {
        return new Version(version.MajorVersion, version.MinorVersion);
    }

    internal static List<KeyValuePair<String, String>> GetHeaders(HTTP_REQUEST_V2* pRequest)
    {
        HTTP_REQUEST_HEADERS* pHeaders = &pRequest->RequestV1.Headers;
        return GetHeaders(HeaderUtil.RequestHeaderNames, (HTTP_KNOWN_HEADER*)&pHeaders->KnownHeaders, pHeaders->pUnknownHeaders, pHeaders->UnknownHeaderCount);
    }

    internal static List<KeyValuePair<String, String>> GetHeaders(HTTP_RESPONSE_V2* pResponse)
    {
        HTTP_RESPONSE_HEADERS* pHeaders = &pResponse->ResponseV1.Headers;
        return GetHeaders(HeaderUtil.ResponseHeaderNames, (HTTP_KNOWN_HEADER*)&pHeaders->KnownHeaders, pHeaders->pUnknownHeaders, pHeaders->UnknownHeaderCount);
    }

    /// <summary>
    /// Header bytes are read as Latin-1, so every byte value survives as one character.
    /// </summary>
    internal static String GetString(SByte* pValue, Int32 length)
    {
        return new String(pValue, 0, length, Encoding.Latin1);
    }

    private static List<KeyValuePair<String, String>> GetHeaders(String[] knownNames, HTTP_KNOWN_HEADER* pKnownHeaders, HTTP_UNKNOWN_HEADER* pUnknownHeaders, Int32 unknownCount)
    {
        var headers = new List<KeyValuePair<String, String>>();

        for (Int32 i = 0; i < knownNames.Length; i++)
        {
            if (pKnownHeaders[i].pRawValue != null)
            {
                headers.Add(new KeyValuePair<String, String>(knownNames[i], GetString(pKnownHeaders[i].pRawValue, pKnownHeaders[i].RawValueLength)));
            }
        }

        for (Int32 i = 0; i < unknownCount; i++)
        {
            HTTP_UNKNOWN_HEADER* pHeader = &pUnknownHeaders[i];
            headers.Add(new KeyValuePair<String, String>(GetString(pHeader->pName, pHeader->NameLength), GetString(pHeader->pRawValue, pHeader->RawValueLength)));
        }

        return headers;
    }
}
