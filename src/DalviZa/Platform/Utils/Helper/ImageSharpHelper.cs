/*
 * Image helpers over ImageSharp.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

namespace DalviZa.Platform.Utils.Helper;

public static class ImageSharpHelper
{
    /// <summary>
    /// Resizes in place. With no size the image stays as it is; with one size the other follows
    /// the aspect ratio; with both the image takes exactly that size.
    /// </summary>
    public static void ResizeImage(Image image, int? width, int? height)
    {
        if (width == null && height == null)
        {
            return;
        }
        // ImageSharp keeps the aspect ratio for a side given as 0.
        image.Mutate(x => x.Resize(width ?? 0, height ?? 0));
    }
}
