/*
 * Carries the service collection, configuration and container name through the storage
 * registration calls.
 */
namespace DalviZa.Common.FileStoring;

public class FileStoringBuilder : IFileStoringBuilder
{
    public IServiceCollection Services { get; private set; }
    public IConfiguration Configuration { get; private set; }
    public string ContainerName { get; private set; }
    public FileStoringBuilder(IServiceCollection services, IConfiguration configuration, string containerName = null)
    {
        Services = services;
        Configuration = configuration;
        // A null name falls back to "DefaultFileContainer", the marker type's short name.
        ContainerName = containerName ?? typeof(DefaultFileContainer).Name;
    }
}
