using System;
using System.Net;
using Microsoft.AspNet.Loader.IIS.NativeStructures;

namespace Microsoft.AspNet.Loader.IIS.Util;

internal static unsafe class SockAddrUtil
{
    // The address families as Windows numbers them.
    private const UInt16 AF_INET = 2;
    private const UInt16 AF_INET6 = 23;

    /// <summary>
    /// Reads a SOCKADDR_IN or SOCKADDR_IN6; the port is in network byte order.
    /// </summary>
    internal static IPEndPoint GetIPEndPoint(SOCKADDR* pSockAddr)
    {
        Byte* pBytes = (Byte*)pSockAddr;
        Int32 port = pBytes[2] << 8 | pBytes[3];

        switch (pSockAddr->sa_family)
        {
            case AF_INET:
                return new IPEndPoint(new IPAddress(new ReadOnlySpan<Byte>(pBytes + 4, 4)), port);
            case AF_INET6:
                return new IPEndPoint(new IPAddress(new ReadOnlySpan<Byte>(pBytes + 8, 16), *(UInt32*)(pBytes + 24)), port);
            default:
                return null;
        }
    }
}
