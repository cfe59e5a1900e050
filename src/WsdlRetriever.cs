/*
 * Downloads a WSDL document from an http or https URL or a local file, parses it into an
 * XDocument, and hands its WSDL definitions and schema elements on for import, collecting each
 * loaded document as a named file. Each RetrieveAsync call creates its own Retrieval, which holds
 * the HTTP client, the collected files and the maps of already imported documents, and disposes
 * the client when done. When a server answers 401 and a credentials callback is set, the client is
 * rebuilt with the supplied credentials and the request is repeated. The static helpers resolve
 * input locations, split domain-qualified user names and build the default HTTP client.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace EasyWsdl.Clients.Retriever;

public sealed partial class WsdlRetriever
{
    /// <summary>
    /// DTDs are ignored and no resolver is set, so DOCTYPE declarations and external entities are
    /// not processed. Async must be true because ParseAsync loads through XDocument.LoadAsync.
    /// </summary>
    private static readonly XmlReaderSettings ReaderSettings = new()
    {
        Async = true,
        DtdProcessing = DtdProcessing.Ignore,
        XmlResolver = null,
    };

    private readonly WsdlRetrieverOptions options;

    /// <summary>
    /// Registers the code-page encodings once per type, so the reader can decode documents that
    /// declare legacy encodings such as windows-1252.
    /// </summary>
    static WsdlRetriever() =>
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public WsdlRetriever(WsdlRetrieverOptions? options = null) =>
        this.options = options ?? new WsdlRetrieverOptions();

    /// <summary>Retrieves a WSDL document and the documents it imports.</summary>
    /// <remarks><paramref name="location"/> must be an http or https URL or an absolute file-system path.</remarks>
    public async Task<RetrievedWsdl> RetrieveAsync(Uri location, CancellationToken cancellationToken = default)
    {
        // The using declaration disposes the retrieval's HTTP client after RunAsync ends, whether
        // it returns or throws.
        using var retrieval = new Retrieval(options, cancellationToken);
        return await retrieval.RunAsync(location);
    }

    /// <summary>Resolves a WSDL location or file-system path into an absolute URL or file URL.</summary>
    /// <remarks>Unsupported URL schemes such as ftp: are rejected.</remarks>
    public static Uri ResolveLocation(string location)
    {
        if (Uri.TryCreate(location, UriKind.Absolute, out var absolute))
        {
            if (absolute.IsFile || absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps)
                return absolute;
            throw new ArgumentException($"Unsupported URL scheme '{absolute.Scheme}'; use an http or https URL or a file path.", nameof(location));
        }

        return new Uri(Path.GetFullPath(location));
    }

    /// <summary>Creates credentials from text of the form "DOMAIN\user" or "user".</summary>
    public static NetworkCredential CreateCredential(string user, string password)
    {
        // The test is > 0, not >= 0, so a leading backslash such as "\bob" keeps the whole text as
        // the user name. "CORP\alice" gives domain CORP and user alice.
        var separator = user.IndexOf('\\');
        return separator > 0
            ? new NetworkCredential(user[(separator + 1)..], password, user[..separator])
            : new NetworkCredential(user, password);
    }

    /// <summary>Creates the HTTP client used by default to retrieve WSDL documents.</summary>
    public static HttpClient CreateDefaultHttpClient(ICredentials? credentials, bool ignoreCertificateErrors)
    {
        var handler = new SocketsHttpHandler
        {
            Credentials = credentials,
            DefaultProxyCredentials = CredentialCache.DefaultCredentials,
            AutomaticDecompression = DecompressionMethods.All,
        };
        // A callback that always returns true accepts every server certificate.
        if (ignoreCertificateErrors)
            handler.SslOptions.RemoteCertificateValidationCallback = static (_, _, _, _) => true;

        var client = new HttpClient(handler);
        client.DefaultRequestHeaders.UserAgent.ParseAdd("WsdlUtil/2.0");
        return client;
    }

    private sealed partial class Retrieval(WsdlRetrieverOptions options, CancellationToken cancellationToken) : IDisposable
    {
        private readonly LocalFileNames fileNames = new("Entry.wsdl");
        private readonly List<RetrievedFile> files = [];
        private readonly Dictionary<(string location, string ns), string> importedSchemas = [];
        /// <summary>
        /// Keyed by a document's compact serialized content with ordinal comparison, mapping it to
        /// its file name.
        /// </summary>
        private readonly Dictionary<string, string> importedWsdls = new(StringComparer.Ordinal);

        /// <summary>
        /// Starts from the options and is replaced whenever RequestCredentials supplies new
        /// credentials; every client created later uses the latest value.
        /// </summary>
        private ICredentials? credentials = options.Credentials;
        private HttpClient? client;

        public async Task<RetrievedWsdl> RunAsync(Uri location)
        {
            var document = await LoadAsync(location);
            // The entry document is added and registered before any imports, so it is the first
            // file and counts toward MaxDocuments.
            AddFile("Entry.wsdl", document);
            importedWsdls[document.Content] = "Entry.wsdl";

            await ImportReferencesAsync(document);

            return new RetrievedWsdl(files);
        }

        public void Dispose() => client?.Dispose();

        private async Task ImportReferencesAsync(LoadedDocument document)
        {
            // Only a wsdl:definitions root goes through WSDL imports and the schemas inside its
            // types element.
            if (document.Document.Element(Namespaces.wsdlNS + "definitions") is { } definitions)
            {
                await ImportWsdlsAsync(definitions, document.BaseUri);

                if (definitions.Element(Namespaces.wsdlNS + "types") is { } types)
                    foreach (var schema in types.Elements(Namespaces.xslNS + "schema").ToList())
                        await ImportSchemasAsync(schema, document.BaseUri);
            }

            // Local schema files have a schema element at the root.
            foreach (var schema in document.Document.Elements(Namespaces.xslNS + "schema").ToList())
                await ImportSchemasAsync(schema, document.BaseUri);
        }

        private void AddFile(string fileName, LoadedDocument document)
        {
            // The check runs before adding, so with the default limit of 1000 the 1001st document
            // throws and the message names its base URI.
            if (files.Count >= options.MaxDocuments)
                throw new InvalidOperationException($"The WSDL references more than {options.MaxDocuments} documents; stopped at {document.BaseUri}.");

            files.Add(new RetrievedFile(fileName, document.BaseUri, document.Document));
        }

        private static Uri Resolve(Uri baseUri, string location)
        {
            var url = new Uri(baseUri, location);
            if (url.IsFile)
            {
                // A remote document may not pull in a local file, while a local file may refer to
                // other files or to http and https URLs.
                if (!baseUri.IsFile)
                    throw new InvalidOperationException($"{baseUri} refers to the local file {url.LocalPath}.");
            }
            else if (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps)
            {
                throw new NotSupportedException($"Unsupported URL scheme '{url.Scheme}' in {url}.");
            }

            return url;
        }

        private async Task<LoadedDocument> LoadAsync(Uri url)
        {
            options.Downloading?.Invoke(url);
            if (url.IsFile)
            {
                await using var stream = new FileStream(url.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
                return await ParseAsync(stream, url);
            }

            // The loop repeats only after a 401 for which the callback supplied credentials;
            // attempt starts at 1 and is passed to the callback, which ends the loop by returning
            // null.
            for (var attempt = 1; ; attempt++)
            {
                // The client is created lazily and reused across documents, and is rebuilt only
                // after it is set to null below.
                client ??= options.CreateHttpClient?.Invoke(credentials) ?? CreateDefaultHttpClient(credentials, options.IgnoreCertificateErrors);

                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                options.ConfigureRequest?.Invoke(request);

                // ResponseHeadersRead lets the body stream into the parser without first being
                // buffered.
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

                // A 401 with no credentials callback, like any other failing status, makes
                // EnsureSuccessStatusCode throw.
                if (response.StatusCode != HttpStatusCode.Unauthorized || options.RequestCredentials is null)
                {
                    response.EnsureSuccessStatusCode();

                    await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                    // The final request URI, after any redirects, becomes the base, so relative
                    // imports resolve against where the document was actually served from.
                    return await ParseAsync(stream, response.RequestMessage?.RequestUri ?? url);
                }

                var suppliedCredentials = await options.RequestCredentials(new CredentialsRequest(url, attempt), cancellationToken);
                if (suppliedCredentials is null)
                    throw new HttpRequestException($"{url} requires authentication: 401 (Unauthorized).", inner: null, HttpStatusCode.Unauthorized);

                credentials = suppliedCredentials;
                // The old client carries the old credentials and is owned by the retriever, so it
                // is disposed and cleared, and the next pass builds one with the new credentials.
                client.Dispose();
                client = null;
            }
        }

        private async Task<LoadedDocument> ParseAsync(Stream content, Uri baseUri)
        {
            using var reader = XmlReader.Create(content, ReaderSettings, baseUri.AbsoluteUri);
            var document = await XDocument.LoadAsync(reader, LoadOptions.None, cancellationToken);
            // Content is the unformatted serialization that RunAsync uses as the key of
            // importedWsdls.
            return new LoadedDocument(document, baseUri, document.ToString(SaveOptions.DisableFormatting));
        }
    }

    private sealed record LoadedDocument(XDocument Document, Uri BaseUri, string Content);
}
