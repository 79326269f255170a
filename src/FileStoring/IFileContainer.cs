namespace DalviZa.Common.FileStoring;
/// <summary>
/// One named storage container: saves, reads, checks and deletes files by their storing name, and
/// gives their direct links.
/// </summary>
public interface IFileContainer
{
    Task SaveAsync(string name, Stream stream, bool overrideExisting = false, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(string name, CancellationToken cancellationToken = default);
    Task<bool> ExistsAsync(string name, CancellationToken cancellationToken = default);
    Task<Stream> GetAsync(string name, CancellationToken cancellationToken = default);
    Task<Stream?> GetOrNullAsync(string name, CancellationToken cancellationToken = default);
    Task<Stream?> GetOrNullAsync(string name, long offset, long length, CancellationToken cancellationToken = default);
    string DirectLink(string name);
}

/// <summary>
/// The container named after TContainer's short type name.
/// </summary>
public interface IFileContainer<TContainer> : IFileContainer
{
}
