using System;
using System.Net;
using Microsoft.AspNet.Loader.IIS.NativeStructures;

namespace Microsoft.AspNet.Loader.IIS.Util;

internal static unsafe class SockAddrUtil
{
    internal static IPEndPoint GetIPEndPoint(SOCKADDR* pSockAddr)
    {
        var pBytes = (Byte*)pSockAddr;
        Int32 port = pBytes[2] << 8 | pBytes[3];

        return pSockAddr->sa_family switch
        {
            2 => new IPEndPoint(new IPAddress(new ReadOnlySpan<Byte>(pBytes + 4, 4)), port),
            23 => new IPEndPoint(new IPAddress(new ReadOnlySpan<Byte>(pBytes + 8, 16), *(UInt32*)(pBytes + 24)), port),
            _ => null
        };
    }
}
