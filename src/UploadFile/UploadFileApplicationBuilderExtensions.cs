/*
 * Serves files under the configured UploadDir at the /uploads request path, reading
 * FileUploadOptions once when the pipeline is built. For example, a file at UploadDir/img/a.png is
 * served as /uploads/img/a.png. PhysicalFileProvider needs UploadDir to be an absolute path to an
 * existing directory.
 */
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using DalviZa.Common.UploadFile.Configuration;

namespace DalviZa.Common.UploadFile;

public static class UploadFileApplicationBuilderExtensions
{
        public static IApplicationBuilder UseUploadStaticFiles(this IApplicationBuilder app)

        {
                var uploadFileOptions = app.ApplicationServices.GetRequiredService<IOptions<FileUploadOptions>>().Value;                    
                app.UseStaticFiles(new StaticFileOptions
                {
                        // 物理路径映射逻辑路径
                        FileProvider = new PhysicalFileProvider(uploadFileOptions.UploadDir),
                        RequestPath = "/uploads"
                });
                return app;
        }
}
