/*
 * Options class that serves as its own IOptions value, so it can be injected either directly or as
 * IOptions.
 */
using Microsoft.Extensions.Options;

namespace DalviZa.Common.FileStoring;

public class FileStoringOptions: IOptions<FileStoringOptions>
{
    public FileStoringOptions Value => this;
    public FileStoringMode Mode { get; set; }
}
