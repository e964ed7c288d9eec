// The example: the IIS stand-in (PORT ROOT [PFX]) with a handler that echoes each request.
using System.Security.Cryptography.X509Certificates;
using System.Text;
using IisStandIn;

var server = new IisServer(args[1], async context =>
{
    var buffer = new Byte[65536];
    Int32 length = Encoding.UTF8.GetBytes($"{context.Request.HttpMethod} {context.Request.Path} {context.Request.QueryString}\n", buffer);
    Int32 read;

    while ((read = await context.Request.ReadEntityBodyAsync(buffer, length, buffer.Length - length)) > 0)
    {
        length += read;
    }

    await context.Response.WriteEntityBodyAsync(buffer, 0, length);
}, (args.Length > 2) ? X509CertificateLoader.LoadPkcs12FromFile(args[2], null) : null, Console.Out);
Console.WriteLine("listening on 127.0.0.1:" + server.Start(Int32.Parse(args[0])));
Thread.Sleep(Timeout.Infinite);
