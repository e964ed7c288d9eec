/*
 * Wraps GCHandle so managed objects travel through native memory as IntPtr values; each handle
 * keeps its target alive until Free, which ignores zero.
 */
using System;
using System.Runtime.InteropServices;

namespace Microsoft.AspNet.Loader.IIS.Util;

internal static class GCUtil
{
    internal static IntPtr Alloc(Object target) => GCHandle.ToIntPtr(GCHandle.Alloc(target));

    internal static Object GetTarget(IntPtr handle) => GCHandle.FromIntPtr(handle).Target;

    internal static void Free(IntPtr handle)
    {
        if (handle != IntPtr.Zero)
        {
            GCHandle.FromIntPtr(handle).Free();
        }
    }
}
