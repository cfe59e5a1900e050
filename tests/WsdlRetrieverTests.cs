/*
 * Retrieves WSDL and schema files written into a fresh temporary folder through file: URLs. The
 * tests cover location and credential parsing, the naming and reference rewriting of retrieved
 * files, zip output, and how load failures and cancellation surface. Write puts files under the
 * folder that each test owns and returns their URLs. WriteService builds a set with cycles and
 * shared includes, and References reads back every location or schemaLocation attribute so the
 * rewritten references can be checked against the file names.
 */
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace EasyWsdl.Clients.Retriever.Tests;

public sealed class WsdlRetrieverTests : IDisposable
{
    private const string Wsdl = "xmlns:wsdl='http://schemas.xmlsoap.org/wsdl/' xmlns:xs='http://www.w3.org/2001/XMLSchema'";
    private const string Schema = "xmlns:xs='http://www.w3.org/2001/XMLSchema'";

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder, which Dispose
    /// deletes.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("wsdl").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    private Uri Write(string name, string content)
    {
        var path = Path.Combine(folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        // The absolute path becomes a file: URL, the form RetrieveAsync takes for local documents.
        return new Uri(path);
    }

    /// <summary>An entry WSDL that imports a second one (which imports it back) and a schema tree
    /// with a cycle (a, b) and a schema that two others include (c).</summary>
    private Uri WriteService()
    {
        Write("sub/second.wsdl", $"<wsdl:definitions {Wsdl}><wsdl:import namespace='urn:e' location='../entry.wsdl'/></wsdl:definitions>");
        Write("a.xsd", $"<xs:schema {Schema} targetNamespace='urn:a'><xs:import namespace='urn:b' schemaLocation='xsd/b.xsd'/><xs:include schemaLocation='c.xsd'/></xs:schema>");
        Write("xsd/b.xsd", $"<xs:schema {Schema} targetNamespace='urn:b'><xs:import namespace='urn:a' schemaLocation='../a.xsd'/><xs:include schemaLocation='../c.xsd'/></xs:schema>");
        Write("c.xsd", $"<xs:schema {Schema}><xs:element name='c' type='xs:string'/></xs:schema>");
        return Write("entry.wsdl", $"""
            <wsdl:definitions {Wsdl} targetNamespace='urn:e'>
              <wsdl:import namespace='urn:s' location='sub/second.wsdl'/>
              <wsdl:types><xs:schema><xs:import namespace='urn:a' schemaLocation='a.xsd'/></xs:schema></wsdl:types>
            </wsdl:definitions>
            """);
    }

    /// <summary>
    /// Yields the value of every location and schemaLocation attribute in the file, in any
    /// namespace.
    /// </summary>
    private static IEnumerable<string> References(RetrievedFile file) =>
        file.Document.Descendants().SelectMany(element => element.Attributes())
            .Where(attribute => attribute.Name.LocalName is "location" or "schemaLocation").Select(attribute => attribute.Value);

    [Fact]
    public void ResolveLocationKeepsWebAndFileUrlsAndRefusesOtherSchemes()
    {
        Assert.Equal("https://host/a?wsdl", WsdlRetriever.ResolveLocation("https://host/a?wsdl").AbsoluteUri);
        Assert.Equal("file:///tmp/a.wsdl", WsdlRetriever.ResolveLocation("file:///tmp/a.wsdl").AbsoluteUri);
        // A location without a scheme is a path, resolved against the current directory into a
        // file: URL.
        Assert.Equal(new Uri(Path.GetFullPath("a.wsdl")), WsdlRetriever.ResolveLocation("a.wsdl"));
        Assert.Throws<ArgumentException>(() => WsdlRetriever.ResolveLocation("ftp://host/a.wsdl"));
    }

    [Fact]
    public void CreateCredentialSplitsTheDomainOnlyAfterALeadingPart()
    {
        var credential = WsdlRetriever.CreateCredential(@"CORP\jo", "pw");
        Assert.Equal(("CORP", "jo", "pw"), (credential.Domain, credential.UserName, credential.Password));
        Assert.Equal("jo", WsdlRetriever.CreateCredential("jo", "pw").UserName);
        // A leading backslash with nothing before it is not a domain separator, so the whole text
        // stays the user name.
        Assert.Equal(@"\jo", WsdlRetriever.CreateCredential(@"\jo", "pw").UserName);
    }

    [Fact]
    public async Task RetrievesEveryReferencedDocumentOnceAndPointsReferencesAtTheirNames()
    {
        var wsdl = await new WsdlRetriever().RetrieveAsync(WriteService());

        // LocalFileNames keeps the runs of letters, digits and dots of each location.
        var prefix = "file_" + folder.Trim('/').Replace('/', '_');
        var names = wsdl.Files.Select(file => file.Name).ToList();
        // Each document appears once in first-reference order, even though second.wsdl imports the
        // entry back and a.xsd and b.xsd import each other and both include c.xsd; the entry is
        // always named Entry.wsdl.
        Assert.Equal(["Entry.wsdl", prefix + "_sub_second.wsdl", prefix + "_a.xsd", prefix + "_xsd_b.xsd", prefix + "_c.xsd"], names);
        // Every reference now holds the name of a retrieved file rather than its original
        // location.
        Assert.All(wsdl.Files.SelectMany(References), reference => Assert.Contains(reference, names));
    }

    [Fact]
    public async Task StoresTheSetAsAnArchiveThatRetrievesAgainOffline()
    {
        var wsdl = await new WsdlRetriever().RetrieveAsync(WriteService());
        using var memory = new MemoryStream();
        await wsdl.WriteZipAsync(memory);
        // The archive holds one entry per file, under its name and in the same order.
        using (var archive = new ZipArchive(memory))
            Assert.Equal(wsdl.Files.Select(file => file.Name), archive.Entries.Select(entry => entry.FullName));

        var path = Path.Combine(folder, "out.zip");
        // A file already at the target path is replaced by the archive.
        File.WriteAllText(path, "old");
        await wsdl.SaveZipAsync(path);
        var extracted = Path.Combine(folder, "extracted");
        ZipFile.ExtractToDirectory(path, extracted);
        // Only the archive remains in the folder under a name containing out.zip.
        Assert.Equal(new[] { path }, Directory.GetFiles(folder, "*out.zip*"));

        // The extracted files reference each other by name, so the set can be retrieved again from
        // the extracted folder alone.
        var again = await new WsdlRetriever().RetrieveAsync(new Uri(Path.Combine(extracted, "Entry.wsdl")));
        Assert.Equal(wsdl.Files.Count, again.Files.Count);
        // Every source lies under the extracted folder, so nothing is fetched from the original
        // locations.
        Assert.All(again.Files, file => Assert.StartsWith(new Uri(extracted).AbsoluteUri, file.Source.AbsoluteUri));
    }

    [Fact]
    public async Task AReferencedFileThatCannotBeLoadedIsNamedWhileTheEntrysOwnFailureIsNot()
    {
        var entry = Write("entry.wsdl", $"<wsdl:definitions {Wsdl}><wsdl:types><xs:schema><xs:include schemaLocation='missing.xsd'/></xs:schema></wsdl:types></wsdl:definitions>");
        // A referenced file that cannot be loaded is wrapped in a LoadExternalFileException whose
        // summary names that file.
        var missing = await Assert.ThrowsAsync<LoadExternalFileException>(() => new WsdlRetriever().RetrieveAsync(entry));
        Assert.EndsWith("/missing.xsd", RetrievalError.Describe(missing, entry).Summary);
        // The wrapper keeps the underlying failure as its inner exception.
        Assert.IsType<FileNotFoundException>(missing.InnerException);

        Write("bad.wsdl", "<wsdl:definitions");
        var bad = Write("second.wsdl", $"<wsdl:definitions {Wsdl}><wsdl:import location='bad.wsdl'/></wsdl:definitions>");
        // A malformed referenced document is wrapped in the same way as a missing one.
        var malformed = await Assert.ThrowsAsync<LoadExternalFileException>(() => new WsdlRetriever().RetrieveAsync(bad));
        Assert.EndsWith("/bad.wsdl", RetrievalError.Describe(malformed, bad).Summary);

        // When the entry itself is malformed, the XmlException surfaces unwrapped.
        await Assert.ThrowsAsync<XmlException>(() => new WsdlRetriever().RetrieveAsync(new Uri(Path.Combine(folder, "bad.wsdl"))));
        using var cancellation = new CancellationTokenSource();
        // Cancellation is triggered when the first referenced document, bad.wsdl, is about to be
        // downloaded, so the retrieval stops before loading it.
        var cancelling = new WsdlRetriever(new WsdlRetrieverOptions { Downloading = url => { if (url != bad) cancellation.Cancel(); } });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelling.RetrieveAsync(bad, cancellation.Token));
    }
}
