/*
 * Wraps the rest of the pipeline. When a later component throws, it logs the exception and writes
 * a fixed message as JSON instead of letting the exception propagate. Any failure while writing that
 * reply is rethrown unchanged.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace DalviZa.Common.GlobalException;

public class GlobalExceptionMiddleware
{
    private readonly RequestDelegate _next;//下一个请求

    readonly ILogger _logger;
    public GlobalExceptionMiddleware(RequestDelegate next
        , ILogger<GlobalExceptionMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext httpContext)
    {
        try
        {
            // Exceptions from every downstream middleware and endpoint land in the catch below, so
            // only components registered after this one are covered.
            await _next(httpContext);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            await HandleGlobalExceptionAsync(httpContext, ex);
        }
    }

    /// <summary>
    /// 处理异常
    /// </summary>
    private static Task HandleGlobalExceptionAsync(HttpContext context, Exception exception)
    {
        try
        {
            //错误默认响应内容
            context.Response.ContentType = "application/json";
            // The status is set to 500 before the body is built, so the reply's code field reads
            // 500. Setting it after the response has started throws, and the catch rethrows that.
            context.Response.StatusCode = StatusCodes.Status500InternalServerError;
            return context.Response.WriteAsync(JsonConvert.SerializeObject(new { code = context.Response.StatusCode, msg = "Something went wrong !Internal Server Error" }));
        }
        catch (Exception)
        {

            throw;
        }

    }

}
