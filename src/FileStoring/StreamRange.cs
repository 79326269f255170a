namespace DalviZa.Common.FileStoring;

internal static class StreamRange
{
    /// <summary>
    /// The bytes of a seekable stream from offset on, at most length of them, as a new stream.
    /// </summary>
    public static async Task<Stream> ReadAsync(Stream file, long offset, long length, CancellationToken cancellationToken)
    {
        var buffer = new byte[Math.Max(0, Math.Min(length, file.Length - offset))];
        file.Position = offset;
        await file.ReadExactlyAsync(buffer, cancellationToken);
        return new MemoryStream(buffer);
    }
}
