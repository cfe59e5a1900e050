/*
 * Turns a retrieval exception into a summary line, a list of distinct messages from its exception
 * chain, and a failure kind. Describe picks the summary from the outer exception's type, collects
 * messages along the chain, and classifies the failure by searching the whole chain with Find.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Xml;

namespace EasyWsdl.Clients.Retriever;

/// <summary>A WSDL retrieval failure rendered in presentation-neutral form.</summary>
public sealed record RetrievalError(string Summary, IReadOnlyList<string> Reasons, RetrievalErrorKind Kind)
{
    /// <summary>Describes a retrieval failure, collecting the distinct messages
    /// of the exception chain as reasons.
    /// </summary>
    public static RetrievalError Describe(Exception exception, Uri location)
    {
        string summary;
        Exception? detail = exception;
        // For an unloadable external file the wrapper's own message is skipped, so reasons start
        // at its inner exception; a null inner exception gives an empty list.
        if (exception is LoadExternalFileException loadException)
        {
            summary = "The WSDL references a file that cannot be loaded: " + loadException.Filename;
            detail = loadException.InnerException;
        }
        else if (exception is XmlException)
        {
            summary = $"{location} is not well-formed XML.";
        }
        else
        {
            summary = $"Cannot retrieve {location}";
        }

        var reasons = new List<string>();
        for (var current = detail; current is not null; current = current.InnerException)
        {
            // A message repeated further down the chain is kept once, in first-seen order.
            if (!reasons.Contains(current.Message))
            {
                reasons.Add(current.Message);
            }
        }

        // An authentication exception anywhere in the chain wins over a 401 response, so a chain
        // holding both yields CertificateRejected.
        var kind = (Find<AuthenticationException>(exception), Find<HttpRequestException>(exception)) switch
        {
            ({ }, _) => RetrievalErrorKind.CertificateRejected,
            (_, { StatusCode: HttpStatusCode.Unauthorized }) => RetrievalErrorKind.Unauthorized,
            _ => RetrievalErrorKind.Other,
        };
        return new RetrievalError(summary, reasons, kind);
    }

    /// <summary>Finds an exception of the given type within the chain.</summary>
    private static T? Find<T>(Exception? exception)
        where T : Exception
    {
        // Returns the outermost match, since the walk starts at the given exception.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is T match)
            {
                return match;
            }
        }
        return null;
    }
}
