/*
 * Mirrors a native structure field for field, so the sequential layout and field order must stay
 * in step with the native definition. Completion releases the managed handle and sets the
 * completed flag.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.AspNet.Loader.IIS.NativeStructures;
using Microsoft.AspNet.Loader.IIS.Util;
using Microsoft.Win32;

namespace Microsoft.AspNet.Loader.IIS.Infrastructure
{
    // this corresponds to Helios_PIPELINE_PROCESSING_INTRINSICS in loader.h
    [StructLayout(LayoutKind.Sequential)]
    internal struct HeliosPipelineProcessingIntrinsics
    {
        internal IntPtr pOpaqueManagedData;
        internal IntPtr pClientDisconnectedTokenCancellationTokenSource;
        internal REQUEST_NOTIFICATION_STATUS dwAsyncCompletionStatus;
        internal Int32 dwManagedRequestProcessingCompleted;

        /// <summary>
        /// The pointer is zeroed after freeing so the struct no longer refers to the released
        /// handle.
        /// </summary>
        internal void MarkRequestProcessingCompleted()
        {
            GCUtil.Free(pOpaqueManagedData);
            pOpaqueManagedData = IntPtr.Zero;
            dwManagedRequestProcessingCompleted = 1;
        }
    }
}
