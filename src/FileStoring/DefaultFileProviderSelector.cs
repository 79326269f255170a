/*
 * Picks a storage provider by exact, case-sensitive container-name match and returns the first
 * registered provider whose ContainerName() equals the request. It throws when no providers are
 * registered or when none match.
 */
namespace DalviZa.Common.FileStoring;

public class DefaultFileProviderSelector : IFileProviderSelector
{
    protected readonly IEnumerable<IFileProvider>? _fileProviders;

    public DefaultFileProviderSelector(IEnumerable<IFileProvider> fileProviders)
    {
        _fileProviders = fileProviders;
    }

    public IFileProvider Get(string containerName)
    {
        if (!_fileProviders.Any())
        {
            throw new Exception("请先配置FileStoring");
        }
        foreach (var fileProvider in _fileProviders)
        {
            if (fileProvider.ContainerName() == containerName)
            {
                return fileProvider;
            }
        }
        throw new Exception("未找到对应的fileProvider");
    }
}
