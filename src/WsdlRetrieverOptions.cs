using System.Net;
using System.Net.Http;

namespace EasyWsdl.Clients.Retriever;

public sealed class WsdlRetrieverOptions
{
    public ICredentials? Credentials { get; init; }

    /// <summary>
    /// This is called on each 401 with the attempt number. Returning null stops retrieval with an
    /// Unauthorized HttpRequestException.
    /// </summary>
    public Func<CredentialsRequest, CancellationToken, Task<ICredentials?>>? RequestCredentials { get; init; }

    /// <summary>Accepts HTTPS certificates that cannot be authenticated, such as those used for development.</summary>
    public bool IgnoreCertificateErrors { get; init; }

    /// <summary>Creates the HTTP client used to download documents. Ownership of the returned client passes to the retriever.</summary>
    public Func<ICredentials?, HttpClient>? CreateHttpClient { get; init; }

    /// <summary>Called for each HTTP request.</summary>
    public Action<HttpRequestMessage>? ConfigureRequest { get; init; }

    /// <summary>Called before each document is loaded.</summary>
    public Action<Uri>? Downloading { get; init; }

    /// <summary>
    /// AddFile throws once this many files are held, the entry included.
    /// </summary>
    public int MaxDocuments { get; } = 1000;
}

/// <summary>
/// Attempt starts at 1 and increases with each 401 for the same location.
/// </summary>
public sealed record CredentialsRequest(Uri Location, int Attempt);

/// <summary>The kind of error raised while retrieving a WSDL document.</summary>
public enum RetrievalErrorKind
{
    /// <summary>Any other error.</summary>
    Other,

    /// <summary>The server certificate was rejected.</summary>
    CertificateRejected,

    /// <summary>The server requires authentication.</summary>
    Unauthorized,
}
