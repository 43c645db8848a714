/*
 * Declares the actions a contents handler can be asked for and the contract a contents plugin
 * implements: a capability check, a listing of handled entries, preview and full-view link
 * builders, and producing output or a thumbnail Bitmap for a file, optionally narrowed to an entry
 * named by archivedFileName.
 */
using System.Collections.Generic;
using System.Web;

namespace DirListModule
{
    public enum ContentsHandlingAction {CreateThumbnail, CreatePreview, CreateOriginal};

    internal interface IContentsHanderPlugin {
        bool CanHandleContents(HttpContext context, string virtualPath, string realPath, string archivedFileName);
        IEnumerable<string> RetreiveHandleContents(HttpContext context, string virtualPath, string realPath);
        string CreatePreviewLink(HttpContext context, string virtualPath, string realPath, string archivedFileName, int imageSize);
        string CreateFullViewLink(HttpContext context, string virtualPath, string realPath, string archivedFileName);
        void HandleContents(HttpContext context, string virtualPath, string realPath, string archivedFileName, int imageSize, ContentsHandlingAction action);
        System.Drawing.Bitmap GetThumbnailImage(HttpContext context, string virtualPath, string realPath, string archivedFileName, int imageSize);
    }
}
