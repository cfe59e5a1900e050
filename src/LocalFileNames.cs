using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EasyWsdl.Clients.Retriever;

/// <summary>Derives unique, filesystem-safe archive entry names from WSDL locations.</summary>
internal sealed partial class LocalFileNames(params string[] reserved)
{
    private readonly HashSet<string> used = new(reserved, StringComparer.OrdinalIgnoreCase);

    /// <summary>Derives a filesystem-safe base name for a WSDL location, e.g.
    /// http://localhost:55238/dataExchange.svc?wsdl -> http_localhost_55238_dataExchange.svc_wsdl.
    /// </summary>
    internal static string FromLocation(string location)
    {
        // Only runs of ASCII letters, digits and dots survive, and each other run becomes one
        // underscore.
        var name = string.Join('_', NamePart().Matches(location).Select(match => match.Value));
        if (name.Length > 150)
        {
            name = name[..150];
        }
        // Trimmed after truncation, so a 150-character cut ending in dots still yields no trailing
        // dot.
        name = name.TrimEnd('.');

        // A location with no letters, digits or dots falls back to "file".
        return name.Length == 0 ? "file" : name;
    }

    /// <summary>Reserves a name for a WSDL location that is not yet in use,
    /// prefixing the base name with a number if needed.
    /// </summary>
    public string Reserve(string location)
    {
        var name = FromLocation(location);
        var candidate = name;
        // Candidates are name, 1name, 2name and so on, compared case-insensitively, so reserved
        // names are never returned.
        for (var suffix = 1; used.Contains(candidate); suffix++)
            candidate = suffix + name;

        used.Add(candidate);
        return candidate;
    }

    [GeneratedRegex(@"[a-z.0-9]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NamePart();
}
