/*
 * Starts test servers to check the library's web pieces. UseUploadStaticFiles should serve a saved
 * file under /uploads followed by its Path. UseGlobalExceptionHandler should turn an exception
 * into a JSON failure, with detail only when ReturnDetailInfo is set. GlobalExceptionMiddleware
 * should answer 500 with JSON and log the exception. All requests go to a /fail route that throws.
 */
using DalviZa.Common.GlobalException;
using DalviZa.Common.UploadFile;
using DalviZa.Platform.Filters;
using FreeSql;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Logging.Testing;
using Newtonsoft.Json.Linq;
using static Tests.TestApp;

namespace Tests;

public class WebTests
{
    /// <summary>
    /// Registers the caller's middleware before mapping /fail, so the handlers wrap the throwing
    /// route. Starts the app and returns the test server's client.
    /// </summary>
    private static async Task<(WebApplication, HttpClient)> Start(Dictionary<string, string?> settings, Action<IServiceCollection> services, Action<WebApplication> pipeline)
    {
        var app = Build(settings, services, app =>
        {
            pipeline(app);
            // The explicit string return type gives the throwing lambda a result type.
            app.MapGet("/fail", string () => throw new InvalidOperationException("broken"));
        });
        await app.StartAsync();
        return (app, app.GetTestClient());
    }

    [Fact]
    public async Task Serves_saved_files_under_uploads()
    {
        var settings = Settings("FileUploadOptions", "Local");
        // Saved files are served from UploadDir at /uploads/<Path>.
        var (app, client) = await Start(settings, s => s.AddUploadFile(), app => app.UseUploadStaticFiles());
        var png = Png().ToArray();
        // A separate in-memory store works here, since only the file on disk is served.
        var saved = await app.Services.GetRequiredService<IFileHelper>().SaveFileAsync(new MemoryStream(png), new InMemoryFreeSql(), "a.png", "docs");
        Assert.Equal(png, await client.GetByteArrayAsync($"/uploads/{saved.Data.Path}"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Exception_handler_answers_with_a_json_failure(bool returnDetailInfo)
    {
        var (_, client) = await Start([], s => s.Configure<GlobalExceptionOptions>(o => o.ReturnDetailInfo = returnDetailInfo),
            app => app.UseGlobalExceptionHandler());
        var body = JObject.Parse(await client.GetStringAsync("/fail"));
        Assert.Equal((false, "系统内部错误"), (body.Value<bool>("Successful"), body.Value<string>("Msg")));
        // With ReturnDetailInfo set, Data.Message carries the exception's message; without it, it
        // is absent.
        Assert.Equal(returnDetailInfo ? "broken" : null, (string?)body.SelectToken("Data.Message"));
    }

    [Fact]
    public async Task Middleware_answers_with_json()
    {
        // Fake logging collects log entries so the assertion below can inspect them.
        var (app, client) = await Start([], s => s.AddFakeLogging(), app => app.UseMiddleware<GlobalExceptionMiddleware>());
        var response = await client.GetAsync("/fail");
        var body = JObject.Parse(await response.Content.ReadAsStringAsync());
        // Both the HTTP status and the body's code field are 500.
        Assert.Equal((500, 500, "Something went wrong !Internal Server Error"), ((int)response.StatusCode, body.Value<int>("code"), body.Value<string>("msg")));
        Assert.Contains(app.Services.GetFakeLogCollector().GetSnapshot(), log => log.Exception?.Message == "broken");
    }
}
