/*
 * Registers a Minio-backed file provider on a file storing builder. It binds Minio settings from
 * the builder's configuration and copies them into the options system. It builds one Minio client,
 * where each setting prefers the newer property and falls back to its obsolete Minio-prefixed
 * twin. It then registers that client as a singleton and the provider as transient.
 */
using System;
using DalviZa.Common.FileStoring;
using DalviZa.Common.FileStoring.Minio;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Minio;


namespace DalviZa.Common.FileStoring.Minio
{
    public static class MinioFileProviderConfigurationExtensions
    {
        /// <summary>
        /// 使用 Minio 文件系统
        /// </summary>
        public static IFileStoringBuilder UseMinio(this IFileStoringBuilder builder)
        {
            builder.Services.AddOptions();

            // Configuration is bound once, and this single snapshot feeds both the registered
            // options and the client built below.
            var options = builder.Configuration.Get<MinioFileProviderOptions>();
            // ContainerName comes from the builder rather than from configuration, and the legacy
            // values are copied alongside the new ones.
            builder.Services.Configure<MinioFileProviderOptions>(a =>
            {
                a.ContainerName = builder.ContainerName;
                a.EndPoint = options.EndPoint;
                a.AccessKey = options.AccessKey;
                a.SecretKey = options.SecretKey;
                a.WithSSL = options.WithSSL;
                a.CreateBucketIfNotExists = options.CreateBucketIfNotExists;
                a.DefaultBucketName = options.DefaultBucketName;

                a.MinioWithSSL = options.MinioWithSSL;
                a.MinioEndpoint = options.MinioEndpoint;
                a.MinioAccessKey = options.MinioAccessKey;
                a.MinioSecretKey = options.MinioSecretKey;
            });


            // The ?? fallback uses a legacy value only when the newer one is null; e.g. EndPoint
            // null and MinioEndpoint "host:9000" gives "host:9000".
            var minioClientBuilder = new MinioClient()
                .WithEndpoint(options.EndPoint ?? options.MinioEndpoint)
                .WithCredentials(options.AccessKey ?? options.MinioAccessKey, options.SecretKey ?? options.MinioSecretKey)
                // Ranged reads fail on Minio 7.0.0's own handling of 206: see PartialContentAsOkHandler.
                .WithHttpClient(PartialContentAsOkHandler.HttpClient())
            ;

            // Either the newer WithSSL flag or the legacy MinioWithSSL flag makes the client connect over SSL.
            if(options.WithSSL || options.MinioWithSSL)
            {
                minioClientBuilder.WithSSL();
            }

            // The client is built once here, so every consumer resolving it from the container
            // shares this one instance.
            builder.Services.AddSingleton(minioClientBuilder.Build());
            // Each resolution of IFileProvider creates a new MinioFileProvider.
            builder.Services.AddTransient<IFileProvider, MinioFileProvider>();
            
            return builder;
        }
    }

    public class MinioFileProviderOptions : FileProviderOptionsBase, IOptions<MinioFileProviderOptions>
    {
        /// <summary>
        /// Returning itself lets the object stand in directly wherever
        /// IOptions&lt;MinioFileProviderOptions&gt; is expected.
        /// </summary>
        public MinioFileProviderOptions Value => this;


        public string? EndPoint { get; set; }

        public string? AccessKey { get; set; }

        public string? SecretKey { get; set; }

        public bool WithSSL { get; set; }

        [Obsolete]
        public bool MinioWithSSL { get; set; }

        [Obsolete]
        public string? MinioEndpoint { get; set; }

        [Obsolete]
        public string? MinioAccessKey { get; set; }

        [Obsolete]
        public string? MinioSecretKey { get; set; }

        /// <summary>
        /// These defaults apply when configuration omits the keys.
        /// </summary>
        public bool CreateBucketIfNotExists { get; set; } = true;

        public string DefaultBucketName { get; set; } = "common";
    }
}
