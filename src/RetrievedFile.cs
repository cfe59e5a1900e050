using System;
using System.Xml.Linq;

namespace EasyWsdl.Clients.Retriever;

/// <summary>A WSDL document together with the names used to store it in an archive
/// and to resolve its references.
/// </summary>
public sealed record RetrievedFile(string Name, Uri Source, XDocument Document);
