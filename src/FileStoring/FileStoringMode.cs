namespace DalviZa.Common.FileStoring;
/// <summary>
/// The storage back ends a container can use.
/// </summary>
public enum FileStoringMode
{
    FileSystem = 1,
    Mongo = 2,
    Minio = 3,
    OBS = 4,
    OSS = 5,
}
