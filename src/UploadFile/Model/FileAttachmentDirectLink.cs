/*
 * Pairs an attachment code with a link for it.
 */
namespace DalviZa.Common.UploadFile.Model;

public class FileAttachmentDirectLink
{
        public string Code { get; set; }
        public string Link { get; set; }
}
