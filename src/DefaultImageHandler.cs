/*
 * Decides whether a file gets a preview and renders it, either as HTML markup or as JPEG bytes
 * written to the response. Every entry point matches the file's extension, ignoring case, against
 * four static extension lists. A match yields embedded-player markup or a movie icon, and any
 * other file goes to ImageExtractor for a thumbnail, with static icons from ImageHandlerBase as
 * the fallback. The link builders point back at the request path with the configured
 * ImageHandlerExt suffix and an action query value, and HandleImage dispatches on
 * ImageHandlingAction to the thumbnail and preview writers. Those writers share one
 * response-caching policy.
 */
using System;
using System.Web;
using System.IO;
using System.Drawing;
using System.Configuration;
using System.Linq;
using System.Drawing.Imaging;
using System.Text;

namespace DirListModule
{
    /// <summary>
    /// All members are virtual or protected, so a subclass can replace any single step while
    /// keeping the extension-matching order used here.
    /// </summary>
    public class DefaultImageHandler : IImageHanderPlugin
    {
        /// <summary>
        /// Checked last in the link builders, so an extension that is also in an earlier list never
        /// reaches this branch there. For example, ".MOV" is also in flowpHandleExtensions and gets
        /// the flowp markup.
        /// </summary>
        private static string[] wmpHandleExtensions = new[] {
            ".AVI",  ".WMV",  ".WMA",  ".MP4",  ".ASF", 
            ".WM",  ".ASX",  ".WAX",  ".WVX", 
            ".WPL",  ".DVR-MS", 
            ".WMD",  ".MPG", 
            ".MPEG",  ".M1V",  ".MP2", 
            ".MP3",  ".MPA",  ".MPE", 
            ".MPV2",  ".M3U",  ".MID",  ".MIDI", 
            ".RMI",  ".AIF",  ".AIFC",  ".AIFF", 
            ".AU",  ".SND",  ".WAV",  ".CDA",  ".IVF", 
            ".WMZ",  ".WMS",  ".MOV",  ".QT",  ".M2TS",  ".MTS" };

        private static string[] flowpHandleExtensions = new[] { ".M4V", ".F4V", ".MOV" };
        /// <summary>
        /// ".M4V" and ".F4V" also appear in flowpHandleExtensions, but the link builders test this
        /// list first, so those files get the jwp markup.
        /// </summary>
        private static string[] jwpHandleExtensions = new[] { ".FLV", ".M4V", ".F4V", ".WEBM" };
        private static string[] divxHandleExtensions = new[] { ".MKV", ".DIVX" };

        /// <summary>
        /// Returns true for any extension in the four lists without touching the file; only other
        /// files reach ImageExtractor.
        /// </summary>
        public virtual bool CanHandleImage(HttpContext context, string virtualPath, string realPath)
        {
            var ext = Path.GetExtension(realPath);
            string result;
            result = jwpHandleExtensions.FirstOrDefault(e => e.Equals(ext, StringComparison.OrdinalIgnoreCase));
            if (result != null) { return true; }
            result = flowpHandleExtensions.FirstOrDefault(e => e.Equals(ext, StringComparison.OrdinalIgnoreCase));
            if (result != null) { return true; }
            result = divxHandleExtensions.FirstOrDefault(e => e.Equals(ext, StringComparison.OrdinalIgnoreCase));
            if (result != null) { return true; }
            result = wmpHandleExtensions.FirstOrDefault(e => e.Equals(ext, StringComparison.OrdinalIgnoreCase));
            if (result != null) { return true; }

            // Any exception from the extractor, such as an unreadable file, is treated as "cannot
            // handle" rather than being passed to the caller.
            try
            {
                return ImageExtractor.CanGetThumbnail(realPath);
            }
            catch 
            {
                return false;
            }
        }

        /// <summary>
        /// Builds inline preview HTML sized from imageSize, choosing the branch by extension in the
        /// order jwp, flowp, divx, wmp, and falling back to a linked thumbnail image for everything
        /// else.
        /// </summary>
        public virtual string CreatePreviewLink(HttpContext context, string virtualPath, string realPath, int imageSize)
        {
            var req = context.Request;
            // The appsetting must be present: the fallback branch at the end subtracts its length
            // from the physical path.
            var ext = ConfigurationManager.AppSettings["ImageHandlerExt"];
            // The escaped request path is used as the media URL in every branch, and the fallback
            // also appends the configured suffix to it.
            var fileEscaped = DirListModule.EscapeFileName(req.Path, ext);
            string result;
            
            var realExt = Path.GetExtension(realPath);

            result = jwpHandleExtensions.FirstOrDefault(e => e.Equals(realExt, StringComparison.OrdinalIgnoreCase));
            if (result != null)
            {
                // TrimEnd keeps the script path from doubling the slash when the application runs
                // at the site root, where ApplicationPath is "/".
                var jwpLocation = context.Request.ApplicationPath.TrimEnd('/') + "/jwp";
                // Height is three quarters of imageSize with integer division. For example, 320
                // gives 240, and 250 gives 187.
                return @"<script type=""text/javascript"" src=""" + jwpLocation + @"/jwplayer.js""></script>
<div id=""previewElement"">読み込み中...</div><script type=""text/javascript"">
jwplayer(""previewElement"").setup({ file: """ + fileEscaped + @""",height: " + imageSize * 3 / 4 + @", width: " + imageSize + @" }); </script>";
            }
            
            result = flowpHandleExtensions.FirstOrDefault(e => e.Equals(realExt, StringComparison.OrdinalIgnoreCase));
            if (result != null)
            {
                var flowpSWFlocation = context.Request.ApplicationPath.TrimEnd('/') + "/flowp";
                return @"<script src=""" + flowpSWFlocation + @"/flowplayer.min.js""></script>
<a href=""" + fileEscaped + @"""style=""display:block;width:" + imageSize + @"px;height:" + imageSize * 3 / 4 + @"px;"" id=""player""></a>
<script language=""JavaScript"">flowplayer(""player"", """ + flowpSWFlocation + @"/flowplayer.swf"",{ clip:  { autoPlay: false, autoBuffering: true }});
</script>";
            }

            result = divxHandleExtensions.FirstOrDefault(e => e.Equals(realExt, StringComparison.OrdinalIgnoreCase));
            if (result != null)
            {
                // Object and embed both carry the same size and source, so the player gets them
                // whichever of the two elements the browser uses.
                return @"<object classid=""clsid:67DABFBF-D0AB-41fa-9C46-CC0F21721616"" width=""" + imageSize + @""" height=""" + imageSize * 3 / 4 + @""" codebase=""http://go.divx.com/plugin/DivXBrowserPlugin.cab""><param name=""custommode"" value=""none"" /><param name=""autoPlay"" value=""false"" /><param name=""src"" value=""" + fileEscaped + @""" /><embed type=""video/divx"" src=""" + fileEscaped + @""" custommode=""none"" width=""" + imageSize + @""" height=""" + imageSize * 3 / 4 + @""" autoPlay=""false""  pluginspage=""http://go.divx.com/plugin/download/""></embed></object><br />ビデオが再生されないときは、DivX Web Player for <a style=""text-decoration: underline;"" href=""http://download.divx.com/player/DivXWebPlayerInstaller.exe"">Windows</a>/<a style=""text-decoration: underline;"" href=""http://download.divx.com/player/DivXWebPlayer.dmg"">Mac</a>をインストールしてください。";
            }

            result = wmpHandleExtensions.FirstOrDefault(e => e.Equals(realExt, StringComparison.OrdinalIgnoreCase));
            if (result != null)
            {
                var wmp = @"<object classid=""CLSID:6BF52A52-394A-11d3-B153-00C04F79FAA6""id=""player"" width=""" + imageSize + @""" height=""" + imageSize * 3 / 4 + @"""><param name=""url""value=""" + fileEscaped + @""" /><param name=""src"" value=""" + fileEscaped + @""" /><param name=""showcontrols"" value=""false"" /><param name=""autostart"" value=""true"" /><!--[if !IE]>--><object type=""video/x-ms-wmv"" data=""" + fileEscaped + @""" width=""" + imageSize + @""" height=""" + imageSize * 3 / 4 + @"""><param name=""src"" value=""" + fileEscaped + @""" /><param name=""autostart"" value=""false"" /><param name=""controller"" value=""true"" /></object><!--<![endif]--><noembed>プラグインが必要です。</noembed></object>";
                // AVI files alone get an extra note with a link below the player.
                if (string.Equals(realExt, ".avi", StringComparison.OrdinalIgnoreCase))
                {
                    wmp += @"<br />このファイル(AVI)の再生に時間がかかる場合、<a style=""text-decoration: underline;"" href=""http://pfsource.xenowire.net/"">pfsource</a>(Windows用)をインストールすると改善されます。";
                }
                return wmp;
            }

            // Strips the configured suffix from the physical path to reach the real image file.
            // For example, "C:\p\a.jpg.img" with suffix ".img" becomes "C:\p\a.jpg".
            var exif = GetExif(req.PhysicalPath.Substring(0, req.PhysicalPath.Length - ext.Length));
            var parameters = ImageHandlerBase.GetParametersText(req);
            // The file information text is attribute-encoded because it is placed inside title
            // attributes.
            var info = HttpUtility.HtmlAttributeEncode(DirListModule.GetFileInfomation(realPath, exif));
            // The anchor asks for the full view page and the img asks for the preview image, and
            // both carry the current request's parameters along.
            return @"<a title=""" + info + @""" href=""" + fileEscaped + ext + @"?action=CreateFullViewPage" + parameters + @"""><img title=""" + info + @""" class=preview src=""" + fileEscaped + ext + @"?action=CreatePreview" + parameters + @""" title=""" + HttpUtility.HtmlAttributeEncode(exif) + @"""></a>";
        }

        /// <summary>
        /// Same branch order as CreatePreviewLink, but with fixed player sizes: 480 by 480 for jwp
        /// and 640 by 480 for the others. Plain images link to the file itself with no action.
        /// </summary>
        public virtual string CreateFullViewLink(HttpContext context, string virtualPath, string realPath)
        {
            var req = context.Request;
            var ext = ConfigurationManager.AppSettings["ImageHandlerExt"];
            var fileEscaped = DirListModule.EscapeFileName(req.Path, ext);
            string result;

            var realExt = Path.GetExtension(realPath);

            result = jwpHandleExtensions.FirstOrDefault(e => e.Equals(realExt, StringComparison.OrdinalIgnoreCase));
            if (result != null)
            {
                // Same markup as the preview branch, with only the size fixed at 480 for both
                // width and height.
                var jwpLocation = context.Request.ApplicationPath.TrimEnd('/') + "/jwp";
                return @"<script type=""text/javascript"" src=""" + jwpLocation + @"/jwplayer.js""></script>
<div id=""previewElement"">読み込み中...</div><script type=""text/javascript"">
jwplayer(""previewElement"").setup({ file: """ + fileEscaped + @""",height: " + 480 + @", width: " + 480 + @" }); </script>";
            }

            result = flowpHandleExtensions.FirstOrDefault(e => e.Equals(realExt, StringComparison.OrdinalIgnoreCase));
            if (result != null)
            {
                var flowpSWFlocation = context.Request.ApplicationPath.TrimEnd('/') + "/flowp";
                return @"<script src=""" + flowpSWFlocation + @"/flowplayer.min.js""></script>
<a href=""" + fileEscaped + @"""style=""display:block;width:" + 640 + @"px;height:" + 480 + @"px;"" id=""player""></a>
<script language=""JavaScript"">flowplayer(""player"", """ + flowpSWFlocation + @"/flowplayer.swf"",{ clip:  { autoPlay: false, autoBuffering: true }});
</script>";
            }

            result = divxHandleExtensions.FirstOrDefault(e => e.Equals(realExt, StringComparison.OrdinalIgnoreCase));
            if (result != null)
            {
                return @"<object classid=""clsid:67DABFBF-D0AB-41fa-9C46-CC0F21721616"" width=""" + 640 + @""" height=""" + 480 + @""" codebase=""http://go.divx.com/plugin/DivXBrowserPlugin.cab""><param name=""custommode"" value=""none"" /><param name=""autoPlay"" value=""false"" /><param name=""src"" value=""" + fileEscaped + @""" /><embed type=""video/divx"" src=""" + fileEscaped + @""" custommode=""none"" width=""" + 640 + @""" height=""" + 480 + @""" autoPlay=""false""  pluginspage=""http://go.divx.com/plugin/download/""></embed></object><br />ビデオが再生されないときは、DivX Web Player for <a style=""text-decoration: underline;"" href=""http://download.divx.com/player/DivXWebPlayerInstaller.exe"">Windows</a>/<a style=""text-decoration: underline;"" href=""http://download.divx.com/player/DivXWebPlayer.dmg"">Mac</a>をインストールしてください。";
            }

            result = wmpHandleExtensions.FirstOrDefault(e => e.Equals(realExt, StringComparison.OrdinalIgnoreCase));
            if (result != null)
            {
                var wmp = @"<object classid=""CLSID:6BF52A52-394A-11d3-B153-00C04F79FAA6""id=""player"" width=""" + 640 + @""" height=""" + 480 + @"""><param name=""url""value=""" + fileEscaped + @""" /><param name=""src"" value=""" + fileEscaped + @""" /><param name=""showcontrols"" value=""false"" /><param name=""autostart"" value=""true"" /><!--[if !IE]>--><object type=""video/x-ms-wmv"" data=""" + fileEscaped + @""" width=""" + 640 + @""" height=""" + 480 + @"""><param name=""src"" value=""" + fileEscaped + @""" /><param name=""autostart"" value=""false"" /><param name=""controller"" value=""true"" /></object><!--<![endif]--><noembed>プラグインが必要です。</noembed></object>";
                if (string.Equals(realExt, ".avi", StringComparison.OrdinalIgnoreCase))
                {
                    wmp += @"<br />このファイル(AVI)の再生に時間がかかる場合、<a style=""text-decoration: underline;"" href=""http://pfsource.xenowire.net/"">pfsource</a>(Windows用)をインストールすると改善されます。";
                }
                return wmp;
            }

            // Same suffix stripping as in CreatePreviewLink. The EXIF text here is used only to
            // build the file information title.
            var exif = GetExif(req.PhysicalPath.Substring(0, req.PhysicalPath.Length - ext.Length));
            var info = HttpUtility.HtmlAttributeEncode(DirListModule.GetFileInfomation(realPath, exif));
            return @"<a title=""" + info + @""" href=""" + fileEscaped + @"""><img title=""" + info + @""" class=full src=""" + fileEscaped + @"""></a>";
        }

        /// <summary>
        /// Returns the text of three image property tags joined as "value, " pairs, null when none
        /// are found, or whatever was collected before a failure, since every exception is
        /// swallowed.
        /// </summary>
        protected virtual string GetExif(string realImagePath)
        {
            string result = null;
            try
            {
                using (var img = Image.FromFile(realImagePath))
                {
                    var items = img.PropertyItems;

                    foreach (var item in items)
                    {
                        // Properties are visited in the order the image stores them, so the order
                        // of the output follows the file and not this condition.
                        if (item.Id == 272 || item.Id == 271 || item.Id == 306)
                        {
                            // Each value is cut at its first zero byte. When there is none, the
                            // whole array is used.
                            var index = Array.IndexOf(item.Value, (byte)0);
                            if (index < 0)
                            {
                                index = item.Value.Length;
                            }
                            // Appending to a null string starts the text, so the first match needs
                            // no special case. The result always ends with a trailing ", ".
                            result += Encoding.ASCII.GetString(item.Value, 0, index) + ", ";
                        }
                    }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Only thumbnail and preview actions write a response here; any other action leaves the
        /// response untouched.
        /// </summary>
        public virtual void HandleImage(HttpContext context, string virtualPath, string realPath, int imageSize, ImageHandlingAction action)
        {
            switch (action)
            {
                case ImageHandlingAction.CreateThumbnail:
                    CreateThumbnailImage(context, realPath, imageSize);
                    break;
                case ImageHandlingAction.CreatePreview:
                    CreatePreviewImage(context, realPath, imageSize);
                    break;
                default:
                    break;

            }
        }

        /// <summary>
        /// Returns the extracted thumbnail when there is one. A null result or an exception instead
        /// yields a movie icon for any listed extension, and an unknown icon otherwise.
        /// </summary>
        public virtual Bitmap GetThumbnailImage(HttpContext context, string virtualPath, string realPath, int imageSize)
        {
            try
            {
                var img = ImageExtractor.GetThumbnail(realPath, imageSize);
                if (img != null) { return img; }
            }
            catch { }
            {
                // Here the lists only decide the icon, so their order and their overlaps make no
                // difference to the result.
                var tmpext = Path.GetExtension(realPath);
                string result;
                string result2;
                string result3;
                string result4;
                result = wmpHandleExtensions.FirstOrDefault(e => e.Equals(tmpext, StringComparison.OrdinalIgnoreCase));
                result2 = null;
                result3 = null;
                result4 = null;
                if (result == null)
                {
                    result2 = flowpHandleExtensions.FirstOrDefault(e => e.Equals(tmpext, StringComparison.OrdinalIgnoreCase));
                    if (result2 == null)
                    {
                        result3 = jwpHandleExtensions.FirstOrDefault(e => e.Equals(tmpext, StringComparison.OrdinalIgnoreCase));
                        if (result3 == null)
                        {
                            result4 = divxHandleExtensions.FirstOrDefault(e => e.Equals(tmpext, StringComparison.OrdinalIgnoreCase));
                        }
                    }
                }

                if (result != null || result2 != null || result3 != null || result4 != null)
                {
                    return ImageHandlerBase.GetStaticImage(context, "movieIcon.jpg", imageSize);
                }
                return ImageHandlerBase.GetStaticImage(context, "unknownIcon.jpg", imageSize);
            }
        }

        /// <summary>
        /// Writes a JPEG thumbnail to the response, or a static icon when extraction gives nothing
        /// or throws before writing.
        /// </summary>
        protected virtual void CreateThumbnailImage(HttpContext context, string realPath, int imageSize)
        {
            // True means a fallback icon is still needed. It is cleared just before Save, so an
            // exception during saving does not also write an icon.
            var ok = true;
            try
            {
                // The content type is set before extraction, so the fallback path starts from the
                // same content type.
                context.Response.ContentType = "image/jpeg";
                using (Bitmap bmp = ImageExtractor.GetThumbnail(realPath, imageSize))
                {
                    if (bmp != null)
                    {
                        ok = false;
                        bmp.Save(context.Response.OutputStream, ImageFormat.Jpeg);
                    }
                }
            }
            catch { }
            // Same icon choice as GetThumbnailImage, but written straight to the response instead
            // of returned.
            if (ok)
            {
                var ext = Path.GetExtension(realPath);

                string result;
                string result2;
                string result3;
                string result4;
                result = wmpHandleExtensions.FirstOrDefault(e => e.Equals(ext, StringComparison.OrdinalIgnoreCase));
                result2 = null;
                result3 = null;
                result4 = null;
                if (result == null)
                {
                    result2 = flowpHandleExtensions.FirstOrDefault(e => e.Equals(ext, StringComparison.OrdinalIgnoreCase));
                    if (result2 == null)
                    {
                        result3 = jwpHandleExtensions.FirstOrDefault(e => e.Equals(ext, StringComparison.OrdinalIgnoreCase));
                        if (result3 == null)
                        {
                            result4 = divxHandleExtensions.FirstOrDefault(e => e.Equals(ext, StringComparison.OrdinalIgnoreCase));
                        }
                    }
                }
                if (result != null || result2 != null || result3 != null || result4 != null)
                {
                    ImageHandlerBase.HandleStaticImage(context, "movieIcon.jpg", imageSize);
                }
                else
                {
                    ImageHandlerBase.HandleStaticImage(context, "unknownIcon.jpg", imageSize);
                }

            }
            // Vary by the action parameter so that thumbnail and preview responses for the same
            // URL are cached separately. Entries expire 30 minutes after the response, and
            // SetValidUntilExpires keeps client cache-control headers from invalidating the server
            // copy before then.
            var cache = context.Response.Cache;
            cache.VaryByParams["action"] = true;
            cache.SetExpires(DateTime.Now.AddMinutes(30));
            cache.SetCacheability(HttpCacheability.ServerAndPrivate);
            cache.SetValidUntilExpires(true);
        }

        private bool thumbCallback()
        {
            return false;
        }

        /// <summary>
        /// Unlike CreateThumbnailImage, this has no movie icon case: every failure, including a
        /// null bitmap whose Save throws, ends in the unknown icon.
        /// </summary>
        protected virtual void CreatePreviewImage(HttpContext context, string realPath, int imageSize)
        {
            try
            {
                context.Response.ContentType = "image/jpeg";
                using (Bitmap bmp = ImageExtractor.GetThumbnail(realPath, imageSize))
                {
                    bmp.Save(context.Response.OutputStream, ImageFormat.Jpeg);
                }
            }
            catch
            {
                // The icon is written after any partial JPEG output, because nothing clears the
                // response first.
                ImageHandlerBase.HandleStaticImage(context, "unknownIcon.jpg", imageSize);
            }
            var cache = context.Response.Cache;
            cache.VaryByParams["action"] = true;
            cache.SetExpires(DateTime.Now.AddMinutes(30));
            cache.SetCacheability(HttpCacheability.ServerAndPrivate);
            cache.SetValidUntilExpires(true);
        }

        /// <summary>
        /// Same steps and caching policy as CreatePreviewImage, with imageSize passed straight to
        /// the extractor.
        /// </summary>
        protected virtual void CreateFullViewImage(HttpContext context, string realPath, int imageSize)
        {
            try
            {
                context.Response.ContentType = "image/jpeg";
                using (Bitmap bmp = ImageExtractor.GetThumbnail(realPath, imageSize))
                {
                    bmp.Save(context.Response.OutputStream, ImageFormat.Jpeg);
                }
            }
            catch
            {
                ImageHandlerBase.HandleStaticImage(context, "unknownIcon.jpg", imageSize);
            }
            var cache = context.Response.Cache;
            cache.VaryByParams["action"] = true;
            cache.SetExpires(DateTime.Now.AddMinutes(30));
            cache.SetCacheability(HttpCacheability.ServerAndPrivate);
            cache.SetValidUntilExpires(true);
        }
 
    }
}
