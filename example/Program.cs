/*
 * Resolves a location given on the command line, retrieves the WSDL and every document it
 * references, saves the set as a zip archive, and lists each stored name with the address it came
 * from. The exit code is 2 for a wrong argument count, 1 for a rejected location or a failed
 * retrieval, and 0 on success.
 */
using EasyWsdl.Clients.Retriever;

// A caller's part: dotnet run --project example -- <location> <archive.zip> [user password]
if (args.Length is not (2 or 4))
{
    Console.Error.WriteLine("usage: <location> <archive.zip> [user password]");
    return 2;
}

Uri location;
try
{
    location = WsdlRetriever.ResolveLocation(args[0]);
}
catch (ArgumentException exception)
{
    Console.Error.WriteLine(exception.Message);
    return 1;
}

// Credentials are built only when both a user and a password are passed.
var retriever = new WsdlRetriever(new WsdlRetrieverOptions
{
    Credentials = args.Length == 4 ? WsdlRetriever.CreateCredential(args[2], args[3]) : null,
    Downloading = url => Console.WriteLine($"Downloading {url}"),
});

try
{
    var wsdl = await retriever.RetrieveAsync(location);
    await wsdl.SaveZipAsync(args[1]);
    foreach (var file in wsdl.Files)
        Console.WriteLine($"{file.Name} <- {file.Source}");
    return 0;
}
catch (Exception exception)
{
    var error = RetrievalError.Describe(exception, location);
    Console.Error.WriteLine(error.Summary);
    foreach (var reason in error.Reasons)
        Console.Error.WriteLine($"  {reason}");
    // RetrievalErrorKind.Other adds nothing to the summary and reasons, so only a more specific
    // kind is printed.
    if (error.Kind != RetrievalErrorKind.Other)
        Console.Error.WriteLine($"Kind: {error.Kind}");
    return 1;
}
