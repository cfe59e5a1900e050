/*
 * Builds exceptions by hand and checks how RetrievalError.Describe turns each one into a summary,
 * a list of reasons and a kind. No retrieval runs here, so these tests pin the mapping rules
 * alone.
 */
using System.Net;
using System.Security.Authentication;
using System.Xml;

namespace EasyWsdl.Clients.Retriever.Tests;

public class RetrievalErrorTests
{
    private static readonly Uri Location = new("http://example.test/service.wsdl");

    [Fact]
    public void SummaryDependsOnTheKindOfFailure()
    {
        // Malformed XML gets its own summary; any other failure gets the generic "Cannot retrieve"
        // one.
        Assert.Equal("http://example.test/service.wsdl is not well-formed XML.", RetrievalError.Describe(new XmlException("bad"), Location).Summary);
        Assert.Equal("Cannot retrieve http://example.test/service.wsdl", RetrievalError.Describe(new IOException("gone"), Location).Summary);

        // A LoadExternalFileException names the referenced file in the summary, and its own
        // message is left out of the reasons.
        var wrapped = RetrievalError.Describe(new LoadExternalFileException("outer", new IOException("gone"), "file:///x/types.xsd"), Location);
        Assert.EndsWith(": file:///x/types.xsd", wrapped.Summary);
        Assert.Equal(["gone"], wrapped.Reasons);
        // With no inner exception, a LoadExternalFileException has nothing left to give as a
        // reason.
        Assert.Empty(RetrievalError.Describe(new LoadExternalFileException("outer", null, "file:///x/types.xsd"), Location).Reasons);
    }

    [Fact]
    public void ReasonsRunOutermostFirstAndOnce()
    {
        // The chain carries the messages a, b, a, c; the repeated a is dropped, giving a, b, c.
        var exception = new Exception("a", new Exception("b", new Exception("a", new Exception("c"))));

        Assert.Equal(["a", "b", "c"], RetrievalError.Describe(exception, Location).Reasons);
    }

    [Fact]
    public void KindSearchesTheWholeChainAndPrefersTheCertificate()
    {
        var unauthorized = new HttpRequestException("401", null, HttpStatusCode.Unauthorized);
        var certificate = new HttpRequestException("ssl", new AuthenticationException("cert"));

        Assert.Equal(RetrievalErrorKind.Unauthorized, RetrievalError.Describe(new Exception("x", unauthorized), Location).Kind);
        Assert.Equal(RetrievalErrorKind.CertificateRejected, RetrievalError.Describe(new Exception("x", certificate), Location).Kind);
        // An exception that carries a 401 status and an AuthenticationException is classed
        // CertificateRejected.
        Assert.Equal(RetrievalErrorKind.CertificateRejected, RetrievalError.Describe(new HttpRequestException("401", new AuthenticationException("cert"), HttpStatusCode.Unauthorized), Location).Kind);
        Assert.Equal(RetrievalErrorKind.Other, RetrievalError.Describe(new HttpRequestException("500", null, HttpStatusCode.InternalServerError), Location).Kind);
    }
}
