/*
 * Builds web apps wired to the library the way a host app is, with all configuration held in
 * memory, and makes the files and streams the tests upload. Settings produces one section's keys,
 * pointing at a new temporary upload folder, and Build or UploadHelper turns them into services.
 * Setting reads endpoints from the environment. Png, Bytes and Pdf make test content, and Read
 * empties and disposes a returned stream.
 */
using DalviZa.Common.UploadFile;
using Microsoft.AspNetCore.TestHost;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Tests;

/// <summary>
/// Builds a web app that joins the library as a host app does, with its settings in memory, and
/// makes the files the tests upload.
/// </summary>
static class TestApp
{
    /// <summary>
    /// Uses the test server, so no port is opened. The services callback runs before Build, and the
    /// pipeline runs after it. The app is not started here, which is enough for resolving services.
    /// </summary>
    public static WebApplication Build(Dictionary<string, string?> settings, Action<IServiceCollection> services, Action<WebApplication>? pipeline = null)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Configuration.AddInMemoryCollection(settings);
        services(builder.Services);
        var app = builder.Build();
        pipeline?.Invoke(app);
        return app;
    }

    /// <summary>
    /// An app with AddUploadFile() over the "FileUploadOptions" section.
    /// </summary>
    public static IFileHelper UploadHelper(Dictionary<string, string?> settings) =>
        Build(settings, s => s.AddUploadFile()).Services.GetRequiredService<IFileHelper>();

    /// <summary>
    /// Defaults: the given mode, a new temp folder as UploadDir, a 1048576-byte (1 MiB) UploadLimit
    /// and the FileType list png,jpg,pdf,txt,docx. Each extra pair is prefixed with the section and
    /// may replace a default, as FileType does in the overwrite test.
    /// </summary>
    public static Dictionary<string, string?> Settings(string section, string mode, params (string Key, string? Value)[] more)
    {
        var settings = new Dictionary<string, string?>
        {
            [$"{section}:SaveFileMode"] = mode,
            [$"{section}:UploadDir"] = Directory.CreateTempSubdirectory("uploads-").FullName,
            [$"{section}:UploadLimit"] = "1048576",
            [$"{section}:FileType"] = "png,jpg,pdf,txt,docx",
        };
        foreach (var (key, value) in more)
        {
            settings[$"{section}:{key}"] = value;
        }
        return settings;
    }

    /// <summary>
    /// Fails fast when the endpoint variable is missing, so tests do not run against nothing.
    /// </summary>
    public static string Setting(string name) =>
        Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException($"{name} is not set: run the tests with the README's test command");

    public static MemoryStream Png(int width = 64, int height = 48)
    {
        using var image = new Image<Rgba32>(width, height);
        for (var x = 0; x < width; x++)
            for (var y = 0; y < height; y++)
                image[x, y] = new Rgba32((byte)(x * 7 + y), (byte)(y * 13), (byte)(x ^ y));
        var stream = new MemoryStream();
        image.SaveAsPng(stream);
        // Rewound so that readers and ToArray callers start from the first byte.
        stream.Position = 0;
        return stream;
    }

    public static MemoryStream Bytes(string text) => new(System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Starts with the "%PDF" header, so the content check accepts it under a .pdf name.
    /// </summary>
    public static MemoryStream Pdf() => Bytes("%PDF-1.4\n1 0 obj << /Type /Catalog >> endobj\ntrailer << /Root 1 0 R >>\n%%EOF\n");

    /// <summary>
    /// Fails the test on a null stream, copies from the stream's current position to the end, and
    /// disposes the stream.
    /// </summary>
    public static byte[] Read(Stream? stream)
    {
        Assert.NotNull(stream);
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        stream.Dispose();
        return copy.ToArray();
    }
}
