// The example: the IIS stand-in (PORT ROOT [PFX]) with a handler that echoes each request.
using System.Security.Cryptography.X509Certificates;
using System.Text;
using IisStandIn;

var server = new IisServer(args[1], async context =>
{
    var buffer = Encoding.UTF8.GetBytes($"{context.Request.HttpMethod} {context.Request.Path} {context.Request.QueryString}\n");

    for (Int32 read = buffer.Length; read > 0; read = await context.Request.ReadEntityBodyAsync(buffer, 0, buffer.Length))
    {
        await context.Response.WriteEntityBodyAsync(buffer, 0, read);
    }
}, (args.Length > 2) ? X509CertificateLoader.LoadPkcs12FromFile(args[2], null) : null, Console.Out);
Console.WriteLine("listening on 127.0.0.1:" + server.Start(Int32.Parse(args[0])));
Thread.Sleep(Timeout.Infinite);
