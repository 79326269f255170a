/*
 * Exercises the upload helper and its file container in Local mode. Each test gets a fresh
 * temporary upload folder from Settings and its own in-memory FreeSql store. SaveFileAsync writes
 * the bytes under the upload folder and a FileAttachment row whose Code later reads, lookups,
 * overwrites and removals use to find both. Other tests cover image resizing and preview JPEGs,
 * the ImageHelper and stream extensions, and how containers resolve for the default section, a
 * typed section, or no configuration at all.
 */
using System.IO.Compression;
using DalviZa.Common.FileStoring;
using DalviZa.Common.UploadFile;
using DalviZa.Common.UploadFile.Extensions;
using DalviZa.Common.UploadFile.Model;
using FreeSql;
using OpenMcdf;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using static Tests.TestApp;

namespace Tests;

/// <summary>
/// Marker type only: AddUploadFile&lt;Avatars&gt;("Avatars") binds a helper and container to the
/// "Avatars" section, resolved as IFileHelper&lt;Avatars&gt; and IFileContainer&lt;Avatars&gt;.
/// </summary>
public class Avatars;

public class LocalUploadTests
{
    /// <summary>
    /// xUnit builds a new class instance per test, so each test starts with an empty table and
    /// cannot see codes saved by another test.
    /// </summary>
    private readonly IFreeSql _fsql = new InMemoryFreeSql();
    /// <summary>
    /// Each Settings call makes a new temp folder. DirectLinkHost is only used to build links for
    /// records with no PreviewPath.
    /// </summary>
    private readonly Dictionary<string, string?> _settings = Settings("FileUploadOptions", "Local", ("DirectLinkHost", "http://files.test"));

    [Fact]
    public async Task Saves_a_file_and_reads_it_back_whole_and_by_range()
    {
        var helper = UploadHelper(_settings);
        var png = Png().ToArray();
        // The module is given as "Docs", but the path check below expects "docs/", so the module
        // is lower-cased when it becomes the first path segment.
        var saved = await helper.SaveFileAsync(new MemoryStream(png), _fsql, "logo.png", "Docs");
        Assert.True(saved.Successful, saved.Msg);
        // Expected path shape: the module, a six-digit folder, then 32 hex digits with the
        // original extension.
        Assert.Matches(@"^docs/\d{6}/[0-9a-f]{32}\.png$", saved.Data.Path);
        // The saved Path is relative to UploadDir.
        Assert.Equal(png, File.ReadAllBytes(Path.Combine(_settings["FileUploadOptions:UploadDir"]!, saved.Data.Path)));
        Assert.Equal(png, await helper.GetFileByteByCodeAsync(_fsql, saved.Data.Code));
        Assert.Equal(png, await helper.GetFileByteByVMAsync(saved.Data));
        Assert.Equal(png, Read(await helper.GetStreamOrNullByCodeAsync(_fsql, saved.Data.Code)));
        // Offset 10 and length 20 return bytes 10 up to 30, which is 20 bytes, matching the slice
        // png[10..30].
        Assert.Equal(png[10..30], Read(await helper.GetStreamOrNullByCodeAsync(_fsql, saved.Data.Code, 10, 20)));
        Assert.Equal(png[..8], Read(await helper.GetStreamOrNullAsync(saved.Data, 0, 8)));
        // An unknown code gives null rather than an exception.
        Assert.Null(await helper.GetStreamOrNullByCodeAsync(_fsql, "missing"));
    }

    [Fact]
    public async Task Refuses_files_by_name_content_size_and_module()
    {
        // EnableModuleOptions turns on per-module rules. The "avatars" module accepts only png,
        // and its Limit of 100 is small enough that the test PNG breaks it.
        var helper = UploadHelper(Settings("FileUploadOptions", "Local", ("EnableModuleOptions", "true"),
            ("Modules:0:Name", "avatars"), ("Modules:0:FileType", "png"), ("Modules:0:Limit", "100"), ("Modules:0:TypeWrongMsg", "png only")));
        // Asserts the save failed and returns only its message, so each case below compares a
        // single string.
        async Task<string> Refusal(Stream file, string name, string module)
        {
            var result = await helper.SaveFileAsync(file, _fsql, name, module);
            Assert.False(result.Successful);
            return result.Msg;
        }
        // Content starting with MZ under a .exe name is refused, since exe is not in the FileType
        // list png,jpg,pdf,txt,docx.
        Assert.Equal("不支持该类型文件上传", await Refusal(Bytes("MZ\u0090\0"), "setup.exe", "docs"));
        // The same bytes under an allowed .png name are still refused, so the extension alone does
        // not pass the check.
        Assert.Equal("不支持该类型文件上传", await Refusal(Bytes("MZ\u0090\0"), "setup.png", "docs"));
        // txt is allowed by name, but text with no recognised leading bytes is refused.
        Assert.Equal("不支持该类型文件上传", await Refusal(Bytes("plain text"), "notes.txt", "docs"));
        // "%PDF" plus 1048577 spaces is 1048581 bytes, just over the UploadLimit of 1048576, and
        // the message states the limit as 1MB.
        Assert.Equal("文件大小超出限制，文件大小限制为1MB", await Refusal(Bytes("%PDF" + new string(' ', 1048577)), "big.pdf", "docs"));
        // "Avatars" finds the module configured as "avatars", so module names match regardless of
        // case, and that module's TypeWrongMsg replaces the default message.
        Assert.Equal("png only", await Refusal(Pdf(), "a.pdf", "Avatars"));
        // The module's Limit of 100 is reported as 0MB.
        Assert.Equal("文件大小超出限制，文件大小限制为0MB", await Refusal(Png(), "a.png", "avatars"));
        // ".." is refused as a module name; the module otherwise becomes a folder in the saved
        // path.
        Assert.Equal("模块参数不正确", await Refusal(Pdf(), "a.pdf", ".."));
        Assert.Equal("请传入模块参数", await Refusal(Pdf(), "a.pdf", ""));
        // A leading UTF-8 byte order mark lets the content check accept text. The upper-case "TXT"
        // extension is also accepted.
        Assert.True((await helper.SaveFileAsync(Bytes("\uFEFFtext"), _fsql, "notes.TXT", "docs")).Successful);
    }

    [Fact]
    public async Task Looks_records_up_with_their_links()
    {
        var helper = UploadHelper(_settings);
        var png = (await helper.SaveFileAsync(Png(), _fsql, "a.png", "docs")).Data;
        var pdf = (await helper.SaveFileAsync(Pdf(), _fsql, "b.pdf", "docs")).Data;
        Assert.Equal("b.pdf", (await helper.GetVMByCodeAsync(_fsql, pdf.Code))!.FileName);
        // Three codes are asked for and two records come back, because unknown codes are skipped.
        Assert.Equal(2, (await helper.GetVMByCodesAsync(_fsql, [png.Code, pdf.Code, "missing"])).Count);
        var info = Assert.Single(await helper.GetInfoByCodesAsync(_fsql, [pdf.Code]));
        // For a Local record, both PreviewPath and PreviewMiniPath in the info equal the record's
        // PreviewPath.
        Assert.Equal(("b.pdf", pdf.PreviewPath, pdf.PreviewPath), (info.FileName, info.PreviewPath, info.PreviewMiniPath));
        // Local paths come back exactly as stored, with no group prefix.
        Assert.Equal([pdf.Path], await helper.GetFilePathByCodesAsync(_fsql, [pdf.Code]));
        // Local records carry their preview path, which stands before a link from DirectLinkHost.
        var links = await helper.GetDirectLinkAsync(_fsql, [png.Code, pdf.Code]);
        // Links come back in the same order as the codes passed in.
        Assert.Equal([png.PreviewPath, pdf.PreviewPath], links.Data.Select(a => a.Link));
        Assert.Equal(pdf.PreviewPath, await helper.GetDirectLinkAsync(_fsql, pdf.Code));
        Assert.Equal(pdf.PreviewPath, helper.GetDirectLink(pdf));
        pdf.PreviewPath = null;
        // With PreviewPath cleared, the link is DirectLinkHost, a slash, then Path.
        Assert.Equal($"http://files.test/{pdf.Path}", helper.GetDirectLink(pdf));
    }

    [Fact]
    public async Task Removes_a_file()
    {
        var helper = UploadHelper(_settings);
        var saved = (await helper.SaveFileAsync(Pdf(), _fsql, "a.pdf", "docs")).Data;
        Assert.True((await helper.RemoveFileAsync(_fsql, saved.Code, "user")).Successful);
        Assert.Null(await helper.GetFileByteByCodeAsync(_fsql, saved.Code));
        // Removing again finds the record but not the file, so the message differs from an unknown
        // code's.
        Assert.Equal("文件不存在", (await helper.RemoveFileAsync(_fsql, saved.Code, "user")).Msg);
        Assert.Equal("找不到文件上传记录", (await helper.RemoveFileAsync(_fsql, "missing", "user")).Msg);
    }

    private static byte[] Zip(string entry)
    {
        var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
            writer.Write("<document/>");
        }
        return stream.ToArray();
    }

    [Fact]
    public async Task Overwrites_a_file_keeping_a_backup()
    {
        var helper = UploadHelper(_settings);
        var old = (await helper.SaveFileAsync(Pdf(), _fsql, "a.pdf", "docs")).Data;
        var docx = Zip("word/document.xml");
        // Replaces a PDF record with DOCX bytes under the same code. isBackup copies the old bytes
        // aside first.
        var result = await helper.OverwriteFileAsync(new MemoryStream(docx), _fsql, "a.docx", old.Code, isBackup: true);
        Assert.True(result.Successful, result.Msg);
        Assert.Equal(docx, await helper.GetFileByteByCodeAsync(_fsql, old.Code));
        // The record's Length is updated to the new content's size.
        Assert.Equal(docx.Length, (await helper.GetVMByCodeAsync(_fsql, old.Code))!.Length);
        // The backup is the only file under UploadDir/backups/<code>, and it holds the original
        // PDF bytes.
        var backup = Assert.Single(Directory.GetFiles(Path.Combine(_settings["FileUploadOptions:UploadDir"]!, "backups", old.Code)));
        Assert.Equal(Pdf().ToArray(), File.ReadAllBytes(backup));
        // A record kept under Minio's naming (group/path) is overwritten where it is read.
        var dir = Directory.CreateDirectory(Path.Combine(_settings["FileUploadOptions:UploadDir"]!, "group")).FullName;
        File.WriteAllBytes(Path.Combine(dir, "m.pdf"), Pdf().ToArray());
        // The row is inserted directly, so the file written just above is the only copy the helper
        // can find.
        await _fsql.Insert(new FileAttachment { Code = "minio", FileExt = "pdf", Path = "m.pdf", GroupName = "group", SaveFileMode = SaveFileModeEnum.Minio }).ExecuteAffrowsAsync();
        // Overwrites without isBackup; the read below returns the new bytes from the same
        // group/path location.
        Assert.True((await helper.OverwriteFileAsync(new MemoryStream(docx), _fsql, "m.docx", "minio")).Successful);
        Assert.Equal(docx, await helper.GetFileByteByCodeAsync(_fsql, "minio"));
    }

    [Fact]
    public async Task Overwrite_checks_the_content_by_its_format()
    {
        // FileType adds doc to the allowed types, which the compound-file case below needs.
        var helper = UploadHelper(Settings("FileUploadOptions", "Local", ("FileType", "pdf,docx,doc")));
        var old = (await helper.SaveFileAsync(Pdf(), _fsql, "a.pdf", "docs")).Data;
        using (var doc = RootStorage.CreateInMemory())
        {
            doc.CreateStream("WordDocument").Write([1, 2, 3]);
        }
        var zip = Zip("other.xml");
        // A zip holding only other.xml is refused under a .docx name, while the zip holding
        // word/document.xml was accepted earlier.
        Assert.Equal("不支持该文件类型上传", (await helper.OverwriteFileAsync(new MemoryStream(zip), _fsql, "a.docx", old.Code)).Msg);
        Assert.Equal("替换失败：未找到原文件信息", (await helper.OverwriteFileAsync(Pdf(), _fsql, "a.pdf", "missing")).Msg);
        // The sixth argument names the backup folder, and ".." is refused there.
        Assert.Equal("备份目录参数不正确", (await helper.OverwriteFileAsync(Pdf(), _fsql, "a.pdf", old.Code, true, "..")).Msg);
        var compound = new MemoryStream();
        // LeaveOpen keeps the MemoryStream usable after the storage is disposed and written out.
        using (var doc = RootStorage.Create(compound, flags: StorageModeFlags.LeaveOpen))
        {
            doc.CreateStream("WordDocument").Write([1, 2, 3]);
        }
        // Writing leaves the position at the end, so it is rewound for the overwrite to read the
        // whole compound file.
        compound.Position = 0;
        Assert.True((await helper.OverwriteFileAsync(compound, _fsql, "a.doc", old.Code)).Successful);
        Assert.Equal(compound.ToArray(), await helper.GetFileByteByCodeAsync(_fsql, old.Code));
    }

    [Fact]
    public async Task Saves_an_image_resized_as_jpeg()
    {
        var helper = UploadHelper(_settings);
        // Width 32 on a 64x48 image gives 32x24, keeping the aspect ratio.
        var saved = await helper.SaveImageAsync(Png(64, 48), _fsql, "photo.png", "docs", width: 32);
        // The stored name drops the dot from "photo.png" and appends ".jpg", because the result is
        // re-encoded as JPEG.
        Assert.Equal("photopng.jpg", saved.Data.FileName);
        var image = Image.Identify(await helper.GetFileByteByCodeAsync(_fsql, saved.Data.Code), out var format);
        Assert.Equal((32, 24, JpegFormat.Instance), (image.Width, image.Height, format));
    }

    [Fact]
    public async Task Stores_a_smaller_preview_of_an_image()
    {
        // UsePreviewImage makes SaveFileAsync also store a preview image, at Quality 80.
        var helper = UploadHelper(Settings("FileUploadOptions", "Local", ("UsePreviewImage", "true"), ("Quality", "80")));
        var png = Png(64, 48).ToArray();
        var saved = (await helper.SaveFileAsync(new MemoryStream(png), _fsql, "a.png", "docs")).Data;
        // The preview is a JPEG at half size: 64x48 becomes 32x24.
        var preview = Image.Identify(await helper.GetPreviewImage(saved), out var format);
        Assert.Equal((32, 24, JpegFormat.Instance), (preview.Width, preview.Height, format));
        // The original bytes are kept unchanged alongside the preview.
        Assert.Equal(png, await helper.GetFileByteByVMAsync(saved));
        var uncompressed = (await helper.SaveFileAsync(new MemoryStream(png), _fsql, "b.png", "docs", compressImage: false)).Data;
        // With compressImage false, no preview is made and GetPreviewImage returns null.
        Assert.Null(await helper.GetPreviewImage(uncompressed));
    }

    [Fact]
    public void Compresses_an_image_to_half_its_size()
    {
        // ImageCompress halves each side and re-encodes as JPEG: 64x48 becomes 32x24.
        var compressed = new ImageHelper().ImageCompress(Png(64, 48), 0);
        var image = Image.Identify(compressed, out var format);
        Assert.Equal((32, 24, JpegFormat.Instance), (image.Width, image.Height, format));
        // A quality of 0 stands for 100.
        Assert.Equal(Read(new ImageHelper().ImageCompress(Png(64, 48), 100)), Read(new ImageHelper().ImageCompress(Png(64, 48), 0)));
    }

    [Fact]
    public void Copies_streams()
    {
        var source = Bytes("abcdef");
        source.Position = 2;
        // ToMemoryStream copies from the current position: starting at 2, "abcdef" yields "cdef".
        Assert.Equal("cdef"u8.ToArray(), source.ToMemoryStream().ToArray());
        source.Position = 0;
        Assert.Equal("abcdef"u8.ToArray(), source.ToBytes());
        // ToBytes leaves the source position at 0 after reading.
        Assert.Equal(0, source.Position);
    }

    [Fact]
    public async Task Local_disk_container_keeps_files_under_the_upload_folder()
    {
        // AddUploadFile registers the container for the "FileUploadOptions" section, which writes
        // under its UploadDir.
        var container = Build(_settings, s => s.AddUploadFile()).Services.GetRequiredService<IFileContainer>();
        // The missing folders a and b are created on save.
        await container.SaveAsync("a/b/c.txt", Bytes("hello"));
        // Saving to an existing path without overrideExisting throws IOException.
        await Assert.ThrowsAsync<IOException>(() => container.SaveAsync("a/b/c.txt", Bytes("again")));
        await container.SaveAsync("a/b/c.txt", Bytes("world"), overrideExisting: true);
        // Offset 1 and length 3 of "world" give "orl".
        Assert.Equal("orl"u8.ToArray(), Read(await container.GetOrNullAsync("a/b/c.txt", 1, 3)));
        Assert.Equal("world"u8.ToArray(), Read(await container.GetAsync("a/b/c.txt")));
        Assert.True(await container.ExistsAsync("a/b/c.txt"));
        Assert.True(await container.DeleteAsync("a/b/c.txt"));
        // DeleteAsync reports true only when a file was actually removed.
        Assert.False(await container.DeleteAsync("a/b/c.txt"));
        Assert.Null(await container.GetOrNullAsync("a/b/c.txt"));
        Assert.Null(await container.GetOrNullAsync("a/b/c.txt", 0, 1));
        // A missing file gives null from GetOrNullAsync, with or without a range, but GetAsync
        // throws FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => container.GetAsync("a/b/c.txt"));
    }

    [Fact]
    public async Task Typed_upload_alone_resolves_its_helper()
    {
        var settings = Settings("Avatars", "Local");
        // Only the typed registration exists here, and it still resolves a working
        // IFileHelper<Avatars>.
        var helper = Build(settings, s => s.AddUploadFile<Avatars>("Avatars")).Services.GetRequiredService<IFileHelper<Avatars>>();
        var saved = (await helper.SaveFileAsync(Png(), _fsql, "a.png", "docs")).Data;
        // The saved file lands under the Avatars section's UploadDir.
        Assert.True(File.Exists(Path.Combine(settings["Avatars:UploadDir"]!, saved.Path)));
    }

    [Fact]
    public async Task Resolves_each_container_by_its_name()
    {
        // Both sections are configured, each with its own temp folder.
        var settings = _settings.Concat(Settings("Avatars", "Local")).ToDictionary();
        var services = Build(settings, s => { s.AddUploadFile(); s.AddUploadFile<Avatars>("Avatars"); }).Services;
        await services.GetRequiredService<IFileContainer>().SaveAsync("a.txt", Bytes("plain"));
        await services.GetRequiredService<IFileContainer<Avatars>>().SaveAsync("a.txt", Bytes("typed"));
        Assert.Equal("plain", File.ReadAllText(Path.Combine(settings["FileUploadOptions:UploadDir"]!, "a.txt")));
        // The same relative name "a.txt" goes into each container's own folder, so the two files
        // do not collide.
        Assert.Equal("typed", File.ReadAllText(Path.Combine(settings["Avatars:UploadDir"]!, "a.txt")));
        // A type with no AddUploadFile registration throws a plain Exception with this message.
        Assert.Equal("未找到对应的fileProvider", Assert.Throws<Exception>(() => services.GetRequiredService<IFileContainer<LocalUploadTests>>()).Message);
        var unset = Build([], s => s.AddFileStoring("Files")).Services;
        // AddFileStoring with no matching section configured throws when the container is
        // resolved.
        Assert.Equal("请先配置FileStoring", Assert.Throws<Exception>(() => unset.GetRequiredService<IFileContainer>()).Message);
    }
}
