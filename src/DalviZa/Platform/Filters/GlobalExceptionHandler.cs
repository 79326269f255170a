/*
 * Installs an exception-handling branch that turns any unhandled exception into a JSON failure
 * body sent with HTTP 200. The JSON is first written into a memory buffer; the original response
 * body is then restored and the buffer copied into it. Options from DI choose between a generic
 * message and a result that also carries the exception. Errors raised inside the handler itself
 * are printed to the console and rethrown.
 */
using System;
using System.IO;
using DalviZa.Platform.Result;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace DalviZa.Platform.Filters
{
    /// <summary>
    /// 异常处理过滤器
    /// </summary>
    public static class GlobalExceptionHandler
    {
        public static void UseGlobalExceptionHandler(this IApplicationBuilder app)
        {
            app.UseExceptionHandler(errorApp =>
            {
                errorApp.Run(async context =>
                {
                    try
                    {
                        // The status is forced to 200, so clients must detect failure from the
                        // result model, not the HTTP code.
                        context.Response.StatusCode = StatusCodes.Status200OK;
                        context.Response.ContentType = "application/json; charset=utf-8";
                        // 清空原始响应体，以确保我们可以完全控制响应内容
                        var originalBody = context.Response.Body;
                        MemoryStream responseMemoryStream = new MemoryStream();
                        responseMemoryStream.Seek(0, SeekOrigin.Begin);
                        // From here, WriteAsync lands in the buffer rather than the client until
                        // the original body is swapped back.
                        context.Response.Body = responseMemoryStream;
                        // 从 DI 容器中获取配置
                        var myOptions = app.ApplicationServices
                            .GetRequiredService<IOptionsMonitor<GlobalExceptionOptions>>()
                            ?.CurrentValue;
                        // Falls back to defaults if CurrentValue is null; an unregistered options
                        // service makes GetRequiredService throw instead.
                        myOptions ??= new GlobalExceptionOptions();
                        // Error can be null when the feature is absent, and in detail mode that
                        // null is passed on as is.
                        var error = context.Features.Get<IExceptionHandlerFeature>()?.Error;
                        if (!myOptions.ReturnDetailInfo)
                        {
                            var responseModel = ResultModel.Failed(myOptions.DefaultErrorMsg);
                            await context.Response.WriteAsync(JsonConvert.SerializeObject(responseModel));
                            // Rewinds the buffer, which sits at its end after writing; without
                            // this, CopyToAsync would copy nothing.
                            responseMemoryStream.Seek(0, SeekOrigin.Begin);
                            // Restores the original stream before copying, so the bytes reach the
                            // client and later code sees the real body.
                            context.Response.Body = originalBody;
                            await responseMemoryStream.CopyToAsync(originalBody);
                        }
                        else
                        {
                            // Passing the exception to ResultModel.Failed is the only difference
                            // from the branch above.
                            var responseModel = ResultModel.Failed<Exception>(myOptions.DefaultErrorMsg, error);
                            await context.Response.WriteAsync(JsonConvert.SerializeObject(responseModel));
                            responseMemoryStream.Seek(0, SeekOrigin.Begin);
                            context.Response.Body = originalBody;
                            await responseMemoryStream.CopyToAsync(originalBody);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                        // Rethrowing keeps the stack trace and lets the exception leave the
                        // handler.
                        throw;
                    }
                });
            });
        }
    }
    public class GlobalExceptionHandlerLog
    {
    }
}
