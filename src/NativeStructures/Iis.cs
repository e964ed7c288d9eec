namespace Microsoft.AspNet.Loader.IIS.NativeStructures;

// The objects are only handled through pointers.

internal enum REQUEST_NOTIFICATION_STATUS
{
    RQ_NOTIFICATION_CONTINUE, RQ_NOTIFICATION_PENDING, RQ_NOTIFICATION_FINISH_REQUEST
}

internal struct IIS_IHttpContext3 { }

internal struct IIS_IHttpRequest3 { }

internal struct IIS_IHttpResponse2 { }

internal struct IIS_IHttpServer2 { }

internal struct Helios_CHeliosHttpStoredContext { }
