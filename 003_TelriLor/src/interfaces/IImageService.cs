/*
 * Contract for resizing the image at a given path, returning a bool result.
 */
namespace TelriLor
{
    public interface IImageService
    {
        bool ResizeImage(string path);
    }
}
