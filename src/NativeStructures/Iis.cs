namespace Microsoft.AspNet.Loader.IIS.NativeStructures;

// The IIS types (httpserv.h) and the native module's objects. The objects are only ever handled through
// pointers, so they carry no fields here.

internal enum REQUEST_NOTIFICATION_STATUS
{
    RQ_NOTIFICATION_CONTINUE, RQ_NOTIFICATION_PENDING, RQ_NOTIFICATION_FINISH_REQUEST
}

internal struct IIS_IHttpContext3 { }

internal struct IIS_IHttpRequest3 { }

internal struct IIS_IHttpResponse2 { }

internal struct IIS_IHttpServer2 { }

internal struct Helios_CHeliosHttpStoredContext { }
