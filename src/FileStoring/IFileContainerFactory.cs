namespace DalviZa.Common.FileStoring;
/// <summary>
/// Makes the container of a name over the provider registered for it.
/// </summary>
public interface IFileContainerFactory
{
    IFileContainer Create(string name);
}
