// An example host of the library: uploads on local disk, their records in the in-memory FreeSql
// stand-in (stubs/FreeSql), failures answered as JSON.
using DalviZa.Common.UploadFile;
using DalviZa.Platform.Filters;
using FreeSql;
using Newtonsoft.Json;

var builder = WebApplication.CreateBuilder(args);
// UseUploadStaticFiles needs UploadDir as an existing absolute folder: here, beside the app.
var uploadDir = Path.Combine(builder.Environment.ContentRootPath, builder.Configuration["FileUploadOptions:UploadDir"]!);
builder.Configuration["FileUploadOptions:UploadDir"] = Directory.CreateDirectory(uploadDir).FullName;
builder.Services.AddUploadFile();
builder.Services.AddSingleton<IFreeSql, InMemoryFreeSql>();

var app = builder.Build();
app.UseGlobalExceptionHandler();
app.UseUploadStaticFiles();

// The library's results are written by Newtonsoft, as its own error replies are.
static IResult Json(object result) => Results.Content(JsonConvert.SerializeObject(result), "application/json");

app.MapPost("/files", async (IFormFile file, string module, IFileHelper files, IFreeSql fsql) =>
{
    await using var stream = file.OpenReadStream();
    return Json(await files.SaveFileAsync(stream, fsql, file.FileName, module));
}).DisableAntiforgery();
app.MapGet("/files/{code}", async (string code, IFileHelper files, IFreeSql fsql) =>
    await files.GetFileByteByCodeAsync(fsql, code) is { } bytes ? Results.File(bytes, "application/octet-stream") : Results.NotFound());
app.MapDelete("/files/{code}", async (string code, IFileHelper files, IFreeSql fsql) =>
    Json(await files.RemoveFileAsync(fsql, code, "example")));
app.MapGet("/fail", string () => throw new InvalidOperationException("This endpoint always fails."));

app.Run();
