/*
 * Stores, reads, replaces and links uploaded files: the bytes go in an IFileContainer, and a
 * FreeSql FileAttachment row is inserted when a database handle is given. Saving checks the module
 * name, then the file name's extension and the sniffed content type against the global or
 * per-module allow list, then the size. It then builds a code-based path, may write a compressed
 * image preview, stores the bytes and inserts the row. Reads look a row up by Code and map it to a
 * storing name with GetStoringName, which adds GroupName in front in Minio mode. Direct links use
 * PreviewPath first, or else DirectLinkHost joined with the storing name.
 */
using FreeSql;
using DalviZa.Common.FileSignatures;
using DalviZa.Common.FileStoring;
using DalviZa.Common.UploadFile.Configuration;
using DalviZa.Common.UploadFile.Model;
using DalviZa.Platform.Extensions;
using DalviZa.Platform.Result;
using DalviZa.Platform.Utils;
using DalviZa.Platform.Utils.Helper;
using Minio.ApiEndpoints;
using Myrmec;
using OpenMcdf;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DalviZa.Common.UploadFile
{
    /// <summary>
    /// Shared upload and download logic; every public member is virtual or plain, so a derived
    /// helper only supplies the constructor arguments or overrides single steps.
    /// </summary>
    public abstract class FileHelperBase
    {
        /// <summary>
        /// Allow lists, size limits, storage mode, folder format and link host that drive
        /// validation and path building.
        /// </summary>
        protected readonly FileUploadOptions _options;
        /// <summary>
        /// Holds the actual bytes, addressed by the storing name from GetStoringName or, for
        /// previews, by PreviewPath.
        /// </summary>
        protected readonly IFileContainer _fileContainer;
        private readonly IImageHelper _imageHelper;
        /// <summary>
        /// A module equal to this name, ignoring case, always uses the global type list and
        /// UploadLimit, even when module options are enabled.
        /// </summary>
        public const string DefaultFileModuleName = "common";

        protected FileHelperBase(FileUploadOptions options, IFileContainer fileContainer,IImageHelper imageHelper)
        {
            _fileContainer = fileContainer;
            _options = options;
            _imageHelper = imageHelper;
        }

        public virtual async Task<byte[]> GetFileByteByVMAsync(FileAttachment vm)
        {
            return await this.GetBytes(vm);
        }

        public virtual async Task<byte[]> GetPreviewImage(FileAttachment vm)
        {
            return await this.GetPreviewBytes(vm);
        }

        /// <summary>
        /// Asks the server at PreviewPath for a copy scaled by percentage, so the default of 50
        /// appends "?x-image-process=image/resize,p_50". A non-success status gives null, not an
        /// exception.
        /// </summary>
        public virtual async Task<byte[]> GetOBSMiniFileAsync(FileAttachment vm, int proportion = 50)
        {
            //等比例缩小

            using var http = new System.Net.Http.HttpClient();
            //使用HTTP GET请求web图片，将返回的内容转化为结果子流
            using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, vm.PreviewPath + $"?x-image-process=image/resize,p_{proportion}");
            using var response = await http.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                using (var stream = await response.Content.ReadAsStreamAsync())
                {
                    if(stream != null)
                        return await this.GetAllBytesAsync(stream);
                }
            }
            return null;
        }
        /// <summary>
        /// FirstAsync yields null when no row has the code, and callers below test for that.
        /// </summary>
        public virtual async Task<FileAttachment> GetVMByCodeAsync(IFreeSql fsql, string code)
        {
            return await fsql.Select< FileAttachment>()
                .Where(a => a.Code == code).FirstAsync();
        }
        public virtual async Task<List<FileAttachment>> GetVMByCodesAsync(IFreeSql fsql, string[] codes)
        {
            return await fsql.Select<FileAttachment>()
                .Where(a => codes.Contains(a.Code)).ToListAsync();
        }
        /// <summary>
        /// 通过文件编码集合，获取文件信息
        /// </summary>
        /// <param name="fsql"></param>
        /// <param name="codes"></param>
        /// <returns></returns>
        public virtual async Task<List<FileAttachmentLite>> GetInfoByCodesAsync(IFreeSql fsql, string[] codes)
        {
            // ToListAsync<FileAttachmentLite> fills the lighter type from the same columns, so no
            // second query is needed for the links.
            var list = await fsql.Select<FileAttachment>()
                .Where(a => codes.Contains(a.Code)).ToListAsync<FileAttachmentLite>();

            foreach (var item in list)
            {
                // Both preview fields get the same direct link, and an empty string instead of
                // null when no link can be built (no PreviewPath and no DirectLinkHost).
                item.PreviewMiniPath = GetDirectLink(item) == null ? "" : GetDirectLink(item).Link;
                item.PreviewPath = GetDirectLink(item) == null ? "" : GetDirectLink(item).Link;
            }


            return list;
        }
        /// <summary>
        /// 通过文件编码集合，获取物理文件位置
        /// </summary>
        /// <param name="fsql"></param>
        /// <param name="codes"></param>
        /// <returns></returns>
        public virtual async Task<List<string>> GetFilePathByCodesAsync(IFreeSql fsql, string[] codes)
        {
            var sources = await fsql.Select<FileAttachment>().Where(a => codes.Contains(a.Code)).ToListAsync();

            var list = new List<string>();
            foreach (var item in sources)
            {
                // Only Minio rows that also have a GroupName get the "group/path" form; any other
                // row yields its bare Path.
                if (item.SaveFileMode!=null&& item.SaveFileMode==SaveFileModeEnum.Minio &&  item.GroupName != null)
                {
                    list.Add(item.GroupName+"/"+item.Path);
                }
                else
                {
                    list.Add(item.Path);
                }
                

            }

            if (list.Any())
            {
                return list;
            }
            else
            {
                return new List<string>();
            }
        }
        /// <summary>
        /// Null means either no row with the code or no stored bytes under its storing name.
        /// </summary>
        public virtual async Task<byte[]> GetFileByteByCodeAsync(IFreeSql fsql, string code)
        {
            byte[] data = null;
            var source = await fsql.Select<FileAttachment>()
                .Where(a => a.Code == code).FirstAsync();

            if (source != null)
            {
                data = await this.GetBytes(source);
            }
            return data;
        }

        public virtual async Task<Stream> GetStreamOrNullByCodeAsync(IFreeSql fsql, string code)
        {
            var source = await fsql.Select<FileAttachment>()
                .Where(a => a.Code == code).FirstAsync();

            if (source != null)
            {
                return await GetStreamOrNullAsync(source);
            }

            return null;
        }

        /// <summary>
        /// Forwards the byte range to the container, for partial reads of large files.
        /// </summary>
        public virtual async Task<Stream> GetStreamOrNullByCodeAsync(IFreeSql fsql, string code, long offset, long length)
        {
            var source = await fsql.Select<FileAttachment>()
                .Where(a => a.Code == code).FirstAsync();

            if (source != null)
            {
                return await GetStreamOrNullAsync(source, offset, length);
            }

            return null;
        }


        /// <summary>
        /// Each check returns a failed result with its own message, and nothing is stored until all
        /// four pass. The content check must follow the name check, and the size check reads
        /// fileData.Length, so the stream has to be seekable.
        /// </summary>
        public virtual async Task<IResultModel<FileAttachment>> SaveFileAsync(Stream fileData, IFreeSql fsql, string fileName, string module = DefaultFileModuleName, string groupName = null, bool compressImage = true)
        {
            if (module.IsNull())
            {
                return ResultModel.Failed<FileAttachment>("请传入模块参数");
            }
            // Rejects names such as "..", "a/b" or "a\b", which would otherwise escape the module
            // folder in the path built below.
            if (!IsValidPathSegment(module))
            {
                return ResultModel.Failed<FileAttachment>("模块参数不正确");
            }
            var nameCheck = CheckFileType(_options, fileName, module);
            if (!nameCheck.Item1)
            {
                return ResultModel.Failed<FileAttachment>(nameCheck.Item2);
            }
            // Sniffing reads the stream and leaves Position at 0, so the later detection and save
            // still see the whole file.
            var contentCheck = CheckFileType(_options, fileData, module);
            if (!contentCheck.Item1)
            {
                return ResultModel.Failed<FileAttachment>(contentCheck.Item2);
            }
            var sizeCheck = CheckFileSize(_options, module, fileData.Length);
            if (!sizeCheck.Item1)
            {
                return ResultModel.Failed<FileAttachment>(sizeCheck.Item2);
            }
            var ext = GetExt(fileName);
            var vm = new FileAttachment()
            {
                FileName = fileName,
                FileExt = ext,
                Length = fileData.Length,
                UploadTime = DateTime.Now,
                Code = Guid.NewGuid().ToNoSplitString()
            };

            // Lower-casing happens only after the checks, which compare module names ignoring
            // case, so the folder or bucket name is always lower case.
            module = module.ToLower();

            //如果是保存到minio，则保存的目录结构和非minio不一样，minio传入的类型即是bucket(文件夹)，如果是非minio则会形成二级目录
            if (_options.SaveFileMode == SaveFileModeEnum.Minio)
            {
                //将模块设置为桶组
                vm.GroupName = module;
                //不包含组名
                vm.Path = $"{DateTime.Now.ToString(_options.TimeFolderFormat)}/{vm.Code}.{vm.FileExt}";
            }
            else
            {
                // Non-Minio example: module "avatar" and a png upload give "avatar/<time
                // folder>/<code>.png", with the preview under "avatar/<time
                // folder>/preview/<code>.png".
                vm.Path = $"{module}/{DateTime.Now.ToString(_options.TimeFolderFormat)}/{vm.Code}.{vm.FileExt}";
                vm.PreviewPath = $"{module}/{DateTime.Now.ToString(_options.TimeFolderFormat)}/preview/{vm.Code}.{vm.FileExt}";
                if (_options.UseAbsolutePath)
                {
                    vm.Path = Path.Combine(_options.UploadDir, vm.Path);
                    vm.PreviewPath = Path.Combine(_options.UploadDir, vm.PreviewPath);
                }
            }

            //保存所用的方式
            vm.SaveFileMode = _options.SaveFileMode;

            // In non-Minio modes PreviewPath is already set, so it stays as is. In Minio mode it
            // is null here and becomes DirectLinkHost + "/" + group/path, or null when no host is
            // configured.
            vm.PreviewPath = this.GetDirectLink(vm);

            var storeName = GetStoringName(vm);
            // An image also gets a compressed copy at PreviewPath, which is a storing name in every
            // mode but Minio's, where it is a link. The original is then stored from its first byte.
            if (_options.UsePreviewImage && compressImage && _options.SaveFileMode != SaveFileModeEnum.Minio && Image.DetectFormat(fileData) != null)
            {
                // Format detection may have advanced the stream, so it is rewound before
                // compression and again before the original is saved.
                fileData.Position = 0;
                using var preview = _imageHelper.ImageCompress(fileData, _options.Quality);
                if (preview != null)
                {
                    await _fileContainer.SaveAsync(vm.PreviewPath, preview);
                }
                fileData.Position = 0;
            }
            await _fileContainer.SaveAsync(storeName, fileData);
            // Without a database handle the bytes are stored but no row is written and Id stays
            // unset, so later lookups by Code will not find the file.
            if (fsql != null)
            {
                vm.Id = IdWorker.NextId();
                await fsql.Insert<FileAttachment>(vm).ExecuteAffrowsAsync();
            }
            return ResultModel.Success(vm);
        }

        /// <summary>
        /// The image is decoded, resized by ImageSharpHelper, re-encoded as JPEG and saved through
        /// SaveFileAsync. Compression stays on by default there, so a preview may also be written.
        /// </summary>
        public virtual async Task<IResultModel<FileAttachment>> SaveImageAsync(Stream fileStream, IFreeSql fsql, string fileName, string module = DefaultFileModuleName, string groupName = null, int? width = null, int? height = null)
        {
            //防止文件读取后文件位置在文件末尾导致读取数据失败
            fileStream.Seek(0, SeekOrigin.Begin);
            using var image =await Image.LoadAsync(fileStream);
            if (image == null)
            {
                return ResultModel.Failed<FileAttachment>("未获取到上传文件");
            }
            ImageSharpHelper.ResizeImage(image, width, height);

            var memory = new MemoryStream();
            await image.SaveAsync(memory, new JpegEncoder());

            // The caller's stream is disposed here, so it must not be used after this call.
            fileStream?.Dispose();
            memory.Position = 0;
            // Every dot is removed before ".jpg" is added, so "photo.png" is stored with the name
            // "photopng.jpg" and the extension "jpg".
            return await SaveFileAsync(memory, fsql, fileName.Replace(".", "") + ".jpg", module, groupName);
        }

        /// <summary>
        /// 删除文件
        /// </summary>
        /// <param name="fsql"></param>
        /// <param name="code"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public virtual async Task<IResultModel> RemoveFileAsync(IFreeSql fsql, string code, string userId)
        {
            // Only the stored object under the row's storing name is deleted; the FileAttachment
            // row itself is not changed here.
            var oldFile = await fsql.Select<FileAttachment>()
                .Where(a => a.Code == code).FirstAsync();
            if (oldFile == null)
            {
                return ResultModel.Failed($"找不到文件上传记录");
            }
            var oldStoringName = GetStoringName(oldFile);
            // A false result from the container is reported as a missing file.
            if (!await _fileContainer.DeleteAsync(oldStoringName))
            {
                return ResultModel.Failed($"文件不存在");
            }
            return ResultModel.Success($"删除成功");



        }


        public virtual async Task<Stream> GetStreamOrNullAsync(FileAttachment model)
        {
            var name =  GetStoringName(model);

             return await _fileContainer.GetOrNullAsync(name);
        }

        public virtual async Task<Stream> GetStreamOrNullAsync(FileAttachment model,long offset,long length)
        {
            var name = GetStoringName(model);

             return await _fileContainer.GetOrNullAsync(name, offset, length);
        }




        /// <summary>
        /// Reads the original at its storing name; null when the container has nothing there.
        /// </summary>
        private async Task<byte[]> GetBytes(FileAttachment model)
        {
            byte[] data = null;
            var name =  this.GetStoringName(model);

            var fileStream = await _fileContainer.GetOrNullAsync(name);
            if (fileStream != null)
            {
                data = await this.GetAllBytesAsync(fileStream);
            }

            return data;
        }

        private async Task<byte[]> GetPreviewBytes(FileAttachment model)
        {
            byte[] data = null;

            // PreviewPath is used directly as the container name, which matches the compressed
            // copy written by SaveFileAsync in non-Minio modes.
            var fileStream = await _fileContainer.GetOrNullAsync(model.PreviewPath);
            if (fileStream != null)
            {
                data = await this.GetAllBytesAsync(fileStream);
            }

            return data;
        }
        /// <summary>
        /// Takes ownership of the stream and disposes it. A seekable stream is rewound to 0 first,
        /// so the whole content is returned whatever its position.
        /// </summary>
        private async Task<byte[]> GetAllBytesAsync(Stream stream, System.Threading.CancellationToken cancellationToken = default)
        {
            using (var memoryStream = new MemoryStream())
            {
                if (stream.CanSeek)
                {
                    stream.Position = 0;
                    await stream.CopyToAsync(memoryStream, 81920, cancellationToken);
                }
                else
                {
                    // A non-seekable stream is copied from its current position with synchronous
                    // reads in 8192-byte chunks, and the cancellation token is not used on this
                    // path.
                    byte[] buffer = new byte[8192];
                    int count = 0;
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        memoryStream.Write(buffer, 0, count);
                    }
                }
                stream.Dispose();
                return memoryStream.ToArray();
            }
        }
        private string GetStoringName(FileAttachment model)
        {
           // Minio example: GroupName "avatar" and Path "<time folder>/<code>.png" give
           // "avatar/<time folder>/<code>.png", since the group acts as the bucket.
           if(model.SaveFileMode==SaveFileModeEnum.Minio)
            {
                return model.GroupName + "/" + model.Path;
            }

            return model.Path;
        }
        /// <summary>
        /// Same rule as the FileAttachment overload, for the link projection type.
        /// </summary>
        private string GetStoringName(FileAttachmentDirectLinkTemp model)
        {
            if (model.SaveFileMode == SaveFileModeEnum.Minio)
            {
                return model.GroupName + "/" + model.Path;
            }

            return model.Path;
        }

        /// <summary>
        /// Passes when any allowed type appears among the sniffed extensions. An unknown signature
        /// fails with the global TypeWrongMsg, while a known but disallowed one gets the module's
        /// message.
        /// </summary>
        protected (bool, string) CheckFileType(FileUploadOptions options, Stream stream, string module)
        {
            var extensions = GetFileExtension(stream);
            if (!extensions.Any())
            {
                return (false, options.TypeWrongMsg);
            }

            if (GetFileTypeList(options, module).Item1.Any(a => extensions.Contains(a)))
            {
                //包含，则不报错
                return (true, string.Empty);
            }
            else
            {
                return (false, GetFileTypeList(options, module).Item2);
            }
        }
        /// <summary>
        /// All three signature tables are loaded on every call, so types from any of them can be
        /// recognized.
        /// </summary>
        private List<string> GetFileExtension(Stream stream)
        {
            //本文引用 Myrmec 类库

            var sniffer = new Sniffer();
            sniffer.Populate(FileTypes.CommonFileTypes);
            sniffer.Populate(FileTypes.Unfrequent);//这些类型不常用（微软的WPS、99 Byte Invoice这些类型）OfficeExtra.Extra
            sniffer.Populate(FileTypesExtra.Extra);//这些类型不常用（微软的WPS、 99 Byte Invoice这些类型）


            //读取收到的文件的全部字节
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, bytes.Length);
            stream.Position = 0;

            return sniffer.Match(bytes, false);
        }
        /// <summary>
        /// Compares the name's extension with the allow list ignoring case, so "a.PNG" passes when
        /// "png" is listed.
        /// </summary>
        protected (bool, string) CheckFileType(FileUploadOptions options, string fileName, string module)
        {

            var extension = GetExt(fileName);
            // Empty only for an empty name or one ending in a dot; a name with no dot yields the
            // whole name as its extension.
            if (string.IsNullOrEmpty(extension))
            {
                return (false, options.TypeWrongMsg);
            }
            if (GetFileTypeList(options, module).Item1.Any(a => string.Equals(extension, a, StringComparison.OrdinalIgnoreCase)))
            {
                //包含，则不报错
                return (true, string.Empty);

            }
            else
            {
                return (false, GetFileTypeList(options, module).Item2);
            }
        }

        /// <summary>
        /// Unlike CheckFileType, these overloads ignore modules and use only the global
        /// FileTypeList.
        /// </summary>
        protected bool ChedckFileType(FileUploadOptions options, string fileName)
        {

            var extension = GetExt(fileName);
            if (string.IsNullOrEmpty(extension))
            {
                return false;
            }
            return options.FileTypeList.Any(a => string.Equals(extension, a, StringComparison.OrdinalIgnoreCase));
        }

        protected bool ChedckFileType(FileUploadOptions options, Stream stream)
        {
            FileFormatInspector inspector = new();

            // Uses a different signature library from the upload path and accepts only the one
            // format it reports; an unrecognized stream fails.
            var format = inspector.DetermineFileFormat(stream);
            if (format == null)
                return false;
            return options.FileTypeList.Any(a => string.Equals(format.Extension, a, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The module's type list replaces the global one only if it is non-empty, and its message
        /// replaces the global message separately, so a module can change just the message.
        /// </summary>
        protected (List<string>, string) GetFileTypeList(FileUploadOptions options, string module)
        {
            var fileTypeList = options.FileTypeList;
            var typeWrongMsg = options.TypeWrongMsg ;
            if (options.EnableModuleOptions && !module.EqualsIgnoreCase(DefaultFileModuleName))
            {
               var  theModule = options.Modules.Where(a => a.Name.EqualsIgnoreCase(module)).FirstOrDefault();
                if(theModule != null &&  theModule.FileTypeList !=null  && theModule.FileTypeList.Count > 0)
                {
                    fileTypeList = theModule.FileTypeList;
                }

                if(theModule != null && theModule.TypeWrongMsg.NotNull())
                {
                    typeWrongMsg = theModule.TypeWrongMsg;
                }
            }

            return (fileTypeList, typeWrongMsg);

        }
        private static bool IsValidPathSegment(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name == "." || name == "..")
            {
                return false;
            }
            // Besides invalid file name characters, both slash kinds are rejected on every
            // platform, so the value stays a single folder or bucket name.
            return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name.IndexOfAny(new[] { '/', '\\' }) < 0;
        }
        protected string GetExt(string fileName)
        {
            var ext = string.Empty;
            if (!string.IsNullOrEmpty(fileName))
            {
                //按.分离出扩展名
                var index = fileName.LastIndexOf('.');
                // When there is no dot, LastIndexOf gives -1 and Substring(0) returns the whole
                // name, e.g. "README" gives "README".
                ext = fileName.Substring(index + 1);
            }

            return ext;
        }
        private (bool, string) CheckFileSize(FileUploadOptions options, string module, long length)
        {
            // UploadLimit and a module's Limit are byte counts, and a module Limit replaces the
            // global one whether it is larger or smaller.
            int size = options.UploadLimit;

            if (options.EnableModuleOptions && !module.EqualsIgnoreCase(DefaultFileModuleName))
            {
                var  theModule = options.Modules.Where(a => a.Name.EqualsIgnoreCase(module)).FirstOrDefault();
                if (theModule != null)
                {
                    if(theModule.Limit.HasValue)
                    {
                        size = theModule.Limit.Value;
                    }
                   
                }
            }

            if (length > size)
            {
                // Integer division makes the message whole megabytes, so 10485760 shows 10MB while
                // a 500000-byte limit shows 0MB.
                var msg = $"文件大小超出限制，文件大小限制为{size / 1024 / 1024}MB";
                return (false, msg);
            }
            else
                return (true, string.Empty);
        }


        /// <summary>
        /// Replaces the content of an existing, non-deleted file in place and keeps its Code, Path,
        /// FileName and FileExt, so links stay valid. Only UploadTime and Length change.
        /// </summary>
        public virtual async Task<IResultModel<FileAttachment>> OverwriteFileAsync(Stream fileData, IFreeSql fsql, string fileName, string oldCode, bool isBackup = false, string backupGroupName = "backups")
        {
            //新文件的存储路径（存储地址可能会和原先不一致，需要传递新文件地址）
            var newStoringName = "";
            //source最终需要返回给前端数据
            var source = await fsql.Select<FileAttachment>().Where(x => x.IsDeleted == false && x.Code.Equals(oldCode)).FirstAsync();
            if (source == null)
            {
                return ResultModel.Failed<FileAttachment>("替换失败：未找到原文件信息");
            }
            // This uses the global type list only, not the module the file was first saved under.
            if (!ChedckFileType(_options, fileName) || !ChedckFileType(_options, fileData))
            {
                return ResultModel.Failed<FileAttachment>($"不支持该文件类型上传");
            }
            if (isBackup && !IsValidPathSegment(backupGroupName))
            {
                return ResultModel.Failed<FileAttachment>("备份目录参数不正确");
            }

            //对UploadFile文件夹做备份，备份文件命名规则【文件编码/时间】
            using var oldStream = await GetStreamOrNullByCodeAsync(fsql, oldCode);
            if (oldStream != null)
            {

                if (isBackup)
                {
                    var vm = new FileAttachment();
                    if(_options.SaveFileMode == SaveFileModeEnum.Minio)
                    {
                        vm.GroupName = backupGroupName;
                        // Minio example: the backup goes to bucket "backups" as
                        // "<oldCode>/<yyyyMMddHHmmss>.<old ext>". Other modes put "backups/" in
                        // front of the same path, so each overwrite keeps its own timestamped
                        // copy.
                        vm.Path = $"{oldCode}/{DateTime.Now.ToString("yyyyMMddHHmmss")}.{source.FileExt}";
                    }
                    else
                    {
                        vm.Path = $"{backupGroupName}/{oldCode}/{DateTime.Now.ToString("yyyyMMddHHmmss")}.{source.FileExt}";
                    }
                    vm.SaveFileMode = _options.SaveFileMode;
                    var storeName = GetStoringName(vm);
                    await _fileContainer.SaveAsync(storeName, oldStream);
                }

            }
            else
            {
                return ResultModel.Failed<FileAttachment>("替换失败：未找到原文件");
            }

            //获取新文件的存储名字
            newStoringName = GetStoringName(source);

            //更新上传时间和文件大小
          
            source.UploadTime = DateTime.Now;
            source.Length = fileData.Length;
          
          
            // The new bytes go under the old storing name, so a new file with another extension is
            // still stored under the old extension.
            await _fileContainer.SaveAsync(newStoringName, fileData, overrideExisting: true);
            if(fsql != null)
            {
                await fsql.Update<FileAttachment>().SetSource(source).ExecuteAffrowsAsync();

            }


            return ResultModel.Success(source);


        }

        /// <summary>
        /// Rows that give no link are skipped, so the result can be shorter than codes or empty,
        /// and it still succeeds.
        /// </summary>
        public virtual async Task<IResultModel<List<FileAttachmentDirectLink>>> GetDirectLinkAsync(IFreeSql fsql, List<string> codes)
        {
            var files = await fsql.Select<FileAttachment>().Where(a => codes.Contains(a.Code))
                .ToListAsync<FileAttachmentDirectLinkTemp>();

            var list = new List<FileAttachmentDirectLink>();
            if (files != null && files.Count > 0)
            {
                foreach (var item in files)
                {
                    var source = this.GetDirectLink(item);
                    if (source != null)
                        list.Add(source);
                }
            }


            return ResultModel.Success(list);
        }
        /// <summary>
        /// Null both when the code has no row and when the row has no PreviewPath and no host is
        /// configured.
        /// </summary>
        public async Task<string> GetDirectLinkAsync(IFreeSql fsql, string code)
        {
            var files = await fsql.Select<FileAttachment>().Where(a => a.Code == code)
                .FirstAsync<FileAttachmentDirectLinkTemp>();
            if (files != null)
            {
                var source = this.GetDirectLink(files);
                if (source != null && source.Link != null)
                    return source.Link;
                return null;
            }


            return null;
        }
        /// <summary>
        /// PreviewPath always wins, because it holds either a link or a preview storing name.
        /// Otherwise, for example, "&lt;host&gt;" with storing name "avatar/x.png" gives
        /// "&lt;host&gt;/avatar/x.png", and no host gives null.
        /// </summary>
        private FileAttachmentDirectLink GetDirectLink(FileAttachmentDirectLinkTemp file)
        {
            //PreviewPath存储的是直链地址
            if (file.PreviewPath.NotNull())
            {
                return new FileAttachmentDirectLink() { Code = file.Code, Link = file.PreviewPath };
            }

            var source = new FileAttachmentDirectLink()
            {
                Code = file.Code,
                Link = _options.DirectLinkHost.NotNull() ? _options.DirectLinkHost + "/" + GetStoringName(file) : null
            };

            if (source.Link.NotNull())
                return source;
            else
                return null;
        }

        /// <summary>
        /// Copies the fields into the link projection so one rule serves both FileAttachment and
        /// query results; a null record gives null.
        /// </summary>
        public string GetDirectLink(FileAttachment vm)
        {
            if (vm == null)
                return null;

            var file = new FileAttachmentDirectLinkTemp()
            {
                Code = vm.Code,
                Path = vm.Path,
                SaveFileMode = vm.SaveFileMode,
                GroupName = vm.GroupName,
                PreviewPath= vm.PreviewPath,
            };

            var source = GetDirectLink(file);
            if (source != null && source.Link != null)
                return source.Link;
            return null;
        }

    }
}
