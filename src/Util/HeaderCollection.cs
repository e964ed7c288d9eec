using System;
using System.Collections.Generic;

namespace Microsoft.AspNet.Loader.IIS.Util;

internal sealed class HeaderCollection : Dictionary<String, String[]>, IDictionary<String, String[]>
{
    internal Boolean Sent;

    internal HeaderCollection(Dictionary<String, String[]> headers)
        : base(headers, StringComparer.OrdinalIgnoreCase)
    {
    }

    String[] IDictionary<String, String[]>.this[String key]
    {
        get => this[key];
        set => this[EnsureNotSent(key)] = value;
    }

    void IDictionary<String, String[]>.Add(String key, String[] value) => Add(EnsureNotSent(key), value);

    Boolean IDictionary<String, String[]>.Remove(String key) => Remove(EnsureNotSent(key));

    private String EnsureNotSent(String key) => Sent ? throw new InvalidOperationException(Res.HttpContext_ResponseAlreadySent) : key;
}
