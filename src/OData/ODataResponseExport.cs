/*
 * Captures one tab of a response as text, raw bytes or a shared stored body, gives it a safe file
 * name, and writes it to disk. Capture builds an export, using SafeName and BodyExtension for the
 * name. SaveAsync then writes either the first export directly or every export into a zip. Output
 * always goes to a temporary file that is then moved or swapped into place. A stored body is
 * retained in the constructor and released in Dispose, so exports should be disposed once saving
 * is done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;

namespace BraneNia.OData;

internal sealed class ODataResponseExport : IDisposable
{
    /// <summary>
    /// CopyAsync reads from stored first, then bytes, then text, so at least one of the three must
    /// be set.
    /// </summary>
    private readonly ODataStoredBody? stored;
    private readonly byte[]? bytes;
    private readonly string? text;

    public string FileName { get; }

    private ODataResponseExport(string fileName, string? text, byte[]? bytes = null,
        ODataStoredBody? stored = null)
    {
        FileName = fileName;
        this.text = text;
        this.bytes = bytes;
        // Retained here and released only in Dispose, which keeps the body readable until the
        // export is disposed.
        this.stored = stored?.Retain();
    }

    public static ODataResponseExport Capture(ODataExecutionRow row, ODataExportTab tab)
    {
        ODataResponse response = row.Response;
        string name = GetFileName(row, tab);
        // Only the body case passes bytes and a stored body; the other tabs export text alone.
        return tab switch
        {
            ODataExportTab.Headers => new(name, response.Headers),
            ODataExportTab.Raw => new(name, response.Raw),
            ODataExportTab.Assertions => new(name, ODataResponseFormatter.AssertionDetails(response)),
            _ => new(name, response.Body, response.BodyBytes, response.StoredBody),
        };
    }

    internal static string GetFileName(ODataExecutionRow row, ODataExportTab tab)
    {
        string safeName = SafeName(row.Request.RequestName, row.Request.Name, row.Id);
        string extension = tab switch
        {
            ODataExportTab.Headers => ".headers.txt",
            ODataExportTab.Raw => ".raw.txt",
            ODataExportTab.Assertions => ".assertions.txt",
            _ => BodyExtension(row.Response),
        };
        return safeName + extension;
    }

    internal static string SafeName(string? requestName, string? heading, int id)
    {
        // Falls back to the heading when the request name is blank; the heading is then assumed
        // non-null.
        string source = string.IsNullOrWhiteSpace(requestName) ? heading! : requestName!;
        var name = new StringBuilder(Math.Min(source.Length, 80));
        foreach (char value in source)
        {
            if (name.Length == 80) break;
            // Every other character becomes a dash, so "Get accounts?" turns into "Get-accounts-"
            // and then "Get-accounts" after trimming.
            name.Append(char.IsLetterOrDigit(value) || value is '-' or '_' ? value : '-');
        }

        string safe = name.ToString().Trim('-');
        // Adding one to the id turns id 0 into "response-1".
        if (safe.Length == 0) return $"response-{id + 1}";
        string upper = safe.ToUpperInvariant();
        // Windows device names get a prefix, so "com1" becomes "request-com1", while "COMX" is
        // left as it is.
        return upper is "CON" or "PRN" or "AUX" or "NUL" ||
            upper.Length == 4 && (upper.StartsWith("COM", StringComparison.Ordinal) ||
                upper.StartsWith("LPT", StringComparison.Ordinal)) && char.IsDigit(upper[3])
                    ? "request-" + safe
                    : safe;
    }

    private static string BodyExtension(ODataResponse response)
    {
        string? mediaType = response.MediaType?.ToLowerInvariant();
        // A JSON flag or a "+json" suffix wins before the table, so "application/ld+json" gives
        // ".json".
        if (response.IsJson || mediaType?.EndsWith("+json", StringComparison.Ordinal) == true) return ".json";
        if (mediaType?.EndsWith("+xml", StringComparison.Ordinal) == true) return ".xml";
        return mediaType switch
        {
            "application/json" => ".json",
            "application/xml" or "text/xml" => ".xml",
            "text/csv" => ".csv",
            "text/html" => ".html",
            "application/pdf" => ".pdf",
            "application/zip" => ".zip",
            "image/png" => ".png",
            "image/jpeg" => ".jpg",
            null => ".txt",
            _ => mediaType.StartsWith("text/", StringComparison.Ordinal) ? ".txt" : ".bin",
        };
    }

    public static Task SaveAsync(string destination, IReadOnlyList<ODataResponseExport> files, bool archive)
    {
        return Task.Run(async () =>
        {
            // Checked before the write to choose between File.Replace and File.Move.
            bool overwrite = File.Exists(destination);
            string directory = Path.GetDirectoryName(destination) ??
                throw new ArgumentException("Choose a destination file.", nameof(destination));
            // The temporary file sits in the destination folder, so the final move or replace
            // stays on the same volume.
            string temporary = Path.Combine(directory,
                $".branenia-{Guid.NewGuid():N}.tmp");
            try
            {
                using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 65536, true))
                {
                    if (archive)
                    {
                        // leaveOpen keeps the file stream open; disposing the zip at the end of
                        // this block writes its directory before the stream closes.
                        using var zip = new ZipArchive(output, ZipArchiveMode.Create, true);
                        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (ODataResponseExport file in files)
                        {
                            string entryName = file.FileName;
                            string baseName = Path.GetFileNameWithoutExtension(entryName);
                            string extension = Path.GetExtension(entryName);
                            // Names are compared without case, so a second "a.json" becomes
                            // "a-2.json" and a third becomes "a-3.json".
                            for (int suffix = 2; !used.Add(entryName); suffix++)
                                entryName = $"{baseName}-{suffix}{extension}";
                            using Stream entry = zip.CreateEntry(entryName, CompressionLevel.Fastest).Open();
                            await file.CopyAsync(entry).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        // Without an archive, only the first export is written, and an empty list
                        // throws here.
                        await files[0].CopyAsync(output).ConfigureAwait(false);
                    }
                }

                // Passing null as the backup name means the old file is not kept.
                if (overwrite) File.Replace(temporary, destination, null);
                else File.Move(temporary, destination);
            }
            finally
            {
                // After a successful move the temporary file is already gone; on failure this
                // removes it, and errors are swallowed so the original exception is the one that
                // surfaces.
                try { File.Delete(temporary); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        });
    }

    private async Task CopyAsync(Stream output)
    {
        if (stored != null)
        {
            using Stream input = stored.Open();
            await input.CopyToAsync(output).ConfigureAwait(false);
            return;
        }

        // Text is written as UTF-8 with no byte order mark.
        byte[] content = bytes ?? Encoding.UTF8.GetBytes(text!);
        await output.WriteAsync(content, 0, content.Length).ConfigureAwait(false);
    }

    public void Dispose() => stored?.Release();
}
