/*
 * Settings read by the global exception handler: whether failure responses carry exception
 * details, off by default, and the message those responses use.
 */
using Microsoft.Extensions.Options;

namespace DalviZa.Platform.Filters
{
    /// <summary>
    /// 全局异常配置
    /// </summary>
    public class GlobalExceptionOptions : IOptions<GlobalExceptionOptions>
    {
        /// <summary>
        /// Returning itself lets an instance be used directly where IOptions is expected.
        /// </summary>
        public GlobalExceptionOptions Value => this;
        /// <summary>
        /// 是否返回详情
        /// </summary>
        public bool ReturnDetailInfo { get; set; }

        /// <summary>
        /// 默认错误提示
        /// </summary>
        public string DefaultErrorMsg { get; set; } = "系统内部错误";
    }
}
