/*
 * Declares one named storage container's operations: saving, deleting, checking and reading
 * streams by name, plus a direct link string for each name.
 */
namespace DalviZa.Common.FileStoring;
public interface IFileProvider
{
    string ContainerName();
    /// <summary>
    /// overrideExisting defaults to false, so a caller that omits it gets the implementation's
    /// behaviour for a name that already exists.
    /// </summary>
    Task SaveAsync(string name, Stream stream, bool overrideExisting = false, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(string name, CancellationToken cancellationToken = default);
    Task<bool> ExistsAsync(string name, CancellationToken cancellationToken = default);
    Task<Stream> GetAsync(string name, CancellationToken cancellationToken = default);
    Task<Stream> GetOrNullAsync(string name, CancellationToken cancellationToken = default);
    Task<Stream> GetOrNullAsync(string name, long offset, long length, CancellationToken cancellationToken = default);
    string DirectLink(string name);
}
