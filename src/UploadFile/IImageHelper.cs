/*
 * Compresses an image stream at an integer quality and returns a stream.
 */
namespace DalviZa.Common.UploadFile;

public interface IImageHelper
{
    Stream ImageCompress(Stream origin, int quality);
}
