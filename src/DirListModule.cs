/*
 * Serves an HTML directory listing in place of the normal handler whenever a request maps to an
 * existing folder, and offers static helpers for navigating between files and describing them. The
 * listing is written from beginRequest, which emits the head with theme styles and lazy-loading
 * scripts and a breadcrumb, then hands over to dirFileList, where each entry becomes a link whose
 * target depends on which contents or image plugin accepts it. GetNextFileUrl and
 * GetNextContentsFileUrl step forward or backward through sorted siblings. When the current folder
 * or container runs out, they move on to the next one. The theme folder settings are read once and
 * cached in static fields shared by all requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Configuration;

namespace DirListModule
{
    /// <summary>
    /// Holds no per-instance state; everything shared across requests lives in static fields.
    /// </summary>
    public class DirListModule : IHttpModule
    {
        internal const int DEFAULT_FIT_WIDTH = 0;
        internal const int DEFAULT_FIT_HEIGHT = 0;
        internal const int DEFAULT_SIZE_PREVIEW_IMAGE = 600;
        internal const int DEFAULT_SIZE_THUMBNAIL_IMAGE = 170;

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        public void Init(HttpApplication httpApp)
        {
            // Hooking PreRequestHandlerExecute produces the listing just before the chosen handler
            // would run, so completing the request here keeps that handler from serving the folder
            // itself.
            httpApp.PreRequestHandlerExecute += beginRequest;
        }

        /// <summary>
        /// Nothing is held between requests, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Runs for every request, but only requests whose physical path is an existing directory
        /// are answered here; all others pass through untouched. The page is streamed with repeated
        /// Write calls, so an exception midway leaves the HTML written so far followed by the
        /// encoded exception text.
        /// </summary>
        private void beginRequest(object source, EventArgs e)
        {
            HttpApplication app = (HttpApplication)source;
            HttpContext context = app.Context;
            HttpRequest request = context.Request;
            HttpResponse response = context.Response;

            DirectoryInfo directoryInfo = new DirectoryInfo(request.PhysicalPath);
            if (directoryInfo.Exists)
            {
                try
                {
                    string dirTheme = GetPhysicalThemeDir(context);
                    // Builds the theme URL from the application root. For example, an application
                    // path of "/" and a ThemeDirectory setting of "themes\default" give
                    // "/themes/default/" once the trailing backslash is added and backslashes
                    // become slashes. Trimming '/' first keeps a root application from producing
                    // "//".
                    string urlTheme = request.ApplicationPath.TrimEnd('/') + "/" + GetThemeDirectory(context).Replace(@"\", @"/");
                    // The parameter text from ImageHandlerBase.GetParametersText is
                    // attribute-encoded once here and appended to the links generated on this
                    // page.
                    string parametersText = HttpUtility.HtmlAttributeEncode(ImageHandlerBase.GetParametersText(request));
                    response.Write(@"<!DOCTYPE HTML><html><head><meta http-equiv=""content-type"" content=""text/html; charset=UTF-8""><title>" + HttpUtility.HtmlEncode(request.Path) + "</title>");

                    string urlStyleSheet = urlTheme + "style.css";
                    // A second stylesheet comes from the style handler with the same parameters.
                    // It is linked after the static one, so its rules win over equally specific
                    // ones.
                    string urlStyleHandler = urlTheme + "style.ashx?" + parametersText;

                    response.Write("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + urlStyleSheet + "\">\n");
                    response.Write("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + urlStyleHandler + "\">\n");
                    string urlJQuery = context.Request.ApplicationPath.TrimEnd('/') + "/themes/";
                    response.Write("<script src=\"" + urlJQuery + "jquery.js\" type=\"text/javascript\"></script>\n" +
                        "<script src=\"" + urlJQuery + "jquery.lazyload.js\" type=\"text/javascript\"></script>\n");
                    // Thumbnails start as the loading image; the lazyload plugin swaps in the
                    // data-original URL once an image comes within 200 pixels of the viewport,
                    // fading it in.
                    response.Write("<script type=\"text/javascript\">$(function(){$(\"img.thumbnail\").lazyload({ " +
                        "threshold : 200, effect : \"fadeIn\" });});</script>\n");

                    response.Write("</head><body>\n");

                    char[] delimiter = { '/' };
                    // For the path "/a/b/", splitting gives "", "a", "b", "" and the loop stops
                    // before the last piece. It links the authority alone, then ".../a", then
                    // ".../a/b", and no link carries a trailing slash. A path without a trailing
                    // slash, such as "/a/b", drops its final segment from the trail.
                    string[] str = request.Path.Split(delimiter);
                    // Starts from scheme, host and port so the breadcrumb links are absolute.
                    string pass = request.Url.GetLeftPart(UriPartial.Authority);
                    response.Write("<h3>フォルダ : ");
                    for (int i = 0; i < str.Length - 1; i++)
                    {
                        // Each segment is escaped on its own so the '/' separators between
                        // segments stay literal.
                        pass += Uri.EscapeDataString(str[i]);
                        response.Write("<a href=\"" + HttpUtility.HtmlAttributeEncode(pass) + "?" + parametersText + "\">" + HttpUtility.HtmlEncode(str[i]) + "►</a>");
                        pass += "/";
                    }
                    response.Write("</h3>\n");
                    dirFileList(new DirectoryInfo(request.PhysicalPath), context, request, response, dirTheme, urlTheme);
						response.Write("</body></html>");

                }
                catch (Exception ex)
                {
						response.Write(HttpUtility.HtmlEncode(ex.ToString()));
                }
                // Ends the pipeline for directory requests whether or not the listing succeeded,
                // so no later handler writes to the same response.
                app.CompleteRequest();
            }
        }

        /// <summary>
        /// Formats a byte count through the Windows shell helper into the caller's buffer as a
        /// short size text with a unit such as KB or MB; the buffer size is given in characters.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Auto)]
        public static extern Int64 StrFormatByteSize(
            Int64 fileSize,
            [MarshalAs(UnmanagedType.LPTStr)]StringBuilder buffer,
            int bufferSize);

        /// <summary>
        /// Folder names hidden from listings, matched ignoring case and only when the folder sits
        /// directly under the application's physical root.
        /// </summary>
        private static string[] invisibleFolderPaths = { "flowp", "jwp", "themes", "bin" };
        /// <summary>
        /// File names hidden only when they sit directly under the application's physical root.
        /// </summary>
        private static string[] invisibleFilePaths = { "Global.asax", "web.config" };
        /// <summary>
        /// File names hidden in every folder, compared ignoring case.
        /// </summary>
        private static string[] invisibleFiles = { "Thumbs.db" };

        /// <summary>
        /// Set on the first call and kept for the lifetime of the application domain.
        /// </summary>
        private static string themeDir;
        /// <summary>
        /// Returns the configured theme folder, relative to the application and always ending in a
        /// backslash. The ThemeDirectory setting must exist. A missing key leaves themeDir null, so
        /// EndsWith throws; beginRequest catches this and writes it into the page, and the next
        /// call tries again.
        /// </summary>
        public static string GetThemeDirectory(HttpContext context)
        {
            if (themeDir == null)
            {
                themeDir = ConfigurationManager.AppSettings["ThemeDirectory"];
                if (!themeDir.EndsWith(@"\"))
                    themeDir += @"\";
            }
            return themeDir;
        }

        /// <summary>
        /// Physical path of the theme folder, built once from the first caller's application path
        /// and then reused.
        /// </summary>
        private static string dirTheme;
        /// <summary>
        /// Backslashes in the theme folder are turned into slashes before it is joined to the
        /// application's physical root.
        /// </summary>
        public static string GetPhysicalThemeDir(HttpContext context)
        {
            if (dirTheme == null)
                dirTheme = Path.Combine(context.Request.PhysicalApplicationPath, GetThemeDirectory(context).Replace(@"\", "/"));

            return dirTheme;
        }

        /// <summary>
        /// Returns the virtual path of the next file an image plugin accepts, or the previous one
        /// when reverse is set, or null. Files are sorted by full path with the default string
        /// comparer, and the order is flipped for reverse. Example: with a.jpg, b.txt and c.jpg,
        /// where only the .jpg files have a plugin and a.jpg is current, the result is the folder's
        /// virtual root plus "c.jpg".
        /// </summary>
        public static string GetNextFileUrl(HttpContext context, string currentVirtualFilePath, string currentRealFilePath, bool reverse)
        {

            var files = System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(currentRealFilePath));
            if (reverse)
                files = files.OrderBy(fi => fi).Reverse().ToArray();
            else
                files = files.OrderBy(fi => fi).ToArray();

            var currentFileName = System.IO.Path.GetFileName(currentRealFilePath);

            // Holds the current file's virtual folder including its trailing slash, so
            // "/photos/a/x.jpg" gives "/photos/a/". It stays null when the path has no '/'.
            string currentDirVirtualRoot = null;
            {
                int idx = currentVirtualFilePath.LastIndexOf('/');
                if (idx >= 0)
                    currentDirVirtualRoot = currentVirtualFilePath.Substring(0, idx + 1);
            }

            // Set once the current file is passed. Only plugin-accepted files reach this check, so
            // the current file itself must be accepted for any later file to be returned.
            string firstFile = null;
            for (int i = 0; i < files.Length; i++)
            {
                var fi = System.IO.Path.GetFileName(files[i]);
                var iph = ImageHandler.FindSuitableImageHanderPlugin(context, currentDirVirtualRoot + fi, files[i]);
                if (iph != null)
                {
                    if (firstFile != null)
                        return currentDirVirtualRoot + fi;

                    // Names are compared ignoring case, so the match holds when the two paths
                    // differ only in casing.
                    if (firstFile == null && string.Equals(currentFileName, fi, StringComparison.OrdinalIgnoreCase))
                        firstFile = currentFileName;
                }
            }

            // When no later file exists in this folder, the search moves to the folders beside the
            // current one under the same parent, in the same order. It returns the first
            // acceptable file of the first such folder that has one.
            try
            {
                var currentRealDirPath = System.IO.Path.GetDirectoryName(currentRealFilePath);
                if (!string.IsNullOrEmpty(currentRealDirPath))
                {
                    var currentRealParent = System.IO.Path.GetDirectoryName(currentRealDirPath);
                    if (!string.IsNullOrEmpty(currentRealParent))
                    {
                        if (currentDirVirtualRoot.Length > 0)
                        {
                            string parentDirVirtualRoot = null;
                            // The parent virtual root comes from dropping the trailing slash and
                            // cutting after the previous '/', so "/photos/a/" gives "/photos/".
                            int idx = currentDirVirtualRoot.Substring(0, currentDirVirtualRoot.Length - 1).LastIndexOf('/');
                            if (idx >= 0)
                            {
                                parentDirVirtualRoot = currentDirVirtualRoot.Substring(0, idx + 1);


                                var siblingDirs = System.IO.Directory.GetDirectories(currentRealParent);

                                if (reverse)
                                    siblingDirs = siblingDirs.OrderBy(di => di).Reverse().ToArray();
                                else
                                    siblingDirs = siblingDirs.OrderBy(di => di).ToArray();

                                var hasCurrentDir = false;
                                // Folders up to and including the current one are skipped.
                                // hasCurrentDir turns on at the current folder's name, compared
                                // ignoring case, so the search starts with the folder after it.
                                foreach (var di in siblingDirs)
                                {
                                    if (hasCurrentDir)
                                    {
                                        // The sibling path is passed without a trailing slash
                                        // because getFirstFileUrl inserts the '/' before the file
                                        // name.
                                        var f = getFirstFileUrl(context, parentDirVirtualRoot + System.IO.Path.GetFileName(di),
                                            di, reverse);
                                        if (f != null)
                                            return f;
                                    }

                                    if (string.Equals(System.IO.Path.GetFileName(di), System.IO.Path.GetFileName(currentRealDirPath), StringComparison.OrdinalIgnoreCase))
                                        hasCurrentDir = true;

                                }

                            }


                        }
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }


            // A null result means there is no further viewable file in this folder or in any later
            // sibling folder, or that they could not be read.
            return null;
        }

        /// <summary>
        /// Steps through the entries held inside a container file and returns the container's
        /// virtual path paired with the next entry name, or null. The plugin is chosen for the
        /// current file, and its entries keep the order RetreiveHandleContents gives: they are only
        /// reversed, not sorted. When the container has no later entry, the next file in the folder
        /// that the same plugin handles and that holds at least one entry supplies its first entry,
        /// or its last when reverse is set.
        /// </summary>
        public static KeyValuePair<string, string>? GetNextContentsFileUrl(HttpContext context, string currentVirtualFilePath, string currentRealFilePath, string currentFileName, bool reverse)
        {
            var h = ContentsHandler.FindSuitableContentsHanderPlugin(context, currentVirtualFilePath, currentRealFilePath, currentFileName);
            if (h == null)
                return null;

            var files = h.RetreiveHandleContents(context, currentVirtualFilePath, currentRealFilePath).ToArray();
            if (reverse)
                files = files.Reverse().ToArray();

            string firstFile = null;
            for (int i = 0; i < files.Length; i++)
            {
                var f = files[i];
                // Only entries the plugin accepts count, so the current entry itself must be
                // accepted before a following one can be returned.
                if (h.CanHandleContents(context, currentVirtualFilePath, currentRealFilePath, f))
                {
                    if (firstFile != null)
                        return new KeyValuePair<string, string>(currentVirtualFilePath, f);

                    if (firstFile == null && string.Equals(currentFileName, f, StringComparison.OrdinalIgnoreCase))
                        firstFile = currentFileName;
                }
            }

            try
            {
                var currentRealDirPath = System.IO.Path.GetDirectoryName(currentRealFilePath);
                if (!string.IsNullOrEmpty(currentRealDirPath))
                {
                    // Sibling files are sorted by full path with the default comparer.
                    // hasCurrentFile turns on at the current container's name, so only files after
                    // it are tried.
                    var siblingsFiles = System.IO.Directory.GetFiles(currentRealDirPath);

                    if (reverse)
                        siblingsFiles = siblingsFiles.OrderBy(di => di).Reverse().ToArray();
                    else
                        siblingsFiles = siblingsFiles.OrderBy(di => di).ToArray();

                    var hasCurrentFile = false;
                    foreach (var siblingsFile in siblingsFiles)
                    {
                        if (hasCurrentFile)
                        {
                            string currentDirVirtualRoot = null;
                            {
                                int idx = currentVirtualFilePath.LastIndexOf('/');
                                // When the virtual path has no '/', that sibling is skipped rather
                                // than failing.
                                if (idx < 0) continue;
                                currentDirVirtualRoot = currentVirtualFilePath.Substring(0, idx + 1);
                            }

                            // Passing a null entry name asks whether the plugin can handle the
                            // file as a container at all.
                            if (!h.CanHandleContents(context, currentDirVirtualRoot + System.IO.Path.GetFileName(siblingsFile), System.IO.Path.Combine(currentRealDirPath, siblingsFile), null))
                                continue;

                            var newFileName = System.IO.Path.GetFileName(siblingsFile);
                            var contentsFiles = h.RetreiveHandleContents(context, currentDirVirtualRoot + newFileName, siblingsFile).ToArray();

                            if (contentsFiles.Length == 0)
                                continue;

                            // Reversing before taking the first item yields the container's last
                            // entry when stepping backwards.
                            if (reverse)
                                contentsFiles = contentsFiles.Reverse().ToArray();

                            return new KeyValuePair<string, string>(currentDirVirtualRoot + newFileName, contentsFiles[0]);

                        }

                        if (string.Equals(System.IO.Path.GetFileName(currentRealFilePath), System.IO.Path.GetFileName(siblingsFile), StringComparison.OrdinalIgnoreCase))
                            hasCurrentFile = true;

                    }
                }
            }
            catch (Exception)
            {
            }

            // Null means there is no later entry in this container or in any later container in
            // the folder, or that the folder could not be read.
            return null;
        }

        /// <summary>
        /// Returns the virtual path of the first file, in sorted or reversed order, that an image
        /// plugin accepts in the given folder, or null. It catches nothing, so a folder that cannot
        /// be read throws to the caller, where GetNextFileUrl's catch turns the failure into null.
        /// </summary>
        private static string getFirstFileUrl(HttpContext context, string currentVirtualDirPath, string currentRealDirPath, bool revrese)
        {
            var files = System.IO.Directory.GetFiles(currentRealDirPath);
            if (revrese)
                files = files.OrderBy(fi => fi).Reverse().ToArray();
            else
                files = files.OrderBy(fi => fi).ToArray();

            for (int i = 0; i < files.Length; i++)
            {
                var fi = System.IO.Path.GetFileName(files[i]);
                var iph = ImageHandler.FindSuitableImageHanderPlugin(context, currentVirtualDirPath + "/" + fi, files[i]);
                if (iph != null)
                    return currentVirtualDirPath + "/" + fi;
            };

            return null;
        }

        private static string getFileSizeString(Int64 fileSize)
        {
            // Holds up to 32 characters of formatted size text.
            var sb = new StringBuilder(32);
            StrFormatByteSize(fileSize, sb, 32);

            return sb.ToString();
        }

        /// <summary>
        /// Builds the tooltip text for a file: each line starts with a line break and a tab and
        /// carries the size, then the modification time as long date and long time in the current
        /// culture, then optional Exif text. A null time drops its line, and a null exif drops the
        /// Exif line.
        /// </summary>
        public static string GetFileInfomation(Int64 sizefile, DateTime? lastModifiedTime, string exif)
        {
            return "\r\n\tサイズ:\t" + getFileSizeString(sizefile)
                + (!lastModifiedTime.HasValue ? "" : "\r\n\t修正日時:\t" + lastModifiedTime.Value.ToLongDateString() + " " + lastModifiedTime.Value.ToLongTimeString())
                + (exif != null ? "\r\n\tExif:\t" + exif : "");
        }

        /// <summary>
        /// Builds the same text from a FileInfo, whose LastWriteTime is always included; reading
        /// Length requires the file to exist.
        /// </summary>
        public static string GetFileInfomation(FileInfo file, string exif = null)
        {
            return "\r\n\tサイズ:\t" + getFileSizeString(file.Length)
                + "\r\n\t修正日時:\t" + file.LastWriteTime.ToLongDateString() + " " + file.LastWriteTime.ToLongTimeString()
                + (exif != null ? "\r\n\tExif:\t" + exif : "");
        }

        /// <summary>
        /// Wraps the path in a FileInfo and delegates to the overload above.
        /// </summary>
        public static string GetFileInfomation(string filePath, string exif = null)
        {
            return GetFileInfomation(new FileInfo(filePath), exif);
        }

        /// <summary>
        /// Writes one list item per visible entry of the folder, ordered by name with the default
        /// comparer. Folders get a link back into this module, or a lazy-loaded thumbnail from the
        /// directory handler when EnableDirHandlerExt is "True". Files are tried against the
        /// contents plugin when it is enabled, then the image plugin, then an HTML extension check,
        /// falling back to a generic icon. Plugin-backed entries link to a page from the configured
        /// handler extension and lazy-load a thumbnail from the same handler.
        /// </summary>
        private static void dirFileList(DirectoryInfo d, HttpContext context, HttpRequest request, HttpResponse response, string dirTheme, string urlTheme)
        {
            string imgP = urlTheme + "folderIcon.jpg";
            string imgH = urlTheme + "htmlIcon.jpg";
            string imgO = urlTheme + "unknownIcon.jpg";

            // The physical application root is used to recognise the hidden names only at that
            // level.
            var fph = request.PhysicalApplicationPath;

            FileSystemInfo[] fi = d.GetFileSystemInfos();
            response.Write("<center>\n");
            response.Write("<ul class=\"list\">");
            string parametersText = HttpUtility.HtmlAttributeEncode(ImageHandlerBase.GetParametersText(request));
            foreach (var info in fi.OrderBy(f => f.Name))
            {
                FileAttributes attributes = info.Attributes;
                // When PathInfo is empty the link is just the entry name, so it resolves relative
                // to the listing page's URL.
                string currentPath = request.PathInfo + info.Name;
                // Only the last segment is percent-escaped, then the whole value is
                // attribute-encoded for the href.
                string urlPath = HttpUtility.HtmlAttributeEncode(EscapeFileName(currentPath));
                string displayName = HttpUtility.HtmlEncode(info.Name);

                // Masking with Directory splits entries into folders and everything else.
                switch (attributes & FileAttributes.Directory)
                {
                    case FileAttributes.Directory:
                        {
                            var foundInvisibleFolderPath = invisibleFolderPaths.FirstOrDefault(
                                e => Path.Combine(fph, e).Equals(info.FullName, StringComparison.OrdinalIgnoreCase));

                            if (foundInvisibleFolderPath == null)
                            {
                                response.Write("<li>\n");
                                // The setting must equal the exact, case-sensitive string "True".
                                if (ConfigurationManager.AppSettings["EnableDirHandlerExt"] == "True")
                                {
                                    var ext = ConfigurationManager.AppSettings["DirHandlerExt"];
                                    // The folder thumbnail is requested from the name plus the
                                    // configured extension with action=CreateThumbnail, while the
                                    // link itself still opens the folder listing.
                                    response.Write("<a class=thumbnail href=\"" + urlPath + "?" + parametersText + "\">\n" +
                                        "<img class=thumbnail src=\"" + urlTheme + "loading.gif\" data-original=\"" + urlPath + ext + "?action=CreateThumbnail" + parametersText + "\">" +
                                        "<br>" + displayName + "</a>\n");
                                }
                                else
                                {
                                    response.Write("<a href=\"" + urlPath + "?" + parametersText + "\"><img class=thumbnail src=\"" + imgP + "\">" + "<br>" + displayName + "</a>");
                                }
                                response.Write("</li>\n");

                            }
                        }
                        break;
                    default:
                        {
                            // The cast guards the default branch, which otherwise receives any
                            // non-directory FileSystemInfo.
                            var fileInfo = info as FileInfo;
                            if (fileInfo != null)
                            {
                                var foundInvisibleFilePath = invisibleFilePaths.FirstOrDefault(
                                    e => Path.Combine(fph, e).Equals(info.FullName, StringComparison.OrdinalIgnoreCase));

                                if (foundInvisibleFilePath == null)
                                {
                                    var foundInvisibleFile = invisibleFiles.FirstOrDefault(e => e.Equals(info.Name, StringComparison.OrdinalIgnoreCase));
                                    if (foundInvisibleFile == null)
                                    {
                                        var exp = System.IO.Path.GetExtension(info.Name);
                                        // Request.Path is the listing folder's virtual path; the
                                        // plugin checks below join it to the entry name with '/'.
                                        var currentDirVirtualRoot = request.Path;


                                        response.Write("<li>\n");

                                        IContentsHanderPlugin contentsHandlerPlugin = null;
                                        // Contents plugins are consulted only when
                                        // EnableContentsHandlerExt is exactly "True"; otherwise
                                        // the chain starts with image plugins.
                                        if (ConfigurationManager.AppSettings["EnableContentsHandlerExt"] == "True")
                                            contentsHandlerPlugin = ContentsHandler.FindSuitableContentsHanderPlugin(context, currentDirVirtualRoot + "/" + info.Name, info.FullName, null);

                                        if (contentsHandlerPlugin != null)
                                        {
                                            var ext = ConfigurationManager.AppSettings["ContentsHandlerExt"];
                                            // A container gets a thumbnail inside a link to the
                                            // contents handler's listing page, then its name
                                            // linking to the raw file, with the file details as
                                            // the title tooltip on each part.
                                            response.Write("<a title=\"" + GetFileInfomation(fileInfo) + "\" class=thumbnail href=\"" + urlPath + ext + "?action=CreateListingPage" + parametersText + "\">\n" +
                                                "<img title=\"" + GetFileInfomation(fileInfo) + "\" class=thumbnail src=\"" + urlTheme + "loading.gif\" data-original=\"" + urlPath + ext + "?action=CreateThumbnail" + parametersText + "\"></a><br>\n" +
                                                "<a title=\"" + GetFileInfomation(fileInfo) + "\" href=\"" + urlPath + "\">" + displayName + "</a>\n");
                                        }
                                        else
                                        {
                                            var imagePlugin = ImageHandler.FindSuitableImageHanderPlugin(context, currentDirVirtualRoot + "/" + info.Name, info.FullName);
                                            if (imagePlugin != null)
                                            {
                                                var ext = ConfigurationManager.AppSettings["ImageHandlerExt"];
                                                // Images follow the same layout, but the thumbnail
                                                // opens a preview page from the image handler.
                                                response.Write("<a title=\"" + GetFileInfomation(fileInfo) + "\" class=thumbnail href=\"" + urlPath + ext + "?action=CreatePreviewPage" + parametersText + "\">\n" +
                                                    "<img title=\"" + GetFileInfomation(fileInfo) + "\" class=thumbnail src=\"" + urlTheme + "loading.gif\" data-original=\"" + urlPath + ext + "?action=CreateThumbnail" + parametersText + "\"></a><br>\n" +
                                                    "<a title=\"" + GetFileInfomation(fileInfo) + "\" href=\"" + urlPath + "\">" + displayName + "</a>\n");
                                            }
                                            else if (String.Equals(exp, ".html", StringComparison.OrdinalIgnoreCase)
                                                || String.Equals(exp, ".htm", StringComparison.OrdinalIgnoreCase))
                                            {
                                                // HTML pages, matched by .html or .htm ignoring
                                                // case, show the fixed HTML icon and link straight
                                                // to the file.
                                                response.Write("<a title=\"" + GetFileInfomation(fileInfo) + "\" href=\"" + urlPath + "\"><img title=\"" + GetFileInfomation(fileInfo) + "\" class=thumbnail src=\"" + imgH + "\">" + "<br>" + displayName + "</a>");
                                            }
                                            else
                                            {
                                                // Any other file shows the unknown-file icon and
                                                // links straight to the file.
                                                response.Write("<a title=\"" + GetFileInfomation(fileInfo) + "\" href=\"" + urlPath + "\"><img title=\"" + GetFileInfomation(fileInfo) + "\" class=thumbnail src=\"" + imgO + "\">" + "<br>" + displayName + "</a>");
                                            }
                                        }


                                        response.Write("</li>\n");
                                    }

                                }
                            }
                        }
                        break;
                }
            }

            response.Write("</ul>\n");
            response.Write("</center>\n");

        }

        /// <summary>
        /// Percent-escapes only the part after the last '/' and keeps earlier segments as given, so
        /// "dir/a b.jpg" becomes "dir/a%20b.jpg". When hext is given, that many characters are cut
        /// from the end of the escaped result, so "x.jpg.ashx" with ".ashx" gives "x.jpg". A hext
        /// longer than the result throws ArgumentOutOfRangeException.
        /// </summary>
        public static string EscapeFileName(string fileUri, string hext = null)
        {
            var dir = "";
            var fn = fileUri;
            {
                // Without a '/', the whole input is treated as the file name.
                int idx = fileUri.LastIndexOf('/');
                if (idx >= 0) {
                 dir = fileUri.Substring(0, idx + 1);
                 fn = fileUri.Substring(idx + 1);
                }
            }
            var e = dir + Uri.EscapeDataString(fn);
            if (hext != null)
                e = e.Substring(0, e.Length - hext.Length);
            return e;
        }
    }
}
