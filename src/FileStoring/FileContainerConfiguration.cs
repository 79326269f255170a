/*
 * Holds the configuration section name to read, "FilePrivider" unless set, and the storage mode.
 */
namespace DalviZa.Common.FileStoring;

public class FileContainerConfiguration
{
    /// <summary>
    /// 配置文件节点名称
    /// </summary>
    public string ConfigSection { get; set; } = "FilePrivider";

    /// <summary>
    /// 存储模式
    /// </summary>
    public FileStoringMode Mode { get; set; }
}
