/*
 * Serves image requests addressed as a file path plus the configured ImageHandlerExt suffix,
 * dispatching on the action query value. Thumbnail and preview actions go to an image plugin
 * chosen by FindSuitableImageHanderPlugin, with a static unknown-file icon when none fits, while
 * the two page actions write whole HTML pages. Plugin lookup is cached per file extension in a
 * static dictionary shared by all requests. Both pages build a breadcrumb from the request path,
 * previous and next links from DirListModule.GetNextFileUrl, and arrow-key navigation through
 * writeKeyEventProcessor, and each of those links re-targets this handler with the same suffix.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Web;
using System.IO;
using System.Drawing;
using System.Configuration;

namespace DirListModule
{
    /// <summary>
    /// Holds no instance state; its fields are static and shared by every request it serves.
    /// </summary>
    public class ImageHandler : ImageHandlerBase
    {
        /// <summary>
        /// Default Image Handler.
        /// </summary>
        static IImageHanderPlugin defaultImageHandler = new DefaultImageHandler();
        /// <summary>
        /// Image Handler plugins.
        /// </summary>
        static IImageHanderPlugin[] ImageHandlers = new IImageHanderPlugin[0];
        /// <summary>
        /// Supported extentions. If not, DefaultImageHandler supports.
        /// </summary>
        static ConcurrentDictionary<string, IImageHanderPlugin> supportedExtensions = new ConcurrentDictionary<string, IImageHanderPlugin>();

        /// <summary>
        /// Chooses the plugin for a file: the extension cache first, then the plugin list in order,
        /// then the default handler, returning null when none accepts. The result, null included,
        /// is stored under the extension, so later files with that extension reuse it without
        /// CanHandleImage being called again. Keys are compared case-sensitively, so ".JPG" and
        /// ".jpg" are probed and cached separately.
        /// </summary>
        internal static IImageHanderPlugin FindSuitableImageHanderPlugin(HttpContext context, string virtualPath, string realPath)
        {
            string ext = Path.GetExtension(realPath);
            if (supportedExtensions.ContainsKey(ext))
            {
                return supportedExtensions[ext];
            }
            // FirstOrDefault stops at the first plugin whose CanHandleImage returns true, so list
            // order sets priority; the list starts empty.
            IImageHanderPlugin impl = ImageHandlers.FirstOrDefault(
                p => p.CanHandleImage(context, virtualPath, realPath));
                
            // The default handler is consulted only when no plugin in the list accepted the file.
            if (impl == null && defaultImageHandler.CanHandleImage(context, virtualPath, realPath))
            {
                impl = defaultImageHandler;
            }
            // If two requests probe the same new extension at once, TryAdd keeps whichever entry
            // was stored first; each caller still returns its own result.
            if (!supportedExtensions.ContainsKey(ext))
            {
                supportedExtensions.TryAdd(ext, impl);
            }
            return impl;
        }

        /// <summary>
        /// Entry point: recovers the file path from the request, maps it to disk and dispatches on
        /// the action query value. Any exception, such as a missing ImageHandlerExt setting or a
        /// path shorter than the suffix, ends in the catch below with its HTML-encoded message
        /// written to the response.
        /// </summary>
        public override void ProcessRequest(HttpContext context)
        {
            try
            {
                HttpRequest request = context.Request;
                HttpResponse response = context.Response;
                string ImageHandlerExt = ConfigurationManager.AppSettings["ImageHandlerExt"];
                // Strips the suffix by length without checking that it is present: if
                // ImageHandlerExt were ".x", "/pics/a.jpg.x" becomes "/pics/a.jpg".
                string virtualPath = request.Path.Substring(0, request.Path.Length - ImageHandlerExt.Length);
                string realPath = request.MapPath(virtualPath);
                    
                
                string action = request.QueryString.Get("action");
                // Matching is exact and case-sensitive; a missing action is null and falls to the
                // default branch.
                switch (action)
                {
                    case "CreateThumbnail":
                        {
                            // The thumbnail size is read from the request and also used for the
                            // fallback icon.
                            int size = GetThumbnailImageSize(request);
                            IImageHanderPlugin impl = FindSuitableImageHanderPlugin(context, virtualPath, realPath);
                            if (impl != null)
                            {
                                impl.HandleImage(context, virtualPath, realPath, size, ImageHandlingAction.CreateThumbnail);
                            }
                            else
                            {
                                // Neither a plugin nor the default handler accepts this file, so
                                // the unknown-file icon is served at the requested size.
                                HandleStaticImage(context, ImageHandlerBase.STATIC_FILE_ICON_UNKNOWN, size);
                            }
                        }
                        break;
                    case "CreatePreview":
                        {
                            // Same flow as CreateThumbnail, with the preview size and action.
                            int size = GetPreviewImageSize(request);
                            IImageHanderPlugin impl = FindSuitableImageHanderPlugin(context, virtualPath, realPath);
                            if (impl != null)
                            {
                                impl.HandleImage(context, virtualPath, realPath, size, ImageHandlingAction.CreatePreview);
                            }
                            else
                            {
                                ImageHandlerBase.HandleStaticImage(context, ImageHandlerBase.STATIC_FILE_ICON_UNKNOWN, size);
                            }
                        }
                        break;
                    case "CreatePreviewPage":
                        createPreviewPage(context, virtualPath, realPath);
                        break;
                    case "CreateFullViewPage":
                        createFullViewPage(context, virtualPath, realPath);
                        break;
                    default:
                        // Unrecognised or missing actions get a fixed message as the whole
                        // response.
                        response.Write("不明なアクションです。");
                        break;
                }
            }
            catch (Exception ex)
            {
            	context.Response.Write(HttpUtility.HtmlEncode(ex.Message));
            }
        }

        /// <summary>
        /// Writes the preview page: a head with theme styles and lazy-loading scripts, a
        /// breadcrumb, a three-item list holding the previous neighbour's thumbnail, the current
        /// file's preview and the next neighbour's thumbnail, then arrow-key navigation and a
        /// delayed thumbnail loader. The head is written before the try, so a later error leaves a
        /// partial page followed by the encoded message.
        /// </summary>
        private void createPreviewPage(HttpContext context, string virtualPath, string realPath)
        {
            HttpRequest request = context.Request;
            HttpResponse response = context.Response;
            string ImageHandlerExt = ConfigurationManager.AppSettings["ImageHandlerExt"];

            // From here on virtualPath is the escaped form; it is written into hrefs and also
            // passed to the plugin lookup and to CreatePreviewLink.
            virtualPath = DirListModule.EscapeFileName(virtualPath, null);
            // Text from GetParametersText appended to every link generated here, so each follow-up
            // request receives the same values back.
            string parameters = ImageHandlerBase.GetParametersText(request);
            int size = GetPreviewImageSize(request);
            response.Write("<!DOCTYPE HTML><html><head><meta http-equiv=\"content-type\" content=\"text/html; charset=UTF-8\">" +
                           "<title>" + HttpUtility.HtmlEncode(Path.GetFileName(realPath)) + "</title>");
            DirListModule.GetPhysicalThemeDir(context);
            // Theme URL: the application root with one trailing slash, then the theme directory
            // with backslashes turned into slashes; the file names below are appended with no
            // separator of their own.
            var dir = request.ApplicationPath.TrimEnd('/') + '/' + DirListModule.GetThemeDirectory(context).Replace("\\", "/");
            string cssVirtualPath1 = dir + "style.css";
            string cssVirtualPath2 = dir + "style.ashx?" + parameters;
            response.Write("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + cssVirtualPath1 + "\">\n");
            response.Write("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + cssVirtualPath2 + "\">\n");
            // Script paths use the fixed themes folder rather than the theme directory.
            string js = context.Request.ApplicationPath.TrimEnd('/') + "/themes/";
            response.Write("<script src=\"" + js + "jquery.js\" type=\"text/javascript\"></script>\n" +
                           "<script src=\"" + js + "jquery.lazyload.js\" type=\"text/javascript\"></script>\n");
            // lazyload copies each img.thumbnail's data-original URL into src once the image comes
            // within 200 pixels of the viewport.
            response.Write("<script type=\"text/javascript\">$(function(){" +
                           "$(\"img.thumbnail\").lazyload({ threshold : 200, effect : \"fadeIn\" });});</script>\n");
            response.Write("</head><body>\n");
            try
            {
                // Breadcrumb: each directory segment links to its listing and the last links to
                // the original file without the suffix. With suffix ".x" and path "/pics/a.jpg.x",
                // parts are "", "pics", "a.jpg.x", and the links become the authority root, then
                // authority/pics/, then authority/pics/a.jpg.
                string[] parts = request.Path.Split('/');
                string href = request.Url.GetLeftPart(UriPartial.Authority);
                response.Write("<h3>プレビュー : ");
                for (int i = 0; i < parts.Length; i++)
                {
                    if (i == (parts.Length - 1))
                    {
                        // The last segment loses the suffix; if it is shorter than the suffix,
                        // Substring throws and the catch below reports it.
                        href += parts[i].Substring(0, parts[i].Length - ImageHandlerExt.Length);
                        response.Write("<a href=\"" + HttpUtility.HtmlAttributeEncode(DirListModule.EscapeFileName(href, null)) + "\">" + HttpUtility.HtmlEncode(parts[i].Substring(0, parts[i].Length - ImageHandlerExt.Length)) + "</a>");
                    }
                    else
                    {
                        // Directory segments are percent-encoded one at a time, so the slashes
                        // added between them stay literal.
                        href += Uri.EscapeDataString(parts[i]);
                        response.Write("<a href=\"" + HttpUtility.HtmlAttributeEncode(href + "/?" + parameters) + "\">" + HttpUtility.HtmlEncode(parts[i]) + "►</a>");
                        href += "/";
                    }
                }
                response.Write("</h3>\n");
                response.Write("<center><ul class=\"list\">");
                // true gives the neighbour shown on the left with ◀ and bound to the left-arrow
                // key; null means there is none.
                string previewpage_prev = DirListModule.GetNextFileUrl(context, virtualPath, realPath, true);
                // The item is opened and closed even without a neighbour, so the list always has
                // three items with the preview second.
                response.Write("<li>\n");
                if (previewpage_prev != null)
                {
                    // The img starts on loading.gif and carries its thumbnail URL in data-original
                    // for lazyload; name=previmg lets loadThumbnail below reach it.
                    response.Write("<a title=\"" + DirListModule.GetFileInfomation(realPath, null) + "\" class=thumbnail href=\"" + DirListModule.EscapeFileName(previewpage_prev, null) + ImageHandlerExt + "?action=CreatePreviewPage" + parameters + "\">\n" +
                                    "<img title=\"" + DirListModule.GetFileInfomation(realPath, null) + "\" class=thumbnail src=\"" + dir + "loading.gif\" name=\"previmg\" data-original=\"" + DirListModule.EscapeFileName(previewpage_prev, null) + ImageHandlerExt + "?action=CreateThumbnail" + parameters + "\">" +
                                    "<br>◀</A><br>\n" +
                                    "<a title=\"" + DirListModule.GetFileInfomation(realPath, null) + "\" href=\"" + DirListModule.EscapeFileName(previewpage_prev, null) + "\">" + HttpUtility.HtmlEncode(Path.GetFileName(previewpage_prev)) + "</a>\n");
                }
                response.Write("</li>\n");



                response.Write("<li class=\"li_preview\">\n");
                // Fallback when no plugin accepts the file: a text link to the full-view page.
                string tag = "<a title=\"" + DirListModule.GetFileInfomation(realPath, null) + "\" href=\"" + virtualPath + ImageHandlerExt + "?action=CreateFullViewPage" + parameters + "\">" + virtualPath + "</a>";

                IImageHanderPlugin impl = FindSuitableImageHanderPlugin(context, virtualPath, realPath);
                if (impl != null)
                {
                    // A plugin, when found, replaces the fallback with its own preview markup at
                    // the preview size.
                    tag = impl.CreatePreviewLink(context, virtualPath, realPath, size);
                }
                response.Write(tag + 
                               "<br><br>" +
                               "<a title=\"" + DirListModule.GetFileInfomation(realPath, null) + "\" href=\"" + virtualPath + "\">[オリジナル ファイルを開く]</a>");
                response.Write("</li>\n");

                // false gives the neighbour on the right, shown with ▶ and bound to the
                // right-arrow key.
                string previewpage_next = DirListModule.GetNextFileUrl(context, virtualPath, realPath, false);       // next
                response.Write("<li>\n");
                if (previewpage_next != null)
                {
                    response.Write("<a title=\"" + DirListModule.GetFileInfomation(realPath, null) + "\" class=thumbnail href=\"" + DirListModule.EscapeFileName(previewpage_next, null) + ImageHandlerExt + "?action=CreatePreviewPage" + parameters + "\">\n" +
                                    "<img title=\"" + DirListModule.GetFileInfomation(realPath, null) + "\" class=thumbnail src=\"" + dir + "loading.gif\" name=\"nextimg\" data-original=\"" + DirListModule.EscapeFileName(previewpage_next, null) + ImageHandlerExt + "?action=CreateThumbnail" + parameters + "\">" +
                                    "<br>▶</A><br>\n" +
                                    "<a title=\"" + DirListModule.GetFileInfomation(realPath, null) + "\" href=\"" + DirListModule.EscapeFileName(previewpage_next, null) + "\">" + HttpUtility.HtmlEncode(Path.GetFileName(previewpage_next)) + "</a>\n");

                }
                response.Write("</li>\n");
                response.Write("</ul></center>");
                // Left and right arrows load this same page type for the neighbours.
                writeKeyEventProcessor(ImageHandlerExt, context, previewpage_prev, previewpage_next, "CreatePreviewPage");
                // loadThumbnail sets the neighbour images directly after 500 ms, independent of
                // lazyload, and only for neighbours that exist, since an absent neighbour has no
                // named image on the page.
                response.Write("<script type=\"text/javascript\">function loadThumbnail(){\n");
                if (previewpage_prev != null)
                {
                    response.Write("document.previmg.src = \"" + DirListModule.EscapeFileName(previewpage_prev, null) + ImageHandlerExt + "?action=CreateThumbnail" + parameters + "\"\n");
                }
                if (previewpage_next != null)
                {
                    response.Write("document.nextimg.src = \"" + DirListModule.EscapeFileName(previewpage_next, null) + ImageHandlerExt + "?action=CreateThumbnail" + parameters + "\"\n");
                }
                response.Write("}\nsetTimeout(\"loadThumbnail()\", 500);\n");
                response.Write("</script>\n");

                response.Write("</body></html>");
            }
            catch (Exception ex)
            {
            	context.Response.Write(HttpUtility.HtmlEncode(ex.Message));
            }
        }

        /// <summary>
        /// Writes the full-view page: the same head and breadcrumb as the preview page, a bar with
        /// width-fit and height-fit toggles plus previous, up-to-preview and next links, the
        /// plugin's full-view markup, the navigation bar again below it, and arrow-key handling
        /// that stays on full-view pages.
        /// </summary>
        private void createFullViewPage(HttpContext context, string virtualPath, string realPath)
        {
            string ImageHandlerExt = ConfigurationManager.AppSettings["ImageHandlerExt"];
            HttpRequest request = context.Request;
            HttpResponse response = context.Response;
            string parameters = ImageHandlerBase.GetParametersText(request);
            response.Write("<!DOCTYPE HTML><html><head><meta http-equiv=\"content-type\" content=\"text/html; charset=UTF-8\">" +
                           "<title>" + HttpUtility.HtmlEncode(Path.GetFileName(realPath)) + "</title>");
            DirListModule.GetPhysicalThemeDir(context);
            var dir = request.ApplicationPath.TrimEnd('/') + '/' + DirListModule.GetThemeDirectory(context).Replace("\\", "/");
            string cssVirtualPath1 = dir + "style.css";
            string cssVirtualPath2 = dir + "style.ashx?" + parameters;
            response.Write("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + cssVirtualPath1 + "\">\n");
            response.Write("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + cssVirtualPath2 + "\">\n");
            string js = context.Request.ApplicationPath.TrimEnd('/') + "/themes/";
            response.Write("<script src=\"" + js + "jquery.js\" type=\"text/javascript\"></script>\n" +
                           "<script src=\"" + js + "jquery.lazyload.js\" type=\"text/javascript\"></script>\n");
            response.Write("<script type=\"text/javascript\">$(function(){" +
                           "$(\"img.thumbnail\").lazyload({ threshold : 200, effect : \"fadeIn\" });});</script>\n");
            response.Write("</head><body>\n");
            try
            {
                string[] parts = request.Path.Split('/');
                string href = request.Url.GetLeftPart(UriPartial.Authority);
                response.Write("<h3>フルビュー : ");
                for (int i = 0; i < parts.Length; i++)
                {
                    if (i == (parts.Length - 1))
                    {
                        href += parts[i].Substring(0, parts[i].Length - ImageHandlerExt.Length);
                        response.Write("<a href=\"" + HttpUtility.HtmlAttributeEncode(DirListModule.EscapeFileName(href, null)) + "\">" + HttpUtility.HtmlEncode(parts[i].Substring(0, parts[i].Length - ImageHandlerExt.Length)) + "</a>");
                    }
                    else
                    {
                        href += Uri.EscapeDataString(parts[i]);
                        response.Write("<a href=\"" + HttpUtility.HtmlAttributeEncode(href + "/?" + parameters) + "\">" + HttpUtility.HtmlEncode(parts[i]) + "►</a>");
                        href += "/";
                    }
                }
                response.Write("</h3>\n");

                response.Write("<center>\n");
                response.Write("<h6>\n");
                // The current sizes are copied into both toggle links so they carry over when
                // fitting is switched.
                int previewImageSize = GetPreviewImageSize(request);
                int thumbnailImageSize = GetThumbnailImageSize(request);
                int fullFitWidth = GetFullFitWidth(request);
                int fullFitHeight = GetFullFitHeight(request);
                // Width-fit toggle: the link carries 0 when FullFitWidth is currently 100 and 100
                // for any other value, so 100 switches off and anything else switches on. The same
                // link sets FullFitHeight to 0, so fitting to width clears height fitting.
                int tmpfullFitWidth = 100;
                if (fullFitWidth == 100) tmpfullFitWidth = 0;
                response.Write("<div style=\"float:left\">");
                // These toggle links append only these four values after the action, in place of
                // the GetParametersText string used by the other links.
                string paramW = "&PreviewSize=" + previewImageSize +
                                "&ThumbnailSize=" + thumbnailImageSize +
                                "&FullFitWidth=" + tmpfullFitWidth +
                                "&FullFitHeight=" + 0;
                response.Write("<a title=\"" + DirListModule.GetFileInfomation(realPath, null) + "\" href=\"" + DirListModule.EscapeFileName(virtualPath, null) + ImageHandlerExt + "?action=CreateFullViewPage" + paramW + "\">" +
                               "　⇔　</a>");
                response.Write("</div>");

                // Height-fit toggle, mirroring the width one: 100 becomes 0, any other value
                // becomes 100, and FullFitWidth is reset to 0.
                int tmpfullFitHeight = 100;
                if (fullFitHeight == 100) tmpfullFitHeight = 0;
                response.Write("<div style=\"float:right\">");
                string paramH = "&PreviewSize=" + previewImageSize +
                                "&ThumbnailSize=" + thumbnailImageSize +
                                "&FullFitWidth=" + 0 +
                                "&FullFitHeight=" + tmpfullFitHeight;
                response.Write("<a title=\"" + DirListModule.GetFileInfomation(realPath, null) + "\" href=\"" + DirListModule.EscapeFileName(virtualPath, null) + ImageHandlerExt + "?action=CreateFullViewPage" + paramH + "\">" +
                               "　⇕　</a>");
                response.Write("</div>");

                

                // When a neighbour is missing, ideographic spaces take the arrow's place so the ▲
                // link keeps its position.
                string fullpage_prev = DirListModule.GetNextFileUrl(context, virtualPath, realPath, true);
                if (fullpage_prev != null)
                {
                    response.Write("<a title=\"" + DirListModule.GetFileInfomation(realPath, null) + "\" href=\"" + DirListModule.EscapeFileName(fullpage_prev, null) + ImageHandlerExt + "?action=CreateFullViewPage" + parameters + "\">" +
                                    "　◀　</a>");
                }
                else
                {
                    response.Write("　　　");
                }
                // ▲ returns to the preview page of the same file with the current parameters.
                response.Write("　" +
                               "<a title=\"" + DirListModule.GetFileInfomation(realPath, null) + "\" href=\"" + DirListModule.EscapeFileName(virtualPath, null) + ImageHandlerExt + "?action=CreatePreviewPage" + parameters + "\">" +
                               "▲</a>　");

                string fullpage_next = DirListModule.GetNextFileUrl(context, virtualPath, realPath, false);
                if (fullpage_next != null)
                {
                    response.Write("<a title=\"" + DirListModule.GetFileInfomation(realPath, null) + "\" href=\"" + DirListModule.EscapeFileName(fullpage_next, null) + ImageHandlerExt + "?action=CreateFullViewPage" + parameters + "\">" +
                                    "　▶　</a>");
                }
                else
                {
                    response.Write("　　　");
                }
                response.Write("</h6>");


                // Here the lookup receives the unescaped path, unlike the preview page; in both
                // cases the cache key comes from realPath's extension.
                IImageHanderPlugin impl = FindSuitableImageHanderPlugin(context, virtualPath, realPath);
                // Fallback: a link to the original file whose text is the HTML-encoded virtual
                // path.
                string tag = "<a title=\"" + DirListModule.GetFileInfomation(realPath, null) + "\" href=\"" + DirListModule.EscapeFileName(virtualPath, null) + "\">" + HttpUtility.HtmlEncode(virtualPath) + "</a>";
                if (impl != null)
                {
                    tag = impl.CreateFullViewLink(context, virtualPath, realPath);
                }
                response.Write(tag + "<br>");
                response.Write("<div style=\"float:center\">");
                response.Write("<h6>\n");
                // Second copy of the navigation bar, written below the image.
                if (fullpage_prev != null)
                {
                    response.Write("<a title=\"" + DirListModule.GetFileInfomation(realPath, null) + "\" href=\"" + DirListModule.EscapeFileName(fullpage_prev, null) + ImageHandlerExt + "?action=CreateFullViewPage" + parameters + "\">" +
                                    "　◀　</a>");
                }
                else
                {
                    response.Write("　　　");
                }
                response.Write("　" +
                               "<a title=\"" + DirListModule.GetFileInfomation(realPath, null) + "\" href=\"" + DirListModule.EscapeFileName(virtualPath, null) + ImageHandlerExt + "?action=CreatePreviewPage" + parameters + "\">" +
                               "▲</a>　");
                if (fullpage_next != null)
                {
                    response.Write("<a title=\"" + DirListModule.GetFileInfomation(realPath, null) + "\" href=\"" + DirListModule.EscapeFileName(fullpage_next, null) + ImageHandlerExt + "?action=CreateFullViewPage" + parameters + "\">" +
                                    "　▶　</a><br>");
                }
                else
                {
                    response.Write("　　　");
                }
                response.Write("</h6>");
                response.Write("</div>");
                response.Write("</center>");
                // Arrow keys move to the neighbours' full-view pages.
                writeKeyEventProcessor(ImageHandlerExt, context, fullpage_prev, fullpage_next, "CreateFullViewPage");
                response.Write("</body></html>");

            }
            catch (Exception ex)
            {
            	context.Response.Write(HttpUtility.HtmlEncode(ex.Message));
            }
        }

        /// <summary>
        /// Emits a document.onkeydown handler that sends the browser to a neighbour's page for the
        /// given action when the left (37) or right (39) arrow key is pressed, appending the
        /// current parameters. A branch is written only for a non-null neighbour, so with neither
        /// the handler ignores every key.
        /// </summary>
        private static void writeKeyEventProcessor(string ImageHandlerExt, HttpContext context, string prevfn, string nextfn, string action)
        {
            HttpRequest request = context.Request;
            HttpResponse response = context.Response;
            string parameters = ImageHandlerBase.GetParametersText(request);

            response.Write("<script type=\"text/javascript\">document.onkeydown = function(e){\n");
            // A null event argument means the browser supplies the event through window.event, so
            // the key code and the cancellation fall back to the older event properties.
            response.Write("    if (e != null) { keycode = e.which; } else { keycode = event.keyCode; }\n");
            if (prevfn != null)
            {
                // After navigation starts, the default action and bubbling are cancelled so the
                // arrow key does not also scroll the page.
                response.Write("    if(keycode == 37){ " +
                                     "location.href = \"" + DirListModule.EscapeFileName(prevfn, null) + ImageHandlerExt +
                                         "?action=" + action + parameters + "\";\n" +
                                     " if (e != null) {  e.preventDefault(); e.stopPropagation(); }else{ event.returnValue = false; event.cancelBubble = true; } }\n");
            }
            if (nextfn != null)
            {
                response.Write("    if(keycode == 39){ " +
                                     "location.href = \"" + DirListModule.EscapeFileName(nextfn, null) + ImageHandlerExt +
                                         "?action=" + action + parameters + "\";\n" +
                                    " if (e != null) {  e.preventDefault(); e.stopPropagation(); }else{ event.returnValue = false; event.cancelBubble = true; } }\n");
            }
            response.Write("}\n</script>\n");
        }
    }
}
