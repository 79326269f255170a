/*
 * Local-disk storage: a storing name is a path under the section's UploadDir (an absolute name
 * stands as it is), so UseUploadStaticFiles serves what is stored here.
 */
namespace DalviZa.Common.FileStoring.FileSystem;

public static class FileSystemFileProviderConfigurationExtensions
{
    /// <summary>
    /// 使用本地文件系统
    /// </summary>
    public static IFileStoringBuilder UseFileSystem(this IFileStoringBuilder builder)
    {
        var containerName = builder.ContainerName;
        var uploadDir = builder.Configuration["UploadDir"] ?? "";
        builder.Services.AddTransient<IFileProvider>(_ => new FileSystemFileProvider(containerName, uploadDir));
        return builder;
    }
}

public class FileSystemFileProvider(string containerName, string uploadDir) : IFileProvider
{
    public string ContainerName() => containerName;

    private string FilePath(string name) => Path.Combine(uploadDir, name);

    public async Task SaveAsync(string name, Stream stream, bool overrideExisting = false, CancellationToken cancellationToken = default)
    {
        var path = FilePath(name);
        if (!overrideExisting && File.Exists(path))
        {
            throw new IOException($"文件已存在: {name}");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        // Shared for reading: OverwriteFileAsync still holds the old file open when it saves the new one.
        await using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        await stream.CopyToAsync(file, cancellationToken);
    }

    public Task<bool> DeleteAsync(string name, CancellationToken cancellationToken = default)
    {
        var path = FilePath(name);
        if (!File.Exists(path))
        {
            return Task.FromResult(false);
        }
        File.Delete(path);
        return Task.FromResult(true);
    }

    public Task<bool> ExistsAsync(string name, CancellationToken cancellationToken = default) =>
        Task.FromResult(File.Exists(FilePath(name)));

    public async Task<Stream> GetAsync(string name, CancellationToken cancellationToken = default) =>
        await GetOrNullAsync(name, cancellationToken) ?? throw new FileNotFoundException($"文件不存在: {name}");

    public Task<Stream> GetOrNullAsync(string name, CancellationToken cancellationToken = default)
    {
        var path = FilePath(name);
        return Task.FromResult<Stream>(File.Exists(path) ? File.OpenRead(path) : null);
    }

    public async Task<Stream> GetOrNullAsync(string name, long offset, long length, CancellationToken cancellationToken = default)
    {
        await using var file = await GetOrNullAsync(name, cancellationToken);
        return file == null ? null : await StreamRange.ReadAsync(file, offset, length, cancellationToken);
    }

    /// <summary>
    /// Local files have no link of their own: FileHelperBase builds one from DirectLinkHost.
    /// </summary>
    public string DirectLink(string name) => null;
}
