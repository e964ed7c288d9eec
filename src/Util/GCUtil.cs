using System;
using System.Runtime.InteropServices;

namespace Microsoft.AspNet.Loader.IIS.Util;

/// <summary>
/// GC handles that native memory keeps as pointers to managed objects.
/// </summary>
internal static class GCUtil
{
    internal static IntPtr Alloc(Object target)
    {
        return GCHandle.ToIntPtr(GCHandle.Alloc(target));
    }

    internal static Object GetTarget(IntPtr handle)
    {
        return GCHandle.FromIntPtr(handle).Target;
    }

    internal static void Free(IntPtr handle)
    {
        if (handle != IntPtr.Zero)
        {
            GCHandle.FromIntPtr(handle).Free();
        }
    }
}
