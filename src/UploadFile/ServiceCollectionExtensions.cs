/*
 * Registers upload services. It lifts the Kestrel and multipart form size limits, binds
 * FileUploadOptions from configuration, reads the bound SaveFileMode once at startup and wires up
 * the matching storage provider, then adds the file and image helpers. The non-generic overloads
 * register a single container under the name "FileUploadOptions". The generic overload does the
 * same for each container type, keyed by the section name, and binds
 * FileUploadOptions<TContainer>. Because the mode is read during registration, a later change to
 * it in configuration does not switch the provider until the app restarts.
 */
using DalviZa.Common.FileStoring;
using DalviZa.Common.FileStoring.FileSystem;
using DalviZa.Common.FileStoring.Minio;
using DalviZa.Common.FileStoring.Mongo;
using DalviZa.Common.FileStoring.OBS;
using DalviZa.Common.FileStoring.OSS;
using DalviZa.Common.UploadFile.Configuration;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace DalviZa.Common.UploadFile;

public static class ServiceCollectionExtensions
{
        /// <summary>
        /// 添加文件上传
        /// </summary>
        public static void AddUploadFile(this IServiceCollection services,IConfiguration configurationAction)
        {
          
                // Synchronous IO is enabled server-wide, so code that reads upload streams with
                // blocking Read calls, such as ToMemoryStream, does not throw on Kestrel.
                services.Configure<KestrelServerOptions>(options =>
                {
                        options.AllowSynchronousIO = true;
                       
                });
                // Both form limits are set to the maximum of their types, which leaves no
                // form-level cap on value length or multipart body size.
                services.Configure<FormOptions>(x =>
                {
                        x.ValueLengthLimit = int.MaxValue;
                        x.MultipartBodyLengthLimit = long.MaxValue;
                });
                services.Configure<FileUploadOptions>(configurationAction);
                // Get returns null when the section is missing or empty, so the next line throws
                // in that case.
                var uploadOptions = configurationAction.Get<FileUploadOptions>();
                var saveFileMode = uploadOptions.SaveFileMode;
                // An unmatched mode registers no storage at all, whereas the generic overload
                // falls back to OBS.
                switch (saveFileMode)
                {
                        case Model.SaveFileModeEnum.Local:
                                // nameof yields the string "FileUploadOptions", and that string
                                // becomes the storage container name for this registration.
                                services.AddFileStoring(nameof(FileUploadOptions)).UseFileSystem();
                                break;
                        case Model.SaveFileModeEnum.Mongo:
                                services.AddFileStoring(nameof(FileUploadOptions)).UseMongo();
                                break;
                        case Model.SaveFileModeEnum.Minio:
                                services.AddFileStoring(nameof(FileUploadOptions)).UseMinio();
                                break;
                        case Model.SaveFileModeEnum.OBS:
                                services.AddFileStoring(nameof(FileUploadOptions)).UseOBS();
                                break;
                        case Model.SaveFileModeEnum.OSS:
                                services.AddFileStoring(nameof(FileUploadOptions)).UseOSS();
                                break;
                }

                // TryAdd keeps any earlier registration of these interfaces, so calling
                // AddUploadFile twice does not add duplicates.
                services.TryAddTransient<IFileHelper, FileHelper>();
                services.TryAddSingleton<IImageHelper, ImageHelper>();
        }
        /// <summary>
        /// 添加文件上传
        /// </summary>
        public static void AddUploadFile(this IServiceCollection services, string configurationSectionName = "FileUploadOptions")
        {
                // A temporary service provider is built only to read IConfiguration. The section
                // it returns is then handed to the overload above.
                var configuration = services.BuildServiceProvider().GetService<IConfiguration>().GetSection(configurationSectionName);
                services.AddUploadFile(configuration);
           
        }
        /// <summary>
        /// Registers options, storage and IFileHelper&lt;TContainer&gt; for TContainer alone, and
        /// the shared IImageHelper.
        /// </summary>
        public static void AddUploadFile<TContainer>(this IServiceCollection services, string configurationSectionName = "FileUploadOptions" )
        {
                services.Configure<KestrelServerOptions>(options =>
                {
                        options.AllowSynchronousIO = true;
                });
                services.Configure<FormOptions>(x =>
                {
                        x.ValueLengthLimit = int.MaxValue;
                        x.MultipartBodyLengthLimit = long.MaxValue;
                });
                var configuration = services.BuildServiceProvider().GetService<IConfiguration>().GetSection(configurationSectionName);
                // FileUploadOptions<TContainer> is a distinct options type, so each container type
                // gets its own bound settings.
                services.Configure<FileUploadOptions<TContainer>>(configuration);
                var uploadOptions = configuration.Get<FileUploadOptions<TContainer>>();
                var saveFileMode = uploadOptions.SaveFileMode;
                switch (saveFileMode)
                {
                        case Model.SaveFileModeEnum.Local:
                                services.AddFileStoring<TContainer>(configurationSectionName).UseFileSystem();
                                break;
                        case Model.SaveFileModeEnum.Mongo:
                                services.AddFileStoring<TContainer>(configurationSectionName).UseMongo();
                                break;
                        case Model.SaveFileModeEnum.Minio:
                                services.AddFileStoring<TContainer>(configurationSectionName).UseMinio();
                                break;
                        case Model.SaveFileModeEnum.OSS:
                                services.AddFileStoring<TContainer>(configurationSectionName).UseOSS();
                                break;
                        // Any mode other than Local, Mongo, Minio and OSS selects OBS, including
                        // OBS itself and any value outside the listed cases.
                        default:
                                services.AddFileStoring<TContainer>(configurationSectionName).UseOBS();
                                break;
                }

                services.TryAddTransient<IFileHelper<TContainer>, FileHelper<TContainer>>();
                services.TryAddSingleton<IImageHelper, ImageHelper>();
        }
}
