/*
 * Settings bound from the upload configuration section: storage mode, local directory, size and
 * type limits, chunk size, image quality, per-module overrides and preview settings. The generic
 * FileUploadOptions<T> adds no members. As a distinct type, it gets its own options registration
 * for each container type. The comma-separated type strings are turned into lists on each read
 * rather than being stored.
 */
using DalviZa.Common.UploadFile.Model;

namespace DalviZa.Common.UploadFile.Configuration;

public class FileUploadOptions<T> : FileUploadOptions
{

}

public class FileUploadOptions
{
        public SaveFileModeEnum SaveFileMode { get; set; }
        public string UploadDir { get; set; }
        public bool UseAbsolutePath { get; set; } = false;
        public int UploadLimit { get; set; }
        /// <summary>
        /// 5 * 1024 * 1024 = 5,242,880 bytes, a 5 MB default chunk.
        /// </summary>
        public int ChunkSize { get; set; }=5 * 1024* 1024;
        public string FileType { get; set; } = null;
        /// <summary>
        /// A .NET date format string; "yyyyMM" yields a six-digit year-and-month folder name.
        /// </summary>
        public string TimeFolderFormat { get; set; } = "yyyyMM";
        /// <summary>
        /// 转换为列表
        /// </summary>
        /// <returns></returns>
        public List<string> FileTypeList => FileType?.Split(',').Where(a => a != null).ToList() ?? new List<string>();
        /// <summary>
        /// 模块设置 单独对每个模块设置类型和大小限制
        /// </summary>
        public List<ModuleOptions> Modules { get; set; } = new List<ModuleOptions>();
        /// <summary>
        /// 类型错误提示信息
        /// </summary>
        public string TypeWrongMsg { get; set; } = "不支持该类型文件上传";
        /// <summary>
        /// 已废弃
        /// </summary>
        [Obsolete] public bool MinioWithSSL { get; set; } = false;
        /// <summary>
        /// 已废弃
        /// </summary>
        [Obsolete]
        public string MinioEndpoint { get; set; }
        /// <summary>
        /// 已废弃
        /// </summary>
        [Obsolete]
        public string MinioAccessKey { get; set; }
        /// <summary>
        /// 已废弃
        /// </summary>
        [Obsolete]
        public string MinioSecretKey { get; set; }
        /// <summary>
        /// 图片质量压缩
        /// </summary>
        public int Quality { get; set; }
        /// <summary>
        /// 扩展模块配置
        /// </summary>
        public bool EnableModuleOptions { get; set; }
        /// <summary>
        /// 图片转pdf预览文件
        /// </summary>
        public PreviewOptions PreviewOptions { get; set; } = new PreviewOptions();
        public string DirectLinkHost { get; set; }
        public bool UsePreviewImage { get; set; }
}
/// <summary>
/// 预览设置
/// </summary>
public class PreviewOptions
{
        public string DomainName { get; set; }
        /// <summary>
        /// 图片预览的压缩比例
        /// </summary>
        public int Proportion { get; set; }
}
public class ModuleOptions
{
        /// <summary>
        /// 模块名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 大小限制 kb
        /// </summary>
        public int? Limit { get; set; }
        public string FileType { get; set; }
        /// <summary>
        /// Same parsing as FileUploadOptions.FileTypeList: no trimming, empty entries kept, and an
        /// empty list when FileType is null.
        /// </summary>
        public List<string> FileTypeList => FileType?.Split(',').Where(a => a != null).ToList() ?? new List<string>();
        public string TypeWrongMsg { get; set; } = "不支持该文件类型上传";
}
