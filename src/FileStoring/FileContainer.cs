/*
 * Binds a container name to one storage provider and forwards saves, deletes, existence checks,
 * reads and direct links to it. Instances come from FileContainerFactory, which picks the provider
 * by name, and the typed FileContainer<TContainer> wraps one of these. Every member is virtual, so
 * a subclass can add behavior around the provider calls. ContainerName and ServiceProvider are
 * kept for such subclasses; the methods here use only Provider.
 */
namespace DalviZa.Common.FileStoring;

public class FileContainer : IFileContainer
{
    protected string ContainerName { get; }

    protected IFileProvider Provider { get; }
    protected IServiceProvider ServiceProvider { get; } 

    public FileContainer(
        string containerName,
        IFileProvider provider,
        IServiceProvider serviceProvider
        )
    {
        ContainerName = containerName;
        Provider = provider;
        ServiceProvider = serviceProvider;
    }

    public virtual async Task SaveAsync(string name, Stream stream, bool overrideExisting = false, CancellationToken cancellationToken = default)
    {
        // What happens when the name already exists and overrideExisting is false is decided by
        // the provider.
        await Provider.SaveAsync(name, stream, overrideExisting, cancellationToken);
    }

    public virtual async Task<bool> DeleteAsync(string name, CancellationToken cancellationToken = default)
    {
      return  await Provider.DeleteAsync(name, cancellationToken);
    }


    public virtual async Task<bool> ExistsAsync(string name, CancellationToken cancellationToken = default)
    {
       return await Provider.ExistsAsync(name, cancellationToken);
    }

    public virtual async Task<Stream> GetAsync(string name, CancellationToken cancellationToken = default)
    {
       return await Provider.GetAsync(name, cancellationToken);
    }

    /// <summary>
    /// 当文件存在时返回流，否则返回 null
    /// </summary>
    public virtual async Task<Stream?> GetOrNullAsync(string name, CancellationToken cancellationToken = default)
    {
        return await Provider.GetOrNullAsync(name, cancellationToken);
    }

    public virtual async Task<Stream?> GetOrNullAsync(
        string name,
        long offset, long length,
        CancellationToken cancellationToken = default)
    {
        // Offset and length reach the provider unchecked, so range handling and out-of-range
        // behavior are the provider's.
        return await Provider.GetOrNullAsync(name, offset, length, cancellationToken);
    }

    /// <summary>
    /// 获取直接访问链接
    /// </summary>
    public virtual string DirectLink(string name)
    {
        // Link building is left entirely to the provider.
        return Provider.DirectLink(name);
    }
}
