/*
 * Defines the two image actions and the contract image plugins implement; ImageHandler picks a
 * plugin through CanHandleImage, then calls HandleImage with an action and size, or asks it for
 * preview and full-view link markup.
 */
using System.Web;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace DirListModule
{
    public enum ImageHandlingAction {CreateThumbnail, CreatePreview};
    /// <summary>
    /// Interface for ImageHander
    /// </summary>
    internal interface IImageHanderPlugin {
        bool CanHandleImage(HttpContext context, string virtualPath, string realPath);
        string CreatePreviewLink(HttpContext context, string virtualPath, string realPath, int imageSize);
        string CreateFullViewLink(HttpContext context, string virtualPath, string realPath);
        void HandleImage(HttpContext context, string virtualPath, string realPath, int imageSize, ImageHandlingAction action);
        Bitmap GetThumbnailImage(HttpContext context, string virtualPath,string realPath, int imageSize);
    }
}
