/*
 * Carries the services, configuration and container name that one storage registration step works
 * with.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace DalviZa.Common.FileStoring;
public interface IFileStoringBuilder
{
    IServiceCollection Services { get; }
    IConfiguration Configuration { get; }
    string ContainerName { get; }
}
