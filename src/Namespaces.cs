using System.Xml.Linq;

namespace EasyWsdl.Clients.Retriever;

/// <summary>
/// The XML namespaces of the WSDL and schema elements that the retriever reads.
/// </summary>
public class Namespaces
{
	/// <summary>
	/// The wsdl NS.
	/// </summary>
	public static readonly XNamespace wsdlNS = XNamespace.Get("http://schemas.xmlsoap.org/wsdl/");
	/// <summary>
	/// The XML Schema NS.
	/// </summary>
	public static readonly XNamespace xslNS = XNamespace.Get("http://www.w3.org/2001/XMLSchema");
	/// <summary>
	/// The wsaw NS.
	/// </summary>
	public static readonly XNamespace wsawNS = XNamespace.Get("http://www.w3.org/2006/05/addressing/wsdl");
	/// <summary>
	/// The ms NS.
	/// </summary>
	public static readonly XNamespace msNS = XNamespace.Get("http://schemas.microsoft.com/2003/10/Serialization/");
}
