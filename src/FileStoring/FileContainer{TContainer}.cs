/*
 * Typed facade that resolves the container named after TContainer through the factory and forwards
 * every operation to it. The name is the short type name without namespace, so
 * IFileContainer<AvatarContainer> uses the container "AvatarContainer". That name must match a
 * registered provider's container name.
 */
using System.IO;

namespace DalviZa.Common.FileStoring;

public class FileContainer<TContainer> : IFileContainer<TContainer>, IFileContainer
{
    private readonly IFileContainer _container;
public FileContainer(IFileContainerFactory fileContainerFactory )
    {
        // Resolution happens once, at construction. A missing provider therefore throws when this
        // object is created, not on first use.
        _container = fileContainerFactory.Create(typeof(TContainer).Name);
    }

    public Task<bool> DeleteAsync(string name, CancellationToken cancellationToken = default)
    {
        return _container.DeleteAsync(name, cancellationToken);
    }

    public Task<bool> ExistsAsync(string name, CancellationToken cancellationToken = default)
    {
        return _container.ExistsAsync(name, cancellationToken);
    }
    [Obsolete("请使用GetOrNullAsync")]
    public Task<Stream> GetAsync(string name, CancellationToken cancellationToken = default)
    {
        return _container.GetAsync(name, cancellationToken);
    }

    public Task<Stream?> GetOrNullAsync(string name, CancellationToken cancellationToken = default)
    {
        return _container.GetOrNullAsync(name, cancellationToken);
    }

    public Task<Stream?> GetOrNullAsync(string name, long offset, long length, CancellationToken cancellationToken = default)
    {
        return _container.GetOrNullAsync(name, offset,length, cancellationToken);
    }

    public Task SaveAsync(string name, Stream stream, bool overrideExisting = false, CancellationToken cancellationToken = default)
    {
        // Forwards to the untyped container, which passes the call straight to its provider.
        return _container.SaveAsync(name, stream, overrideExisting, cancellationToken);
    }

    /// <summary>
    /// 获取直接访问链接
    /// </summary>
    public virtual string DirectLink(string name)
    {
        return _container.DirectLink(name);
    }
}
