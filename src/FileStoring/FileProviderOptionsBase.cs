/*
 * Abstract base for provider option classes, giving each one a ContainerName to bind.
 */
namespace DalviZa.Common.FileStoring;

public abstract class FileProviderOptionsBase
{
    public string ContainerName { get; set; }
    protected FileProviderOptionsBase()
    {

    }
}
