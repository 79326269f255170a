/*
 * Two file helpers, generic and non-generic, that add no members: each passes the current upload
 * options, its file container and an image helper to FileHelperBase.
 */
using DalviZa.Common.FileStoring;
using DalviZa.Common.UploadFile.Configuration;
using Microsoft.Extensions.Options;

namespace DalviZa.Common.UploadFile
{
    /// <summary>
    /// CurrentValue is read once at construction, so later option changes don't reach an existing
    /// instance.
    /// </summary>
    public class FileHelper<T>(IOptionsMonitor<FileUploadOptions<T>> options, IFileContainer<T> provider, IImageHelper imageHelper) :
        FileHelperBase(options.CurrentValue, provider, imageHelper), IFileHelper<T>;

    public class FileHelper(IOptionsMonitor<FileUploadOptions> options, IFileContainer provider, IImageHelper imageHelper) :
        FileHelperBase(options.CurrentValue, provider, imageHelper), IFileHelper
    {
    }
}
