/*
 * Empty marker type whose short name, "DefaultFileContainer", is the fallback container name in
 * FileStoringBuilder.
 */
namespace DalviZa.Common.FileStoring;

public class DefaultFileContainer
{

}
