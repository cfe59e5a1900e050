/*
 * Drives WsdlRetriever over real HTTP and HTTPS against the local servers from TestServers. The
 * tests cover redirects, per-request configuration, the Downloading callback, a custom client
 * factory, Basic authentication with fixed and requested credentials, certificate checks, and how
 * failures map onto RetrievalError. Each test starts its own server through Serve or TlsServer,
 * records the requests where it needs them, and then asserts on the retrieved files, on those
 * requests or on the exception and its description.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;

namespace EasyWsdl.Clients.Retriever.Tests;

public class HttpRetrievalTests
{
    /// <summary>
    /// The relative schemaLocation makes a retrieval of /svc/service.wsdl fetch /svc/types.xsd as a
    /// second document, so a successful run yields two files.
    /// </summary>
    private const string Service = "<wsdl:definitions xmlns:wsdl='http://schemas.xmlsoap.org/wsdl/' xmlns:xs='http://www.w3.org/2001/XMLSchema'><wsdl:types><xs:schema><xs:import schemaLocation='types.xsd'/></xs:schema></wsdl:types></wsdl:definitions>";
    private const string Types = "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'/>";

    /// <summary>Serves /svc/service.wsdl (also through a redirect from /old/) and /svc/types.xsd, to
    /// callers that send Basic jo:secret when <paramref name="secret"/> is set.</summary>
    private static WebServer Serve(ConcurrentQueue<HttpListenerRequest> requests, bool secret = false) => new(context =>
    {
        requests.Enqueue(context.Request);
        // With secret set, every path is protected: any request without the exact Basic header
        // gets a 401 and a Basic challenge, even /svc/types.xsd.
        if (secret && context.Request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("jo:secret")))
        {
            context.Response.StatusCode = 401;
            context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"test\"");
        }
        else if (context.Request.Url!.AbsolutePath == "/old/service.wsdl")
            context.Response.Redirect("/svc/service.wsdl");
        else if (context.Request.Url.AbsolutePath == "/svc/service.wsdl")
            WebServer.Reply(context, Service);
        else if (context.Request.Url.AbsolutePath == "/svc/types.xsd")
            WebServer.Reply(context, Types);
        else if (context.Request.Url.AbsolutePath == "/file.wsdl")
            WebServer.Reply(context, Service.Replace("types.xsd", "file:///tmp/types.xsd"));
        else
            context.Response.StatusCode = 500;
    });

    [Fact]
    public async Task RetrievesAfterARedirectWithEachRequestConfiguredAndEachDownloadReportedFirst()
    {
        // Each request is queued before it is answered, so requests.Count at the time Downloading
        // runs tells how many requests preceded that download.
        var requests = new ConcurrentQueue<HttpListenerRequest>();
        using var server = Serve(requests);
        var downloads = new List<(string, int)>();
        var options = new WsdlRetrieverOptions
        {
            Downloading = url => downloads.Add((url.AbsolutePath, requests.Count)),
            ConfigureRequest = request => request.Headers.Add("X-Test", "yes"),
        };

        var wsdl = await new WsdlRetriever(options).RetrieveAsync(new Uri(server.Address, "old/service.wsdl"));

        // The entry is reported once, under the address asked for, before any request. The
        // redirect then takes two requests, so the import is reported with a count of 2.
        Assert.Equal([("/old/service.wsdl", 0), ("/svc/types.xsd", 2)], downloads);
        // Source holds the address after the redirect, not the one passed to RetrieveAsync.
        Assert.Equal(["/svc/service.wsdl", "/svc/types.xsd"], wsdl.Files.Select(file => file.Source.AbsolutePath));
        // The redirect request and the import both carried the ConfigureRequest header and the
        // retriever's default user agent.
        Assert.All(requests, request => Assert.Equal(("yes", "WsdlUtil/2.0"), (request.Headers["X-Test"], request.UserAgent)));

        // The factory receives the very credentials object from the options. A client it returns
        // is used as is, so its own user agent is the only one sent.
        ICredentials? given = null;
        var credentials = new NetworkCredential("jo", "pw");
        await new WsdlRetriever(new WsdlRetrieverOptions
        {
            Credentials = credentials,
            CreateHttpClient = current =>
            {
                given = current;
                var client = new HttpClient();
                client.DefaultRequestHeaders.UserAgent.ParseAdd("Custom/1.0");
                return client;
            },
        }).RetrieveAsync(new Uri(server.Address, "svc/service.wsdl"));
        Assert.Same(credentials, given);
        Assert.Equal("Custom/1.0", requests.Last().UserAgent);
    }

    [Fact]
    public async Task SendsCredentialsOnAChallengeAndAsksForNewOnesOnEach401()
    {
        // The credentials are sent only after the server's 401 challenge, and the same run then
        // also gets the protected import.
        using var server = Serve([], secret: true);
        var location = new Uri(server.Address, "svc/service.wsdl");
        var wsdl = await new WsdlRetriever(new WsdlRetrieverOptions { Credentials = new NetworkCredential("jo", "secret") }).RetrieveAsync(location);
        Assert.Equal(2, wsdl.Files.Count);

        var asked = new List<CredentialsRequest>();
        var options = new WsdlRetrieverOptions
        {
            RequestCredentials = (request, _) =>
            {
                asked.Add(request);
                // Attempt 1 gets a wrong password, which draws a second 401 and a second call with
                // attempt 2.
                return Task.FromResult<ICredentials?>(new NetworkCredential("jo", request.Attempt == 1 ? "wrong" : "secret"));
            },
        };
        Assert.Equal(2, (await new WsdlRetriever(options).RetrieveAsync(location)).Files.Count);
        // Both calls name the entry location. The import needs authentication too, yet prompts no
        // third call, so the accepted credentials are reused for it.
        Assert.Equal([new CredentialsRequest(location, 1), new CredentialsRequest(location, 2)], asked);
    }

    [Fact]
    public async Task A401ThatGetsNoCredentialsIsUnauthorizedOnTheEntryAndOnAnImport()
    {
        using var server = Serve([], secret: true);
        var location = new Uri(server.Address, "svc/service.wsdl");
        // Returning null credentials gives up, and the 401 surfaces as an HttpRequestException
        // that carries the status.
        var refused = new WsdlRetrieverOptions { RequestCredentials = (_, _) => Task.FromResult<ICredentials?>(null) };
        var exception = await Assert.ThrowsAsync<HttpRequestException>(() => new WsdlRetriever(refused).RetrieveAsync(location));
        Assert.Equal(HttpStatusCode.Unauthorized, exception.StatusCode);
        Assert.Equal(RetrievalErrorKind.Unauthorized, RetrievalError.Describe(exception, location).Kind);

        // This server answers every path with a WSDL whose import points, by absolute address, at
        // the protected schema on the other server.
        using var entryOnly = new WebServer(context => WebServer.Reply(context, Service.Replace("types.xsd", new Uri(server.Address, "svc/types.xsd").AbsoluteUri)));
        location = new Uri(entryOnly.Address, "service.wsdl");
        // The default retriever has no credentials, so the import fails; Describe still finds the
        // 401 inside the wrapping exception.
        var imported = await Assert.ThrowsAsync<LoadExternalFileException>(() => new WsdlRetriever().RetrieveAsync(location));
        Assert.Equal(RetrievalErrorKind.Unauthorized, RetrievalError.Describe(imported, location).Kind);
    }

    [Fact]
    public async Task ASelfSignedCertificateIsRejectedUnlessErrorsAreIgnored()
    {
        using var server = new TlsServer(Types);
        var location = new Uri(server.Address, "types.xsd");
        // A self-signed certificate fails validation, and Describe reports it as
        // CertificateRejected.
        var exception = await Assert.ThrowsAsync<HttpRequestException>(() => new WsdlRetriever().RetrieveAsync(location));
        Assert.Equal(RetrievalErrorKind.CertificateRejected, RetrievalError.Describe(exception, location).Kind);

        // A schema can itself be the entry, so the retrieval yields exactly one file whose source
        // is the location.
        var wsdl = await new WsdlRetriever(new WsdlRetrieverOptions { IgnoreCertificateErrors = true }).RetrieveAsync(location);
        Assert.Equal(location, wsdl.Files.Single().Source);
    }

    [Fact]
    public async Task AWebDocumentMayNotImportAFileAndAnErrorStatusIsReported()
    {
        using var server = Serve([]);
        // /file.wsdl refers to a file: URL, which a document loaded over the web may not import.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new WsdlRetriever().RetrieveAsync(new Uri(server.Address, "file.wsdl")));

        var location = new Uri(server.Address, "gone.wsdl");
        var exception = await Assert.ThrowsAsync<HttpRequestException>(() => new WsdlRetriever().RetrieveAsync(location));
        var error = RetrievalError.Describe(exception, location);
        Assert.Equal($"Cannot retrieve {location}", error.Summary);
        // Unknown paths get a 500, and that status shows up in one of the reasons.
        Assert.Contains(error.Reasons, reason => reason.Contains("500"));
    }
}
