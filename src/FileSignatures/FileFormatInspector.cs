/*
 * Tells a file's format from its content: images and PDF by their leading bytes, the Office
 * formats by what their container holds (a zip's parts, a compound file's streams). The stream is
 * left at the position where it was found.
 */
using System.IO.Compression;
using OpenMcdf;

namespace DalviZa.Common.FileSignatures;

public class FileFormat
{
    public FileFormat(string extension) => Extension = extension;

    public string Extension { get; }
}

public class FileFormatInspector
{
    private static readonly (string Extension, byte[] Signature)[] Signatures =
    {
        ("jpg", new byte[] { 0xFF, 0xD8, 0xFF }),
        ("png", new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }),
        ("gif", "GIF8"u8.ToArray()),
        ("bmp", "BM"u8.ToArray()),
        ("pdf", "%PDF"u8.ToArray()),
        ("zip", new byte[] { 0x50, 0x4B, 0x03, 0x04 }),
        ("cfb", new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }),
    };

    /// <summary>
    /// The format, or null when the content is of none of the known formats.
    /// </summary>
    public FileFormat DetermineFileFormat(Stream stream)
    {
        var start = stream.Position;
        try
        {
            var header = new byte[8];
            var read = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
            stream.Position = start;
            var extension = Signatures.FirstOrDefault(a => header.AsSpan(0, read).StartsWith(a.Signature)).Extension;
            extension = extension switch
            {
                "zip" => ZipFormat(stream),
                "cfb" => CompoundFileFormat(stream),
                _ => extension,
            };
            return extension == null ? null : new FileFormat(extension);
        }
        finally
        {
            stream.Position = start;
        }
    }

    /// <summary>
    /// docx, xlsx or pptx by the main part the package holds, else zip; null when unreadable.
    /// </summary>
    private static string ZipFormat(Stream stream)
    {
        try
        {
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
            var names = zip.Entries.Select(a => a.FullName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (names.Contains("word/document.xml")) return "docx";
            if (names.Contains("xl/workbook.xml")) return "xlsx";
            if (names.Contains("ppt/presentation.xml")) return "pptx";
            return "zip";
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// doc, xls or ppt by the stream that the compound file holds; null for any other.
    /// </summary>
    private static string CompoundFileFormat(Stream stream)
    {
        try
        {
            using var root = RootStorage.Open(stream, StorageModeFlags.LeaveOpen);
            if (root.ContainsEntry("WordDocument")) return "doc";
            if (root.ContainsEntry("Workbook") || root.ContainsEntry("Book")) return "xls";
            if (root.ContainsEntry("PowerPoint Document")) return "ppt";
            return null;
        }
        catch (Exception e) when (e is FileFormatException or IOException)
        {
            return null;
        }
    }
}
