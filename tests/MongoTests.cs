/*
 * Runs the upload helper and its container in Mongo mode, using GridFS on the server named by
 * MONGO_URL. Every MongoSettings call names a new database, so tests and runs never share stored
 * files. One test goes through the helper for saving, whole and ranged reads across a chunk
 * boundary, and removal. The other checks the container's duplicate rules and that it gives no
 * direct links.
 */
using DalviZa.Common.FileStoring;
using DalviZa.Common.UploadFile;
using FreeSql;
using static Tests.TestApp;

namespace Tests;

/// <summary>
/// GridFS against the MongoDB stand-in that test.sh starts (MONGO_URL).
/// </summary>
public class MongoTests
{
    private readonly IFreeSql _fsql = new InMemoryFreeSql();

    /// <summary>
    /// The database name is "d" followed by 32 hex digits of a new GUID, so it differs on each
    /// call.
    /// </summary>
    private static Dictionary<string, string?> MongoSettings() => Settings("FileUploadOptions", "Mongo",
        ("ConnectionString", Setting("MONGO_URL")), ("DatabaseName", $"d{Guid.NewGuid():N}"));

    [Fact]
    public async Task GridFS_saves_reads_and_removes_files()
    {
        var helper = UploadHelper(MongoSettings());
        var png = Png().ToArray();
        // The leading byte order mark lets the txt content check pass. Forty thousand numbered
        // lines push the size past 255 KiB, the default GridFS chunk size, so the file spans
        // several chunks.
        var text = Bytes("\uFEFF" + string.Concat(Enumerable.Range(0, 40000).Select(i => $"line {i}\n"))).ToArray();
        Assert.True(text.Length > 255 * 1024);
        var image = (await helper.SaveFileAsync(new MemoryStream(png), _fsql, "a.png", "docs")).Data;
        var notes = (await helper.SaveFileAsync(new MemoryStream(text), _fsql, "notes.txt", "docs")).Data;
        Assert.Equal(png, await helper.GetFileByteByCodeAsync(_fsql, image.Code));
        Assert.Equal(text, await helper.GetFileByteByCodeAsync(_fsql, notes.Code));
        // The range 260000 to 270000 straddles the first chunk boundary at 255 × 1024 = 261120, so
        // a ranged read must join two chunks.
        Assert.Equal(text[260000..270000], Read(await helper.GetStreamOrNullByCodeAsync(_fsql, notes.Code, 260000, 10000)));
        Assert.True((await helper.RemoveFileAsync(_fsql, notes.Code, "user")).Successful);
        Assert.Null(await helper.GetFileByteByCodeAsync(_fsql, notes.Code));
        // After removal, a ranged read also returns null rather than throwing.
        Assert.Null(await helper.GetStreamOrNullByCodeAsync(_fsql, notes.Code, 0, 1));
        Assert.Equal("文件不存在", (await helper.RemoveFileAsync(_fsql, notes.Code, "user")).Msg);
    }

    [Fact]
    public async Task GridFS_provider_keeps_its_rules()
    {
        var container = Build(MongoSettings(), s => s.AddUploadFile()).Services.GetRequiredService<IFileContainer>();
        await container.SaveAsync("a.txt", Bytes("first"));
        // As with the local disk, saving to an existing name without overrideExisting throws
        // IOException.
        await Assert.ThrowsAsync<IOException>(() => container.SaveAsync("a.txt", Bytes("again")));
        await container.SaveAsync("a.txt", Bytes("second"), overrideExisting: true);
        Assert.Equal("second"u8.ToArray(), Read(await container.GetAsync("a.txt")));
        Assert.True(await container.ExistsAsync("a.txt"));
        // GridFS has no direct link, so DirectLink returns null.
        Assert.Null(container.DirectLink("a.txt"));
    }
}
