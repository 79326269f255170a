/*
 * Carries an attachment's code, stored path, storage mode, container group and preview path. Every
 * string starts as null and the mode is nullable, so any field that is never set stays null rather
 * than empty.
 */
namespace DalviZa.Common.UploadFile.Model;

public class FileAttachmentDirectLinkTemp
{
        /// <summary>
        /// 附件唯一标识代码
        /// </summary>
        public string Code { get; set; } = null;
        /// <summary>
        /// 文件路径
        /// </summary>
        public string Path { get; set; } = null;
        /// <summary>
        /// 存储方式
        /// </summary>
        public SaveFileModeEnum? SaveFileMode { get; set; }
        /// <summary>
        /// 存储容器
        /// </summary>
        public string GroupName { get; set; } = null;
        /// <summary>
        /// 预览路径
        /// </summary>
        public string PreviewPath { get; set; } = null;
}
