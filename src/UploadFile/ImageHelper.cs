/*
 * Shrinks an image to half its width and height and re-encodes it as JPEG into a new in-memory
 * stream. That stream is positioned at zero, or the method returns null when encoding fails. The
 * class holds no state between calls, and the upload registration adds it as a singleton.
 */
using DalviZa.Common.UploadFile.Extensions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;

namespace DalviZa.Common.UploadFile;

public class ImageHelper : IImageHelper
{
        /// <summary>
        /// 图片等比例压缩
        /// </summary>
        /// <param name="origin">原图流</param>
        public Stream ImageCompress(Stream origin, int quality)
        {
                #region 压缩
                var buffer = origin.ToMemoryStream();
                // ToMemoryStream has read origin to its end: the image is decoded from the copy.
                buffer.Position = 0;
                using (var image = Image.Load(buffer))
                {
                        // Integer division halves each side, so an 801×601 image becomes 400×300.
                        image.Mutate(x => x.Resize(image.Width / 2, image.Height / 2));
                        var outputStream = new MemoryStream();
                        try
                        {
                                if (quality == 0 || quality > 100)
                                {
                                        quality = 100;
                                }
                                // Built after the check above, so that 0 or over 100 encodes at 100.
                                var encoder = new JpegEncoder { Quality = quality, };
                                // The encoded bytes go into a stream the caller then owns.
                                // Rewinding it to position zero lets the caller read it from the
                                // start without seeking.
                                image.Save(outputStream, encoder);
                                outputStream.Position = 0;
                        }
                        catch
                        {
                                // On any encoding error, the partly written stream is released and
                                // the caller gets null instead of an exception.
                                outputStream.Dispose();
                                return null;
                        }
                        finally
                        {
                                if (image != null)
                                {
                                        image.Dispose();
                                }
                        }
              
                        return outputStream;
                }
                #endregion
        }
}
