using System;

namespace EasyWsdl.Clients.Retriever;

/// <summary>The WSDL referenced a file that cannot be retrieved.</summary>
public class LoadExternalFileException : Exception
{
    /// <summary>The URI that could not be retrieved.</summary>
    public string Filename { get; set; }

    /// <summary>
    /// Filename is shown in the RetrievalError summary; innerException supplies the listed reasons.
    /// </summary>
    public LoadExternalFileException(string message, Exception? innerException, string filename) : base(message, innerException) =>
        Filename = filename;
}
