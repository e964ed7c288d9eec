/*
 * Response header dictionary with case-insensitive names that refuses writes through the
 * IDictionary indexer once Sent is set, throwing InvalidOperationException.
 */
using System;
using System.Collections.Generic;

namespace Microsoft.AspNet.Loader.IIS.Util;

internal sealed class HeaderCollection : Dictionary<String, String[]>, IDictionary<String, String[]>
{
    internal Boolean Sent;

    /// <summary>
    /// Copies the given entries under a case-insensitive comparer, whatever comparer the source
    /// uses.
    /// </summary>
    internal HeaderCollection(Dictionary<String, String[]> headers)
        : base(headers, StringComparer.OrdinalIgnoreCase)
    {
    }

    String[] IDictionary<String, String[]>.this[String key]
    {
        get => this[key];
        set => this[EnsureNotSent(key)] = value;
    }

    private String EnsureNotSent(String key) => Sent ? throw new InvalidOperationException(Res.HttpContext_ResponseAlreadySent) : key;
}
