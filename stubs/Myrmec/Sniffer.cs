/*
 * Stand-in for the Myrmec file-type sniffer, which is not served here: a Record pairs extensions
 * with the byte signature that such files carry at an offset, and the Sniffer lists the extensions
 * of every populated record whose signature the data holds.
 */
namespace Myrmec;

public class Record
{
    /// <param name="extensions">comma-separated, lower case: "docx,xlsx,pptx"</param>
    /// <param name="hex">the signature in hex, spaces allowed: "50 4B 03 04"</param>
    public Record(string extensions, string hex, int offset = 0)
    {
        Extensions = extensions.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        Signature = Convert.FromHexString(hex.Replace(" ", ""));
        Offset = offset;
    }

    public string[] Extensions { get; }
    public byte[] Signature { get; }
    public int Offset { get; }
}

public class Sniffer
{
    private readonly List<Record> _records = new();

    public void Populate(IEnumerable<Record> records) => _records.AddRange(records);

    /// <summary>
    /// The extensions of the records that match, without repeats; with firstOnly, those of the
    /// first record that matches.
    /// </summary>
    public List<string> Match(byte[] data, bool firstOnly)
    {
        var result = new List<string>();
        foreach (var record in _records)
        {
            if (data.Length >= record.Offset + record.Signature.Length &&
                data.AsSpan(record.Offset, record.Signature.Length).SequenceEqual(record.Signature))
            {
                result.AddRange(record.Extensions.Except(result));
                if (firstOnly)
                {
                    break;
                }
            }
        }
        return result;
    }
}

public static class FileTypes
{
    public static readonly List<Record> CommonFileTypes = new()
    {
        new Record("jpg,jpeg", "FF D8 FF"),
        new Record("png", "89 50 4E 47 0D 0A 1A 0A"),
        new Record("gif", "47 49 46 38"),
        new Record("bmp", "42 4D"),
        new Record("pdf", "25 50 44 46"),
        new Record("zip", "50 4B 03 04"),
        new Record("rar", "52 61 72 21 1A 07"),
        new Record("7z", "37 7A BC AF 27 1C"),
        new Record("gz", "1F 8B"),
        new Record("exe,dll", "4D 5A"),
        new Record("tif,tiff", "49 49 2A 00"),
        new Record("mp4", "66 74 79 70", 4),
    };

    public static readonly List<Record> Unfrequent = new()
    {
        new Record("txt", "EF BB BF"),
        new Record("rtf", "7B 5C 72 74 66"),
        new Record("psd", "38 42 50 53"),
        new Record("ico", "00 00 01 00"),
    };
}
