using System.Xml.Linq;

namespace EasyWsdl.Clients.Retriever;

public sealed partial class WsdlRetriever
{
    private sealed partial class Retrieval
    {
        /// <summary>Follows each wsdl:import with a location, keeping each WSDL once by content and
        /// pointing the import at its local name.</summary>
        private async Task ImportWsdlsAsync(XElement definitions, Uri baseUri)
        {
            foreach (var import in definitions.Elements(Namespaces.wsdlNS + "import").ToList())
            {
                if (import.Attribute("location") is not { } location)
                    continue;

                var url = Resolve(baseUri, location.Value);
                var document = await LoadReferenceAsync(url);
                // Content seen before, the entry's included, keeps the name it already has.
                if (!importedWsdls.TryGetValue(document.Content, out var name))
                {
                    name = fileNames.Reserve(url.AbsoluteUri);
                    AddFile(name, document);
                    importedWsdls[document.Content] = name;
                    await ImportReferencesAsync(document);
                }

                location.Value = name;
            }
        }

        /// <summary>Follows each xs:import and xs:include with a schemaLocation, keeping each
        /// (location, namespace) once and pointing the reference at its local name.</summary>
        private async Task ImportSchemasAsync(XElement schema, Uri baseUri)
        {
            var references = schema.Elements().Where(element => element.Name == Namespaces.xslNS + "import" || element.Name == Namespaces.xslNS + "include");
            foreach (var reference in references.ToList())
            {
                if (reference.Attribute("schemaLocation") is not { } location)
                    continue;

                var url = Resolve(baseUri, location.Value);
                var key = (url.AbsoluteUri, (string?)reference.Attribute("namespace") ?? "");
                // A key seen before is not loaded again, which also ends a cycle of schemas.
                if (!importedSchemas.TryGetValue(key, out var name))
                {
                    var document = await LoadReferenceAsync(url);
                    name = fileNames.Reserve(url.AbsoluteUri);
                    AddFile(name, document);
                    importedSchemas[key] = name;
                    await ImportReferencesAsync(document);
                }

                location.Value = name;
            }
        }

        /// <summary>Loads a referenced document; a failure names the document, so the caller sees which
        /// reference broke, while a cancellation passes through as it is.</summary>
        private async Task<LoadedDocument> LoadReferenceAsync(Uri url)
        {
            try
            {
                return await LoadAsync(url);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                throw new LoadExternalFileException($"Cannot load {url}.", exception, url.AbsoluteUri);
            }
        }
    }
}
