/*
 * The FreeSql entity of an uploaded file: its code, name, type, size, where it is stored and how,
 * and its preview path or direct link.
 */
namespace DalviZa.Common.UploadFile.Model;

public class FileAttachment
{
        public long Id { get; set; }
        /// <summary>
        /// 附件唯一标识代码
        /// </summary>
        public string Code { get; set; }
        public string FileName { get; set; }
        public string FileExt { get; set; }
        public long Length { get; set; }
        public DateTime UploadTime { get; set; }
        /// <summary>
        /// 文件路径
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        /// 预览路径或直链地址
        /// </summary>
        public string PreviewPath { get; set; }
        /// <summary>
        /// 存储容器（Minio 的桶）
        /// </summary>
        public string GroupName { get; set; }
        public SaveFileModeEnum? SaveFileMode { get; set; }
        public bool IsDeleted { get; set; }
}
