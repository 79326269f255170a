/*
 * Starts the registration of a storage container: the selector, the factory and the containers,
 * and a builder over the configuration section whose Use… call adds the container's provider.
 */
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace DalviZa.Common.FileStoring;

public static class FileStoringServiceCollectionExtensions
{
    /// <summary>
    /// The container of this name, read from the section of the same name; IFileContainer resolves
    /// to it.
    /// </summary>
    public static FileStoringBuilder AddFileStoring(this IServiceCollection services, string name)
    {
        AddFileStoringCore(services);
        services.TryAddTransient<IFileContainer>(sp => sp.GetRequiredService<IFileContainerFactory>().Create(name));
        return new FileStoringBuilder(services, Section(services, name), name);
    }

    /// <summary>
    /// The container of IFileContainer&lt;T&gt;, named typeof(T).Name, read from the given section.
    /// </summary>
    public static FileStoringBuilder AddFileStoring<T>(this IServiceCollection services, string configurationSectionName)
    {
        AddFileStoringCore(services);
        return new FileStoringBuilder(services, Section(services, configurationSectionName), typeof(T).Name);
    }

    private static IConfiguration Section(IServiceCollection services, string name) =>
        services.BuildServiceProvider().GetRequiredService<IConfiguration>().GetSection(name);

    private static void AddFileStoringCore(IServiceCollection services)
    {
        services.TryAddTransient<IFileProviderSelector, DefaultFileProviderSelector>();
        services.TryAddTransient<IFileContainerFactory, FileContainerFactory>();
        services.TryAddTransient(typeof(IFileContainer<>), typeof(FileContainer<>));
    }
}
