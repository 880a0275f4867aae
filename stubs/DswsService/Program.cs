/*
 * DswsService: a stand-in for the remote market-data service that Zalvizo.DswsApi calls, which
 * can't be had here. It serves HTTPS on a loopback port with a self-signed certificate for
 * localhost that it makes at start, at the path of the client's default service URI:
 *   - SOAP 1.1 (Ping, GetToken, GetData, GetDataBundle by SOAPAction), plain text/xml or gzip
 *     compressed as the client's WcfCompressionUtil sends it;
 *   - REST at <path>/rest/<method>, in XML or JSON as the request's Content-Type says.
 * Usage: DswsService --port N --user NAME --password SECRET [--token-lifetime SECONDS] [--item-limit N]
 * It prints one line when it is listening, with the certificate's thumbprint for the callers to trust.
 */
using System.IO.Compression;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using DswsService;

const string ServicePath = "/dswsclient/V1/DSService.svc";
const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";

var settings = new Settings { TokenLifetime = TimeSpan.FromHours(1), ItemLimit = 100 };
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": settings.Port = int.Parse(args[i + 1]); break;
        case "--user": settings.UserName = args[i + 1]; break;
        case "--password": settings.Password = args[i + 1]; break;
        case "--token-lifetime": settings.TokenLifetime = TimeSpan.FromSeconds(double.Parse(args[i + 1])); break;
        case "--item-limit": settings.ItemLimit = int.Parse(args[i + 1]); break;
        default: Console.Error.WriteLine("Unknown option " + args[i]); return 2;
    }
}
if (settings.Port == 0 || settings.UserName == null || settings.Password == null)
{
    Console.Error.WriteLine("Usage: DswsService --port N --user NAME --password SECRET [--token-lifetime SECONDS] [--item-limit N]");
    return 2;
}

var service = new DataService(settings, Catalog.Load(Path.Combine(AppContext.BaseDirectory, "data.json")));
var certificate = CreateCertificate();

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(settings.Port, listen => listen.UseHttps(certificate)));
var app = builder.Build();
app.MapPost(ServicePath, context => HandleSoap(context, service));
app.MapMethods(ServicePath + "/rest/{method}", new[] { "GET", "POST" }, context => HandleRest(context, service));
app.Start();
Console.WriteLine("DswsService listening on https://localhost:{0}{1} certificate {2}", settings.Port, ServicePath, certificate.Thumbprint);
app.WaitForShutdown();
return 0;

static X509Certificate2 CreateCertificate()
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("localhost");
    names.AddIpAddress(IPAddress.Loopback);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
}

static async Task<byte[]> ReadBody(HttpContext context)
{
    using var body = new MemoryStream();
    await context.Request.Body.CopyToAsync(body);
    var bytes = body.ToArray();
    if (bytes.Length < 2 || bytes[0] != 0x1f || bytes[1] != 0x8b)
    {
        return bytes;
    }
    using var gzip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
    using var plain = new MemoryStream();
    await gzip.CopyToAsync(plain);
    return plain.ToArray();
}

static async Task Send(HttpContext context, int status, string contentType, byte[] body)
{
    // A gzip body goes out compressed as such; any other goes out gzip-encoded to a caller asking for it.
    bool zip = contentType == "application/x-gzip";
    if (!zip && context.Request.Headers.AcceptEncoding.ToString().Contains("gzip", StringComparison.OrdinalIgnoreCase))
    {
        context.Response.Headers.ContentEncoding = "gzip";
        zip = true;
    }

    context.Response.StatusCode = status;
    context.Response.ContentType = contentType;
    if (zip)
    {
        using var zipped = new MemoryStream();
        using (var gzip = new GZipStream(zipped, CompressionLevel.Fastest, true))
        {
            gzip.Write(body, 0, body.Length);
        }
        body = zipped.ToArray();
    }
    await context.Response.Body.WriteAsync(body);
}

static async Task HandleSoap(HttpContext context, DataService service)
{
    var compressed = (context.Request.ContentType ?? "").StartsWith("application/x-gzip", StringComparison.OrdinalIgnoreCase);
    var body = await ReadBody(context);
    var action = context.Request.Headers["SOAPAction"].ToString().Trim('"');
    var operation = action.Substring(action.LastIndexOf('/') + 1);

    int status = 200;
    byte[] reply;
    try
    {
        switch (operation)
        {
            case "Ping": reply = SoapReply(operation, service.Ping(SoapArgument<DSStringObjectKVPair[]>(body, operation, "properties"))); break;
            case "GetToken": reply = SoapReply(operation, service.GetToken(SoapArgument<DSGetTokenRequest>(body, operation, "request"))); break;
            case "GetData": reply = SoapReply(operation, service.GetData(SoapArgument<DSGetDataRequest>(body, operation, "request"))); break;
            case "GetDataBundle": reply = SoapReply(operation, service.GetDataBundle(SoapArgument<DSGetDataBundleRequest>(body, operation, "request"))); break;
            default: throw new ServiceFault("InvalidArgument", "Unknown SOAP action '" + action + "'.");
        }
    }
    catch (ServiceFault fault)
    {
        status = 500;
        reply = SoapFault(fault.Fault);
    }

    // A compressed request gets a compressed answer of the same type.
    await Send(context, status, compressed ? "application/x-gzip" : "text/xml; charset=utf-8", reply);
}

static T SoapArgument<T>(byte[] body, string operation, string parameter)
{
    using var reader = XmlDictionaryReader.CreateTextReader(body, XmlDictionaryReaderQuotas.Max);
    reader.ReadToFollowing("Body", SoapNs);
    reader.ReadStartElement("Body", SoapNs);
    reader.MoveToContent();
    reader.ReadStartElement(operation, Namespaces.Service);
    reader.MoveToContent();
    if (reader.NodeType == XmlNodeType.EndElement)
    {
        return default(T);
    }
    return (T)new DataContractSerializer(typeof(T), parameter, Namespaces.Service).ReadObject(reader);
}

static byte[] SoapEnvelope(Action<XmlWriter> writeBody)
{
    using var stream = new MemoryStream();
    using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
    {
        writer.WriteStartElement("s", "Envelope", SoapNs);
        writer.WriteStartElement("s", "Body", SoapNs);
        writeBody(writer);
        writer.WriteEndElement();
        writer.WriteEndElement();
    }
    return stream.ToArray();
}

static byte[] SoapReply<T>(string operation, T result)
{
    return SoapEnvelope(writer =>
    {
        writer.WriteStartElement(operation + "Response", Namespaces.Service);
        new DataContractSerializer(typeof(T), operation + "Result", Namespaces.Service).WriteObject(writer, result);
        writer.WriteEndElement();
    });
}

static byte[] SoapFault(DSFault fault)
{
    return SoapEnvelope(writer =>
    {
        writer.WriteStartElement("s", "Fault", SoapNs);
        writer.WriteElementString("faultcode", "s:Client");
        writer.WriteElementString("faultstring", fault.Message);
        writer.WriteStartElement("detail");
        new DataContractSerializer(typeof(DSFault)).WriteObject(writer, fault);
        writer.WriteEndElement();
        writer.WriteEndElement();
    });
}

static async Task HandleRest(HttpContext context, DataService service)
{
    var json = (context.Request.ContentType ?? "").Contains("json", StringComparison.OrdinalIgnoreCase);
    var method = (string)context.Request.RouteValues["method"];
    var body = await ReadBody(context);

    int status = 200;
    object result;
    try
    {
        switch (method)
        {
            case "Ping": result = service.Ping(PingProperties(context.Request.Query["props"].ToString())); break;
            case "GetToken": result = service.GetToken(RestRead<DSGetTokenRequest>(body, json)); break;
            case "GetData": result = service.GetData(RestRead<DSGetDataRequest>(body, json)); break;
            case "GetDataBundle": result = service.GetDataBundle(RestRead<DSGetDataBundleRequest>(body, json)); break;
            default: throw new ServiceFault("InvalidArgument", "Unknown method '" + method + "'.");
        }
    }
    catch (ServiceFault fault)
    {
        status = 500;
        result = fault.Fault;
    }

    using var written = new MemoryStream();
    Serializer(result.GetType(), json).WriteObject(written, result);
    await Send(context, status, json ? "application/json" : "application/xml", written.ToArray());
}

static DSStringObjectKVPair[] PingProperties(string text)
{
    // props=k=v;k2=v2
    return text.Split(';', StringSplitOptions.RemoveEmptyEntries)
        .Select(x => x.Split('=', 2))
        .Select(x => new DSStringObjectKVPair { Key = x[0], Value = x.Length > 1 ? x[1] : "" })
        .ToArray();
}

static XmlObjectSerializer Serializer(Type type, bool json)
{
    return json ? new DataContractJsonSerializer(type) : new DataContractSerializer(type);
}

static T RestRead<T>(byte[] body, bool json)
{
    try
    {
        return (T)Serializer(typeof(T), json).ReadObject(new MemoryStream(body));
    }
    catch (SerializationException e)
    {
        throw new ServiceFault("InvalidArgument", "The request could not be read: " + e.Message);
    }
}
