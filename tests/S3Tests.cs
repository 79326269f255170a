/*
 * Runs the MinIO, OBS and OSS modes against the S3-compatible endpoint named by S3_ENDPOINT. Each
 * mode's settings name a bucket after the mode, such as "minio-files". In Minio mode the module
 * becomes the record's group and prefixes its paths and links. For OBS and OSS, every file sits in
 * the one configured bucket under its plain path. Further tests cover the Minio container's bucket
 * rules, its legacy setting names, and the OBS thumbnail read.
 */
using DalviZa.Common.FileStoring;
using DalviZa.Common.UploadFile;
using DalviZa.Common.UploadFile.Model;
using FreeSql;
using Minio;
using SixLabors.ImageSharp;
using static Tests.TestApp;

namespace Tests;

/// <summary>
/// Marker type for the container and helper registered on the "Obs" section.
/// </summary>
public class ObsFiles;

/// <summary>
/// Marker type for the container and helper registered on the "Oss" section.
/// </summary>
public class OssFiles;

/// <summary>
/// MinIO, OBS and OSS against the S3 stand-in that test.sh starts (S3_ENDPOINT).
/// </summary>
public class S3Tests
{
    private readonly IFreeSql _fsql = new InMemoryFreeSql();

    /// <summary>
    /// The bucket name is the lower-cased mode plus "-files", for example "obs-files" for OBS.
    /// </summary>
    private static Dictionary<string, string?> S3Settings(string section, string mode) => Settings(section, mode,
        ("EndPoint", Setting("S3_ENDPOINT")), ("AccessKey", "S3RVER"), ("SecretKey", "S3RVER"), ("BucketName", $"{mode.ToLower()}-files"));

    [Fact]
    public async Task Minio_saves_reads_links_and_removes_files()
    {
        var settings = S3Settings("FileUploadOptions", "Minio");
        settings["FileUploadOptions:DirectLinkHost"] = "http://cdn.test";
        var helper = UploadHelper(settings);
        // A new GUID module gives each run its own group, so earlier objects cannot interfere.
        var module = $"m{Guid.NewGuid():N}";
        var png = Png().ToArray();
        var first = (await helper.SaveFileAsync(new MemoryStream(png), _fsql, "a.png", module)).Data;
        var second = (await helper.SaveFileAsync(Pdf(), _fsql, "b.pdf", module)).Data;
        // In Minio mode the module is stored as GroupName.
        Assert.Equal(module, first.GroupName);
        Assert.Equal(png, await helper.GetFileByteByCodeAsync(_fsql, first.Code));
        Assert.Equal(png[5..25], Read(await helper.GetStreamOrNullByCodeAsync(_fsql, first.Code, 5, 20)));
        // The link is DirectLinkHost, then the group, then Path.
        Assert.Equal($"http://cdn.test/{module}/{first.Path}", await helper.GetDirectLinkAsync(_fsql, first.Code));
        // Unlike Local, paths come back prefixed with the group.
        Assert.Equal([$"{module}/{first.Path}", $"{module}/{second.Path}"], await helper.GetFilePathByCodesAsync(_fsql, [first.Code, second.Code]));
        Assert.True((await helper.RemoveFileAsync(_fsql, first.Code, "user")).Successful);
        Assert.Null(await helper.GetFileByteByCodeAsync(_fsql, first.Code));
        // Removing one object leaves the other in the same group readable.
        Assert.Equal(Pdf().ToArray(), await helper.GetFileByteByCodeAsync(_fsql, second.Code));
    }

    [Fact]
    public async Task Minio_provider_keeps_its_rules()
    {
        var container = Build(S3Settings("FileUploadOptions", "Minio"), s => s.AddUploadFile()).Services.GetRequiredService<IFileContainer>();
        // The first path segment names the bucket, and this one has never been created.
        var bucket = $"b{Guid.NewGuid():N}";
        Assert.Null(await container.GetOrNullAsync($"{bucket}/missing.txt"));
        Assert.False(await container.DeleteAsync($"{bucket}/missing.txt"));
        // GetAsync on a missing object throws, while GetOrNullAsync returns null and DeleteAsync
        // returns false.
        await Assert.ThrowsAnyAsync<Exception>(() => container.GetAsync($"{bucket}/missing.txt"));
        // Saving into the uncreated bucket succeeds.
        await container.SaveAsync($"{bucket}/a/b.txt", Bytes("first"));
        await Assert.ThrowsAsync<IOException>(() => container.SaveAsync($"{bucket}/a/b.txt", Bytes("again")));
        await container.SaveAsync($"{bucket}/a/b.txt", Bytes("second"), overrideExisting: true);
        Assert.Equal("second"u8.ToArray(), Read(await container.GetAsync($"{bucket}/a/b.txt")));
        Assert.True(await container.ExistsAsync($"{bucket}/a/b.txt"));
        // The link is http, the endpoint, the bucket, then the object key.
        Assert.Equal($"http://{Setting("S3_ENDPOINT")}/{bucket}/a/b.txt", container.DirectLink($"{bucket}/a/b.txt"));
        await container.SaveAsync("c.txt", Bytes("default bucket"), overrideExisting: true);
        // A path with no slash goes to the bucket "common".
        Assert.Equal($"http://{Setting("S3_ENDPOINT")}/common/c.txt", container.DirectLink("c.txt"));
        Assert.Equal("default bucket"u8.ToArray(), Read(await container.GetOrNullAsync("c.txt")));
    }

    [Fact]
    public void Minio_takes_the_legacy_settings()
    {
        // The legacy Minio* keys stand in for EndPoint, AccessKey and SecretKey, and MinioWithSSL
        // turns on TLS.
        var services = Build(Settings("FileUploadOptions", "Minio", ("MinioEndpoint", "files.test"), ("MinioAccessKey", "S3RVER"),
            ("MinioSecretKey", "S3RVER"), ("MinioWithSSL", "true")), s => s.AddUploadFile()).Services;
        Assert.True(services.GetRequiredService<IMinioClient>().Config.Secure);
        // With TLS on, direct links use https.
        Assert.Equal("https://files.test/b/c.txt", services.GetRequiredService<IFileContainer>().DirectLink("b/c.txt"));
    }

    [Theory]
    [InlineData("OBS")]
    [InlineData("OSS")]
    public async Task Typed_containers_save_read_and_remove_files_in_one_bucket(string mode)
    {
        // Both sections are registered in every case, and the parameter only chooses which one is
        // used.
        var settings = S3Settings("Obs", "OBS").Concat(S3Settings("Oss", "OSS")).ToDictionary();
        var services = Build(settings, s => { s.AddUploadFile<ObsFiles>("Obs"); s.AddUploadFile<OssFiles>("Oss"); }).Services;
        // The typed helper is used through the plain IFileHelper interface.
        IFileHelper helper = mode == "OBS" ? services.GetRequiredService<IFileHelper<ObsFiles>>() : services.GetRequiredService<IFileHelper<OssFiles>>();
        var png = Png().ToArray();
        var saved = (await helper.SaveFileAsync(new MemoryStream(png), _fsql, "a.png", "docs")).Data;
        Assert.Equal(png, await helper.GetFileByteByCodeAsync(_fsql, saved.Code));
        Assert.Equal(png[3..9], Read(await helper.GetStreamOrNullByCodeAsync(_fsql, saved.Code, 3, 6)));
        // Expected link: endpoint, the mode's bucket, then the unprefixed Path.
        var link = $"http://{Setting("S3_ENDPOINT")}/{mode.ToLower()}-files/{saved.Path}";
        // The cast gives both branches of the conditional a common type.
        var container = mode == "OBS" ? services.GetRequiredService<IFileContainer<ObsFiles>>() : (IFileContainer)services.GetRequiredService<IFileContainer<OssFiles>>();
        Assert.Equal(link, container.DirectLink(saved.Path));
        Assert.True((await helper.RemoveFileAsync(_fsql, saved.Code, "user")).Successful);
        Assert.Null(await helper.GetFileByteByCodeAsync(_fsql, saved.Code));
    }

    [Fact]
    public async Task Obs_thumbnail_is_the_image_scaled_down()
    {
        var services = Build(S3Settings("Obs", "OBS"), s => s.AddUploadFile<ObsFiles>("Obs")).Services;
        var helper = services.GetRequiredService<IFileHelper<ObsFiles>>();
        var saved = (await helper.SaveFileAsync(Png(64, 48), _fsql, "a.png", "docs")).Data;
        var link = services.GetRequiredService<IFileContainer<ObsFiles>>().DirectLink(saved.Path);
        // The record needs only a PreviewPath holding the direct link. The thumbnail comes back at
        // half size: 64x48 becomes 32x24.
        var thumbnail = Image.Identify(await helper.GetOBSMiniFileAsync(new FileAttachment { PreviewPath = link }));
        Assert.Equal((32, 24), (thumbnail.Width, thumbnail.Height));
        // A link to a missing object gives null rather than an exception.
        Assert.Null(await helper.GetOBSMiniFileAsync(new FileAttachment { PreviewPath = link + ".missing" }));
    }
}
