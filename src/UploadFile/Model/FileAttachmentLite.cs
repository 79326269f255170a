/*
 * Plain attachment record holding a code, a path, a relative path and a file name, with no
 * behavior.
 */
namespace DalviZa.Common.UploadFile.Model;

public class FileAttachmentLite
{
        public string Code { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// 相对路径
        /// </summary>
        public string RelativePath { get; set; }
        public string FileName { get; set; }

}
