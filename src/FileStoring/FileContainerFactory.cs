/*
 * Builds a new FileContainer on every Create call, pairing the given name with the provider the
 * selector returns for it. There is no caching, so each call re-runs the selection. Selector
 * exceptions for unknown names reach the caller.
 */
namespace DalviZa.Common.FileStoring;

public class FileContainerFactory : IFileContainerFactory
{
    protected IFileProviderSelector ProviderSelector { get; }
    protected IServiceProvider ServiceProvider { get; }

    public FileContainerFactory(
        IFileProviderSelector providerSelector,
        IServiceProvider serviceProvider)
    {
        ProviderSelector = providerSelector;
        ServiceProvider = serviceProvider;
    }
    public virtual IFileContainer Create(string name)
    {
        return new FileContainer(
            name,
            ProviderSelector.Get(name),
            ServiceProvider);
    }
}
