using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace EasyWsdl.Clients.Retriever;

/// <summary>A WSDL together with the documents it references, each addressable by
/// a relative name and storable as a self-contained zip archive.
/// </summary>
public sealed class RetrievedWsdl
{
    internal RetrievedWsdl(IReadOnlyList<RetrievedFile> files) =>
        Files = files;

    /// <summary>The documents; the first entry is the top-level service document.</summary>
    public IReadOnlyList<RetrievedFile> Files { get; }

    /// <summary>Writes every document as an entry of a zip archive, so that the
    /// archive is a complete local WSDL: the entries reference one another by
    /// their relative names.
    /// </summary>
    public async Task WriteZipAsync(Stream output, CancellationToken cancellationToken = default)
    {
        // leaveOpen keeps the caller's stream usable; the central directory is written on
        // disposal, so the archive is complete only when this method returns.
        using var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
        foreach (var file in Files)
        {
            // Entries follow Files order, so the top-level document comes first.
            var entry = archive.CreateEntry(file.Name, CompressionLevel.Optimal);
            // Each entry stream is disposed before the next CreateEntry, since Create mode allows
            // only one open entry.
            using var stream = await entry.OpenAsync(cancellationToken);
            await file.Document.SaveAsync(stream, SaveOptions.None, cancellationToken);
        }
    }

    /// <summary>Writes the archive to <paramref name="path"/>, atomically: the
    /// archive is written beside it, and a failure leaves any existing file intact.
    /// </summary>
    public async Task SaveZipAsync(string path, CancellationToken cancellationToken = default)
    {
        var full = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(full)!;
        // Same directory, so the move is a rename on one volume; the random suffix and CreateNew
        // never overwrite an existing file.
        var temporary = Path.Combine(directory, "." + Path.GetFileName(full) + "." + Path.GetRandomFileName());
        try
        {
            await using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, bufferSize: 81920, useAsync: true))
            {
                await WriteZipAsync(file, cancellationToken);
            }

            // Runs only after the file stream is closed.
            File.Move(temporary, full, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone; on failure or cancellation the
            // partial archive is removed.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}
