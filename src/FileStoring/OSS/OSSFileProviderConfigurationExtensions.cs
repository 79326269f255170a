using DalviZa.Common.FileStoring.Minio;

namespace DalviZa.Common.FileStoring.OSS;

public static class OSSFileProviderConfigurationExtensions
{
    /// <summary>
    /// 使用阿里云 OSS：其 S3 兼容接口，由 Minio 客户端访问
    /// </summary>
    public static IFileStoringBuilder UseOSS(this IFileStoringBuilder builder) => builder.UseMinioBucket();
}
