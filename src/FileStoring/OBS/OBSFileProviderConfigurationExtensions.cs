using DalviZa.Common.FileStoring.Minio;

namespace DalviZa.Common.FileStoring.OBS;

public static class OBSFileProviderConfigurationExtensions
{
    /// <summary>
    /// 使用华为云 OBS：其 S3 兼容接口，由 Minio 客户端访问
    /// </summary>
    public static IFileStoringBuilder UseOBS(this IFileStoringBuilder builder) => builder.UseMinioBucket();
}
