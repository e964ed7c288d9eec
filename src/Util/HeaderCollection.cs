using System;
using System.Collections.Generic;

namespace Microsoft.AspNet.Loader.IIS.Util;

/// <summary>
/// The response headers, case-insensitive by name. Once they are sent, every change through the
/// interfaces throws, since it could no longer reach the client.
/// </summary>
internal sealed class HeaderCollection : Dictionary<String, String[]>, IDictionary<String, String[]>
{
    internal Boolean Sent;

    internal HeaderCollection(Dictionary<String, String[]> headers)
        : base(headers, StringComparer.OrdinalIgnoreCase)
    {
    }

    String[] IDictionary<String, String[]>.this[String key]
    {
        get { return this[key]; }
        set
        {
            EnsureNotSent();
            this[key] = value;
        }
    }

    void IDictionary<String, String[]>.Add(String key, String[] value)
    {
        EnsureNotSent();
        Add(key, value);
    }

    Boolean IDictionary<String, String[]>.Remove(String key)
    {
        EnsureNotSent();
        return Remove(key);
    }

    void ICollection<KeyValuePair<String, String[]>>.Add(KeyValuePair<String, String[]> item)
    {
        EnsureNotSent();
        Add(item.Key, item.Value);
    }

    void ICollection<KeyValuePair<String, String[]>>.Clear()
    {
        EnsureNotSent();
        Clear();
    }

    Boolean ICollection<KeyValuePair<String, String[]>>.Remove(KeyValuePair<String, String[]> item)
    {
        EnsureNotSent();
        String[] value;
        return TryGetValue(item.Key, out value) && value == item.Value && Remove(item.Key);
    }

    private void EnsureNotSent()
    {
        if (Sent)
        {
            throw new InvalidOperationException(Res.HttpContext_ResponseAlreadySent);
        }
    }
}
