/*
 * Declares the upload helper for reading attachment bytes, previews and streams, saving,
 * overwriting, removing and linking files. Methods that look up records take an IFreeSql per call
 * rather than holding one, so the caller chooses the database. IFileHelper<T> adds no members of
 * its own.
 */
using DalviZa.Common.FileStoring;
using DalviZa.Common.UploadFile.Model;
using DalviZa.Platform.Result;
using Microsoft.AspNetCore.Http;

namespace DalviZa.Common.UploadFile;

public interface IFileHelper
{
    Task<byte[]> GetFileByteByVMAsync(FileAttachment vm);
    Task<byte[]> GetPreviewImage(FileAttachment vm);
    /// <summary>
    /// proportion defaults to 50 when the caller passes none.
    /// </summary>
    Task<byte[]> GetOBSMiniFileAsync(FileAttachment vm, int proportion = 50);
    /// <summary>
    /// The result is nullable, so a code with no matching record can come back as null; the plural
    /// form returns a list instead.
    /// </summary>
    Task<FileAttachment?> GetVMByCodeAsync(IFreeSql fsql, string code);
    Task<List<FileAttachment>> GetVMByCodesAsync(IFreeSql fsql, string[] codes);
    Task<List<FileAttachmentLite>> GetInfoByCodesAsync(IFreeSql fsql, string[] codes);
    Task<List<string>> GetFilePathByCodesAsync(IFreeSql fsql, string[] codes);
    Task<byte[]?> GetFileByteByCodeAsync(IFreeSql fsql, string code);
    Task<Stream?> GetStreamOrNullByCodeAsync(IFreeSql fsql, string code);
    /// <summary>
    /// offset and length are long values, so ranges can start past the int limit in large files.
    /// </summary>
    Task<Stream?> GetStreamOrNullByCodeAsync(IFreeSql fsql, string code, long offset, long length);
    Task<Stream?> GetStreamOrNullAsync(FileAttachment model);
    Task<Stream?> GetStreamOrNullAsync(FileAttachment model, long offset, long length);

    /// <summary>
    /// groupName defaults to null and compressImage to true, so a caller that omits the flag asks
    /// for compression.
    /// </summary>
    Task<IResultModel<FileAttachment>> SaveFileAsync(Stream FileData, IFreeSql fsql, string FileName, string module, string groupName = null, bool compressImage = true);
    /// <summary>
    /// width and height are nullable ints defaulting to null, so either dimension may be left
    /// unset.
    /// </summary>
    Task<IResultModel<FileAttachment>> SaveImageAsync(Stream fileStream, IFreeSql fsql, string fileName, string module, string groupName = null, int? width = null, int? height = null);
    /// <summary>
    /// 删除文件（包括源文件和缩微图）（oss + 数据库数据）
    /// </summary>
    /// <param name="code">oss文件路径</param>
    /// <param name="userId">删除人id</param>
    /// <returns></returns>
    Task<IResultModel> RemoveFileAsync(IFreeSql fsql, string code, string userId);
    /// <summary>
    /// 覆盖文件，文档类可以选择备份
    /// </summary>
    /// <param name="fileData"></param>
    /// <param name="fsql"></param>
    /// <param name="fileName"></param>
    /// <param name="oldCode"></param>
    /// <param name="isBackup"></param>
    /// <param name="backupGroupName"></param>
    /// <returns></returns>
    Task<IResultModel<FileAttachment>> OverwriteFileAsync(Stream fileData, IFreeSql fsql, string fileName, string oldCode, bool isBackup = false, string backupGroupName = "backups");

    /// <summary>
    /// The batch form wraps a list of link records in a result model, while the single-code
    /// overload returns a bare string.
    /// </summary>
    Task<IResultModel<List<FileAttachmentDirectLink>>> GetDirectLinkAsync(IFreeSql fsql, List<string> codes);
    Task<string> GetDirectLinkAsync(IFreeSql fsql, string code);
    string GetDirectLink(FileAttachment vm);
}

/// <summary>
/// The upload helper of the typed container T, registered by AddUploadFile&lt;T&gt;.
/// </summary>
public interface IFileHelper<T> : IFileHelper
{
}
