// The short example: the IIS stand-in on PORT, with ROOT as the application's physical path and TLS when a PFX is
// given, running a handler that echoes the request's method, path, query and body.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using IisStandIn;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: IisStandIn PORT ROOT [PFX]");
    return 1;
}

X509Certificate2 certificate = (args.Length > 2) ? X509CertificateLoader.LoadPkcs12FromFile(args[2], null) : null;
var server = new IisServer(args[1], async context =>
{
    var body = new MemoryStream();
    var buffer = new Byte[4096];
    Int32 read;

    while ((read = await context.Request.ReadEntityBodyAsync(buffer, 0, buffer.Length)) > 0)
    {
        body.Write(buffer, 0, read);
    }

    Byte[] echo = Encoding.UTF8.GetBytes(String.Format("{0} {1} {2}\n", context.Request.HttpMethod, context.Request.Path, context.Request.QueryString));
    await context.Response.WriteEntityBodyAsync(echo, 0, echo.Length);
    await context.Response.WriteEntityBodyAsync(body.ToArray(), 0, (Int32)body.Length);
}, certificate, Console.Out);

Console.WriteLine("listening on 127.0.0.1:" + server.Start(Int32.Parse(args[0])));
Thread.Sleep(Timeout.Infinite);
return 0;
