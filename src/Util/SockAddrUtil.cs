/*
 * Converts a native socket address to an IPEndPoint. Family 2 reads an IPv4 address at byte 4; any
 * other family reads IPv6 bytes 8 to 23 with the scope id at byte 24. Port bytes 0x1F 0x90 give
 * 8080.
 */
using System;
using System.Net;
using Microsoft.AspNet.Loader.IIS.NativeStructures;

namespace Microsoft.AspNet.Loader.IIS.Util;

internal static unsafe class SockAddrUtil
{
    internal static IPEndPoint GetIPEndPoint(SOCKADDR* pSockAddr)
    {
        // AF_INET is 2, AF_INET6 23 (Windows); big-endian port.
        var pBytes = (Byte*)pSockAddr;
        var address = (pSockAddr->sa_family == 2) ? new IPAddress(new ReadOnlySpan<Byte>(pBytes + 4, 4)) : new IPAddress(new ReadOnlySpan<Byte>(pBytes + 8, 16), *(UInt32*)(pBytes + 24));
        return new IPEndPoint(address, pBytes[2] << 8 | pBytes[3]);
    }
}
