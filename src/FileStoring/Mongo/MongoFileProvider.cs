/*
 * MongoDB GridFS storage: a storing name is the GridFS file name. GridFS files have no URL, so
 * DirectLink gives null.
 */
using MongoDB.Driver;
using MongoDB.Driver.GridFS;

namespace DalviZa.Common.FileStoring.Mongo;

public class MongoFileProviderOptions : FileProviderOptionsBase
{
    public string ConnectionString { get; set; }
    public string DatabaseName { get; set; }
}

public static class MongoFileProviderConfigurationExtensions
{
    /// <summary>
    /// 使用 MongoDB GridFS
    /// </summary>
    public static IFileStoringBuilder UseMongo(this IFileStoringBuilder builder)
    {
        // Settings come from the builder's section; when that section is absent, an empty options
        // object is used instead.
        var options = builder.Configuration.Get<MongoFileProviderOptions>() ?? new MongoFileProviderOptions();
        var containerName = builder.ContainerName;
        // The bucket is built once per registration, with the driver's default bucket options, and
        // every transient provider resolved for this container shares it.
        var bucket = new GridFSBucket(new MongoClient(options.ConnectionString).GetDatabase(options.DatabaseName));
        builder.Services.AddTransient<IFileProvider>(_ => new MongoFileProvider(containerName, bucket));
        return builder;
    }
}

public class MongoFileProvider(string containerName, IGridFSBucket bucket) : IFileProvider
{
    public string ContainerName() => containerName;

    /// <summary>
    /// GridFS lets several files share one file name, so the list can hold more than one match, or
    /// none.
    /// </summary>
    private async Task<List<GridFSFileInfo>> FindAsync(string name, CancellationToken cancellationToken)
    {
        using var cursor = await bucket.FindAsync(Builders<GridFSFileInfo>.Filter.Eq(a => a.Filename, name), cancellationToken: cancellationToken);
        return await cursor.ToListAsync(cancellationToken);
    }

    /// <summary>
    /// With overrideExisting, every file under the name is deleted before the upload, so the name
    /// keeps a single file afterwards. Without it, any match throws.
    /// </summary>
    public async Task SaveAsync(string name, Stream stream, bool overrideExisting = false, CancellationToken cancellationToken = default)
    {
        var existing = await FindAsync(name, cancellationToken);
        if (!overrideExisting && existing.Count > 0)
        {
            throw new IOException($"文件已存在: {name}");
        }
        await DeleteAsync(existing, cancellationToken);
        await bucket.UploadFromStreamAsync(name, stream, cancellationToken: cancellationToken);
    }

    public async Task<bool> DeleteAsync(string name, CancellationToken cancellationToken = default) =>
        await DeleteAsync(await FindAsync(name, cancellationToken), cancellationToken);

    /// <summary>
    /// Each file is deleted by its Id. The result is true when the list held at least one file and
    /// false for an empty list.
    /// </summary>
    private async Task<bool> DeleteAsync(List<GridFSFileInfo> files, CancellationToken cancellationToken)
    {
        foreach (var file in files)
        {
            await bucket.DeleteAsync(file.Id, cancellationToken);
        }
        return files.Count > 0;
    }

    public async Task<bool> ExistsAsync(string name, CancellationToken cancellationToken = default) =>
        (await FindAsync(name, cancellationToken)).Count > 0;

    /// <summary>
    /// Unlike GetOrNullAsync, a missing name is not caught here, so it reaches the caller as the
    /// driver's GridFSFileNotFoundException.
    /// </summary>
    public async Task<Stream> GetAsync(string name, CancellationToken cancellationToken = default) =>
        await bucket.OpenDownloadStreamByNameAsync(name, cancellationToken: cancellationToken);

    public Task<Stream> GetOrNullAsync(string name, CancellationToken cancellationToken = default) =>
        OpenOrNullAsync(name, null, cancellationToken);

    public async Task<Stream> GetOrNullAsync(string name, long offset, long length, CancellationToken cancellationToken = default)
    {
        // The download is opened seekable because StreamRange sets Position and reads Length. The
        // range is copied into a MemoryStream before the download stream is disposed. For example,
        // a 10-byte file read with offset 4 and length 100 gives min(100, 10-4) = 6 bytes.
        await using var file = await OpenOrNullAsync(name, new GridFSDownloadByNameOptions { Seekable = true }, cancellationToken);
        return file == null ? null : await StreamRange.ReadAsync(file, offset, length, cancellationToken);
    }

    /// <summary>
    /// Null options mean the driver's defaults. A name with no file gives null rather than an
    /// exception.
    /// </summary>
    private async Task<Stream> OpenOrNullAsync(string name, GridFSDownloadByNameOptions options, CancellationToken cancellationToken)
    {
        try
        {
            return await bucket.OpenDownloadStreamByNameAsync(name, options, cancellationToken);
        }
        catch (GridFSFileNotFoundException)
        {
            return null;
        }
    }

    public string DirectLink(string name) => null;
}
