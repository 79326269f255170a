/*
 * Plain attachment record holding a code, a path, a relative path and a file name, with no
 * behavior. Code, Path and PreviewPath come from FileAttachmentDirectLinkTemp.
 */
namespace DalviZa.Common.UploadFile.Model;

public class FileAttachmentLite : FileAttachmentDirectLinkTemp
{
        /// <summary>
        /// 相对路径
        /// </summary>
        public string RelativePath { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// 缩略图预览路径
        /// </summary>
        public string PreviewMiniPath { get; set; }

}
