/*
 * Storage over an S3 client (Minio's). For MinIO a storing name's first segment is the bucket and
 * the rest the object key, and a name without one goes to the default bucket; for OBS and OSS
 * (UseMinioBucket) the whole name is the key in the one configured bucket.
 */
using System.Net;
using Microsoft.Extensions.Options;
using Minio;
using Minio.DataModel.Args;
using Minio.Exceptions;

namespace DalviZa.Common.FileStoring.Minio;

public class MinioFileProvider : IFileProvider
{
    private readonly IMinioClient _client;
    private readonly string _containerName;
    private readonly bool _createBucketIfNotExists;
    private readonly string _bucketName;
    private readonly bool _singleBucket;

    public MinioFileProvider(IMinioClient client, IOptions<MinioFileProviderOptions> options)
        : this(client, options.Value.ContainerName, options.Value.CreateBucketIfNotExists, options.Value.DefaultBucketName, singleBucket: false)
    {
    }

    internal MinioFileProvider(IMinioClient client, string containerName, bool createBucketIfNotExists, string bucketName, bool singleBucket)
    {
        _client = client;
        _containerName = containerName;
        _createBucketIfNotExists = createBucketIfNotExists;
        _bucketName = bucketName;
        _singleBucket = singleBucket;
    }

    public string ContainerName() => _containerName;

    private (string Bucket, string Key) Locate(string name)
    {
        var slash = name.IndexOf('/');
        return _singleBucket || slash <= 0 ? (_bucketName, name) : (name[..slash], name[(slash + 1)..]);
    }

    public async Task SaveAsync(string name, Stream stream, bool overrideExisting = false, CancellationToken cancellationToken = default)
    {
        if (!overrideExisting && await ExistsAsync(name, cancellationToken))
        {
            throw new IOException($"文件已存在: {name}");
        }
        var (bucket, key) = Locate(name);
        if (_createBucketIfNotExists && !await _client.BucketExistsAsync(new BucketExistsArgs().WithBucket(bucket), cancellationToken))
        {
            await _client.MakeBucketAsync(new MakeBucketArgs().WithBucket(bucket), cancellationToken);
        }
        // The object's size must be known up front: only a stream that can't tell it is read into memory.
        var data = stream;
        if (!stream.CanSeek)
        {
            data = new MemoryStream();
            await stream.CopyToAsync(data, cancellationToken);
            data.Position = 0;
        }
        await _client.PutObjectAsync(new PutObjectArgs().WithBucket(bucket).WithObject(key)
            .WithStreamData(data).WithObjectSize(data.Length - data.Position), cancellationToken);
    }

    public async Task<bool> DeleteAsync(string name, CancellationToken cancellationToken = default)
    {
        if (!await ExistsAsync(name, cancellationToken))
        {
            return false;
        }
        var (bucket, key) = Locate(name);
        await _client.RemoveObjectAsync(new RemoveObjectArgs().WithBucket(bucket).WithObject(key), cancellationToken);
        return true;
    }

    public async Task<bool> ExistsAsync(string name, CancellationToken cancellationToken = default)
    {
        var (bucket, key) = Locate(name);
        try
        {
            await _client.StatObjectAsync(new StatObjectArgs().WithBucket(bucket).WithObject(key), cancellationToken);
            return true;
        }
        catch (Exception e) when (e is ObjectNotFoundException or BucketNotFoundException)
        {
            return false;
        }
    }

    public async Task<Stream> GetAsync(string name, CancellationToken cancellationToken = default) =>
        await GetOrNullAsync(name, cancellationToken) ?? throw new FileNotFoundException($"文件不存在: {name}");

    public Task<Stream> GetOrNullAsync(string name, CancellationToken cancellationToken = default) =>
        GetOrNullAsync(name, args => args, cancellationToken);

    public Task<Stream> GetOrNullAsync(string name, long offset, long length, CancellationToken cancellationToken = default) =>
        GetOrNullAsync(name, args => args.WithOffsetAndLength(offset, length), cancellationToken);

    private async Task<Stream> GetOrNullAsync(string name, Func<GetObjectArgs, GetObjectArgs> range, CancellationToken cancellationToken)
    {
        var (bucket, key) = Locate(name);
        var data = new MemoryStream();
        try
        {
            await _client.GetObjectAsync(range(new GetObjectArgs().WithBucket(bucket).WithObject(key)
                .WithCallbackStream((stream, token) => stream.CopyToAsync(data, token))), cancellationToken);
        }
        catch (Exception e) when (e is ObjectNotFoundException or BucketNotFoundException)
        {
            return null;
        }
        data.Position = 0;
        return data;
    }

    /// <summary>
    /// A link under the client's own endpoint, with its scheme (https when it connects over SSL).
    /// </summary>
    public string DirectLink(string name)
    {
        var (bucket, key) = Locate(name);
        return $"{_client.Config.Endpoint}/{bucket}/{key}";
    }
}

/// <summary>
/// Minio 7.0.0 takes the 206 Partial Content answer to a ranged GET for an error and throws
/// PartialContentException, so the clients here get an HttpClient that hands a 206 on as 200.
/// </summary>
internal class PartialContentAsOkHandler() : DelegatingHandler(new HttpClientHandler())
{
    public static HttpClient HttpClient() => new(new PartialContentAsOkHandler());

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken);
        if (response.StatusCode == HttpStatusCode.PartialContent)
        {
            response.StatusCode = HttpStatusCode.OK;
        }
        return response;
    }
}

/// <summary>
/// Options of a store that keeps every file in one bucket (OBS, OSS).
/// </summary>
public class BucketFileProviderOptions : FileProviderOptionsBase
{
    public string EndPoint { get; set; }
    public string AccessKey { get; set; }
    public string SecretKey { get; set; }
    public bool WithSSL { get; set; }
    public string BucketName { get; set; }
}

public static class BucketFileProviderConfigurationExtensions
{
    /// <summary>
    /// One bucket over the S3 API, with its own client and container name per registration; the
    /// bucket is made when missing.
    /// </summary>
    internal static IFileStoringBuilder UseMinioBucket(this IFileStoringBuilder builder)
    {
        var options = builder.Configuration.Get<BucketFileProviderOptions>() ?? new BucketFileProviderOptions();
        var containerName = builder.ContainerName;
        var client = new MinioClient().WithEndpoint(options.EndPoint).WithCredentials(options.AccessKey, options.SecretKey)
            .WithSSL(options.WithSSL).WithHttpClient(PartialContentAsOkHandler.HttpClient()).Build();
        builder.Services.AddTransient<IFileProvider>(_ => new MinioFileProvider(client, containerName,
            createBucketIfNotExists: true, options.BucketName, singleBucket: true));
        return builder;
    }
}
