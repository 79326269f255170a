/*
 * Resolves a container name to the IFileProvider that serves it.
 */
namespace DalviZa.Common.FileStoring;
public interface IFileProviderSelector
{
    IFileProvider Get(string containerName);
}
