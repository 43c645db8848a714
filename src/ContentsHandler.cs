/*
 * Handles requests for paths ending in a configured suffix, choosing by the "action" query value
 * between plugin-produced thumbnail, preview and original content and generated listing, preview
 * and full-view HTML pages. The suffix is stripped to get the target's virtual path, which is
 * mapped to a physical path. FindSuitableContentsHanderPlugin then picks a plugin from a list or a
 * default and caches the choice per extension and archived name. Pages write HTML directly and
 * embed links that call back into this handler with other actions. Preview and full-view pages
 * find neighbours through DirListModule.GetNextContentsFileUrl and share writeKeyEventProcessor
 * for arrow-key navigation.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Web;
using System.Configuration;

namespace DirListModule
{
	/// <summary>
	/// The helpers called without qualification here, such as GetThumbnailImageSize,
	/// GetPreviewImageSize, GetParametersText and HandleStaticImage, and the
	/// STATIC_FILE_ICON_UNKNOWN value come from ImageHandlerBase.
	/// </summary>
	public class ContentsHandler : ImageHandlerBase
	{
	    /// <summary>
	    /// Chooses a plugin in two stages: a cache lookup keyed by the extension of realPath paired
	    /// with archivedFileName, then on a miss a scan of ContentsHandlers in array order with
	    /// defaultContentsHandler as fallback. Only the key goes into the cache, so the answer
	    /// found for one file is reused for every later file and request with the same extension
	    /// and archived name, even though CanHandleContents also saw the context and paths. A null
	    /// result is cached too, so a pair no handler accepted keeps returning null.
	    /// </summary>
	    internal static IContentsHanderPlugin FindSuitableContentsHanderPlugin(HttpContext context, String virtualPath, String realPath, String archivedFileName)
	    {
	        // For example, a realPath ending in "album.zip" gives ".zip", so the key is (".zip",
	        // archivedFileName); archivedFileName is null when called from the page builders and
	        // from the preview and original actions.
	        var ext = Path.GetExtension(realPath);
	        var key = new KeyValuePair<String, String>(ext, archivedFileName);
	        if (supportedExtensions.ContainsKey(key))
	        {
	            return supportedExtensions[key];
	        }
	        // The first plugin whose CanHandleContents returns true wins, so array order sets
	        // priority; as initialized below the array is empty, which leaves the default handler
	        // as the one consulted.
	        var plugin = ContentsHandlers
	            .FirstOrDefault(p => p.CanHandleContents(context, virtualPath, realPath, archivedFileName));
	        // The default handler is asked only when no listed plugin matched, and it may also
	        // decline, leaving plugin null.
	        if (plugin == null && defaultContentsHandler.CanHandleContents(context, virtualPath, realPath, archivedFileName))
	        {
	            plugin = defaultContentsHandler;
	        }
	        // TryAdd leaves an existing entry in place, so if another request stored this key in
	        // the meantime its value is kept while this call still returns its own result.
	        if (!supportedExtensions.ContainsKey(key))
	        {
	            supportedExtensions.TryAdd(key, plugin);
	        }
	        return plugin;
	    }

		/// <summary>
		/// Dispatches on the "action" query value; any exception thrown along the way is caught and
		/// its message written into the response instead of propagating.
		/// </summary>
		public override void ProcessRequest(HttpContext context)
		{
		    try
		    {
		        var request = context.Request;
		        var response = context.Response;
		        // The appSettings value is the suffix that routes requests here; its length is cut
		        // from the end of the request path, so "/pics/a.zip" plus that suffix yields the
		        // virtual path "/pics/a.zip". If the setting is absent, hext is null and reading
		        // its Length throws, which the catch below turns into message text.
		        string hext = ConfigurationManager.AppSettings["ContentsHandlerExt"];
		        string virtualPath = request.Path.Substring(0, request.Path.Length - hext.Length);
		        // MapPath resolves the trimmed virtual path to the physical path that plugins and
		        // the file information calls read.
		        string realPath = request.MapPath(virtualPath);
		        string command = request.QueryString.Get("action");
		        switch (command)
		        {
		            case "CreateThumbnail":
		                {
		                    // File names an entry inside the target; it arrives escaped and is
		                    // unescaped before use, while a missing value stays null.
		                    string fn = request.QueryString.Get("File");
		                    if (fn != null)
		                    {
		                        fn = Uri.UnescapeDataString(fn);
		                    }
		                    int size = GetThumbnailImageSize(request);
		                    // Thumbnails pass the entry name into the lookup, so it becomes part
		                    // of the cache key, unlike the preview and original actions below,
		                    // which look up with null.
		                    var plugin = FindSuitableContentsHanderPlugin(context, virtualPath, realPath, fn);
		                    if (plugin != null)
		                    {
		                        plugin.HandleContents(context, virtualPath, realPath, fn, size, ContentsHandlingAction.CreateThumbnail);
		                    }
		                    else
		                    {
		                        // With no plugin, a static unknown-file icon is sent at the
		                        // requested size in place of content.
		                        HandleStaticImage(context, STATIC_FILE_ICON_UNKNOWN, size, null);
		                    }
		                }
		                break;
		            case "CreatePreview":
		                {
		                    string fn = request.QueryString.Get("File");
		                    if (fn != null)
		                    {
		                        fn = Uri.UnescapeDataString(fn);
		                    }
		                    // Preview and original both take their size from GetPreviewImageSize;
		                    // only the action value passed to HandleContents tells them apart.
		                    int size = GetPreviewImageSize(request);
		                    var plugin = FindSuitableContentsHanderPlugin(context, virtualPath, realPath, null);
		                    if (plugin != null)
		                    {
		                        plugin.HandleContents(context, virtualPath, realPath, fn, size, ContentsHandlingAction.CreatePreview);
		                    }
		                    else
		                    {
		                        HandleStaticImage(context, STATIC_FILE_ICON_UNKNOWN, size, null);
		                    }
		                }
		                break;
		            case "CreateOriginal":
		                {
		                    string fn = request.QueryString.Get("File");
		                    if (fn != null)
		                    {
		                        fn = Uri.UnescapeDataString(fn);
		                    }
		                    int size = GetPreviewImageSize(request);
		                    var plugin = FindSuitableContentsHanderPlugin(context, virtualPath, realPath, null);
		                    if (plugin != null)
		                    {
		                        plugin.HandleContents(context, virtualPath, realPath, fn, size, ContentsHandlingAction.CreateOriginal);
		                    }
		                    else
		                    {
		                        HandleStaticImage(context, STATIC_FILE_ICON_UNKNOWN, size, null);
		                    }
		                }
		                break;
		            // The three page actions pass only the paths; each page builder reads File and
		            // the size parameters from the request itself.
		            case "CreatePreviewPage":
		                createPreviewPage(context, virtualPath, realPath);
		                break;
		            case "CreateFullViewPage":
		                createFullViewPage(context, virtualPath, realPath);
		                break;
		            case "CreateListingPage":
		                createListingPage(context, virtualPath, realPath);
		                break;
		            // Any other action value, including a missing one, writes a fixed text message
		            // instead of content.
		            default:
		                response.Write("不明なアクションです。");
		                break;
		        }
		    }
		    catch (Exception ex)
		    {
		        context.Response.Write(ex.Message);
		    }
		}

		/// <summary>
		/// Builds the listing page: a head with theme styles and lazy-loading scripts, a breadcrumb
		/// heading, then one list item per name returned by the plugin's RetreiveHandleContents.
		/// Each item links its thumbnail to the preview page and its name to the original.
		/// </summary>
		private void createListingPage(HttpContext context, String virtualPath, String realPath)
		{
			HttpRequest request = context.Request;
			HttpResponse response = context.Response;
			string hext = ConfigurationManager.AppSettings["ContentsHandlerExt"];
			string parametersText = GetParametersText(request);
		    response.Write("<!DOCTYPE HTML><html><head><meta http-equiv=\"content-type\" content=\"text/html; charset=UTF-8\">"
		                   + "<title>" + HttpUtility.HtmlEncode(Path.GetFileName(realPath)) + "</title>");
		    // The theme URL is built by prefixing the application path and switching backslashes
		    // to forward slashes; "style.css" is appended directly, so the theme directory value
		    // is expected to end with a separator.
		    DirListModule.GetPhysicalThemeDir(context);
		    string themeDir = DirListModule.GetThemeDirectory(context);
		    string stDir = request.ApplicationPath.TrimEnd('/') + "/" + themeDir.Replace("\\", "/");
			string stc = stDir + "style.css";
			// The second stylesheet comes from style.ashx with the current parameter text, so its
			// output can follow the same parameters this page carries.
			string stj = stDir + "style.ashx?" + parametersText;
			response.Write("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + stc + "\">\n"
				+ "<link rel=\"stylesheet\" type=\"text/css\" href=\"" + stj + "\">\n");
			String jsDir = context.Request.ApplicationPath.TrimEnd('/') + "/themes/";
			response.Write("<script src=\"" + jsDir + "jquery.js\" type=\"text/javascript\"></script>\n" +
			    "<script src=\"" + jsDir + "jquery.lazyload.js\" type=\"text/javascript\"></script>\n");
		    // jquery.lazyload swaps each img.thumbnail src for its data-original URL once the
		    // image comes within 200 pixels of the viewport, so thumbnails are requested only as
		    // the user scrolls.
		    response.Write("<script type=\"text/javascript\">$(function(){$(\"img.thumbnail\").lazyload({ threshold : 200, effect : \"fadeIn\" });});</script>\n");
		    response.Write("</head><body>\n");
		    try
		    {
                var dirs = request.Path.Split('/');
                String linkDir = request.Url.GetLeftPart(UriPartial.Authority);
		        response.Write("<h3>リスト : ");
		        for (int i = 0; i < dirs.Length; i++)
		        {
		            if (i == dirs.Length - 1)
		            {
		                // The last segment is the requested name with the handler suffix trimmed,
		                // matching how virtualPath was derived, and it links to the current
		                // request URL.
		                string dirname = dirs[i].Substring(0, dirs[i].Length - hext.Length);
		                linkDir += Uri.EscapeDataString(dirname);
		                response.Write("<a href=\"" + request.Url + "\">" + HttpUtility.HtmlEncode(dirname) + "</a>");
		            }
		            else
		            {
                        linkDir += Uri.EscapeDataString(dirs[i]);
                        response.Write("<a href=\"" + linkDir + "/?" + parametersText + "\">" + HttpUtility.HtmlEncode(dirs[i]) + "►</a>");
		                linkDir += "/";
		            }
		        }
		        response.Write("</h3>\n");
		        response.Write("<center><ul class=\"list\">");
                // The lookup passes null as archived name, so it shares the cache entry used by
                // the preview and original actions for this extension; with no plugin the list
                // stays empty.
                var plugin = ContentsHandler.FindSuitableContentsHanderPlugin(context, virtualPath, realPath, null);
                if (plugin != null)
                {
                    foreach (var fileName in plugin.RetreiveHandleContents(context, virtualPath, realPath))
                    {
			            response.Write("<li>\n");
			            // Every link calls back into this handler, with query separators written
			            // as &amp; because they sit inside HTML attributes. The thumbnail starts
			            // as the theme's loading.gif with the real CreateThumbnail URL in
			            // data-original for the lazy loader, the name link opens CreateOriginal
			            // without the parameter text, and the trailing link goes to the target's
			            // own virtual path.
			            response.Write("<a class=thumbnail href=\"" + DirListModule.EscapeFileName(virtualPath) + hext + "?action=CreatePreviewPage&amp;File=" + Uri.EscapeDataString(fileName) + parametersText + "\">\n"
			                           + "<img class=thumbnail src=\"" + stDir + "loading.gif\" data-original=\"" + DirListModule.EscapeFileName(virtualPath)
			                           + hext + "?action=CreateThumbnail&amp;File=" + Uri.EscapeDataString(fileName) + parametersText + "\"></a><br>\n"
			                           + "<a href=\"" + DirListModule.EscapeFileName(virtualPath) + hext + "?action=CreateOriginal&amp;File=" + Uri.EscapeDataString(fileName)
			                           + "\">" + HttpUtility.HtmlEncode(fileName) + "</a>/<a href=\"" + DirListModule.EscapeFileName(virtualPath) + "\">" + HttpUtility.HtmlEncode(Path.GetFileName(realPath)) + "</a>\n");
			            response.Write("</li>\n");
                    }
                }
		        response.Write("</body></html>");
		    }
		    catch (Exception ex)
		    {
		        context.Response.Write(ex.Message);
		    }
		}
		
		/// <summary>
		/// Builds the preview page for one entry: a three-item list of the previous entry's
		/// thumbnail, the plugin's preview, and the next entry's thumbnail, followed by the key
		/// script and a delayed thumbnail script.
		/// </summary>
		private void createPreviewPage(HttpContext context, String virtualPath, String realPath)
		{
			HttpRequest request = context.Request;
			HttpResponse response = context.Response;
			string hext = ConfigurationManager.AppSettings["ContentsHandlerExt"];
			int previewImageSize = GetPreviewImageSize(request);
			string parametersText = GetParametersText(request);
		    response.Write("<!DOCTYPE HTML><html><head><meta http-equiv=\"content-type\" content=\"text/html; charset=UTF-8\">"
		                   + "<title>" + HttpUtility.HtmlEncode(Path.GetFileName(realPath)) + "</title>");
		    DirListModule.GetPhysicalThemeDir(context);
		    string themeDir = DirListModule.GetThemeDirectory(context);
		    string stDir = request.ApplicationPath.TrimEnd('/') + "/" + themeDir.Replace("\\", "/");
			string stc = stDir + "style.css";
			string stj = stDir + "style.ashx?" + parametersText;
			response.Write("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + stc + "\">\n"
				+ "<link rel=\"stylesheet\" type=\"text/css\" href=\"" + stj + "\">\n");
			String jsDir = context.Request.ApplicationPath.TrimEnd('/') + "/themes/";
			response.Write("<script src=\"" + jsDir + "jquery.js\" type=\"text/javascript\"></script>\n" +
			    "<script src=\"" + jsDir + "jquery.lazyload.js\" type=\"text/javascript\"></script>\n");
		    response.Write("<script type=\"text/javascript\">$(function(){$(\"img.thumbnail\").lazyload({ threshold : 200, effect : \"fadeIn\" });});</script>\n");
		    response.Write("</head><body>\n");
		    try
		    {
		        // A missing File parameter makes Uri.UnescapeDataString throw
		        // ArgumentNullException; the head is already written by then, so the catch below
		        // appends only the message to the partial page.
		        string fn = Uri.UnescapeDataString(request.QueryString.Get("File"));
                var dirs = request.Path.Split('/');
                String linkDir = request.Url.GetLeftPart(UriPartial.Authority);
		        response.Write("<h3>プレビュー : ");
		        int i;
		        for (i = 0; i < dirs.Length; i++)
		        {
		            // Unlike the listing page, the last breadcrumb segment splits into a link back
		            // to the listing page and a link to the original of the current entry.
		            if (i == dirs.Length - 1)
		            {
		                response.Write("<a href=\"" + DirListModule.EscapeFileName(virtualPath) + hext + "?action=CreateListingPage" + parametersText + "\">"
		                               + HttpUtility.HtmlEncode(dirs[i].Substring(0, dirs[i].Length - hext.Length)) + "</a>►<a href=\"" + DirListModule.EscapeFileName(virtualPath)
		                               + hext + "?action=CreateOriginal&amp;File=" + Uri.EscapeDataString(fn) + "\">" + HttpUtility.HtmlEncode(fn) + "</a>");
		            }
		            else
		            {
		                linkDir += Uri.EscapeDataString(dirs[i]);
		                response.Write("<a href=\"" + linkDir + "/?" + parametersText + "\">" + HttpUtility.HtmlEncode(dirs[i]) + "►</a>");
		                linkDir += "/";
		            }
		        }
		        response.Write("</h3>\n");
		        response.Write("<center><ul class=\"list\">");
		        response.Write("<li>\n");
		        string fnP = null;
		        string nextvpP = null;
		        // The call with true supplies the previous neighbour, used for the ◀ item and the
		        // left-arrow key. The pair's Key is the neighbour's virtual path, which may differ
		        // from virtualPath, and its Value is the entry name. fnP and nextvpP stay null
		        // when no pair or no name comes back, and later code checks fnP before writing
		        // links.
		        var p1 = DirListModule.GetNextContentsFileUrl(context, virtualPath, realPath, fn, true);
		        if (p1.HasValue)
		        {
		            fnP = p1.Value.Value;
		            nextvpP = p1.Value.Key;
		            if (fnP != null)
		            {
		                response.Write("<a class=thumbnail href=\"" + DirListModule.EscapeFileName(nextvpP) + hext + "?action=CreatePreviewPage&amp;File=" + Uri.EscapeDataString(fnP) + parametersText
		                               + "\">\n<img class=thumbnail name=\"previmg\" src=\"" + DirListModule.EscapeFileName(nextvpP) + hext + "?action=CreateThumbnail&amp;File=" + Uri.EscapeDataString(fnP)
		                               + parametersText + "\"><br>◀</A><br>\n"
		                               + "<a href=\"" + DirListModule.EscapeFileName(nextvpP) + hext + "?action=CreateOriginal&amp;File=" + Uri.EscapeDataString(fnP) + "\">" + HttpUtility.HtmlEncode(Path.GetFileName(fnP))
		                               + "</a>/<a href=\"" + DirListModule.EscapeFileName(nextvpP) + "\">" + HttpUtility.HtmlEncode(Path.GetFileName(nextvpP)) + "</a>\n");
		            }
		        }
		        response.Write("</li>\n");
		        response.Write("<li class=\"li_preview\">\n");
		        // This generic link to the full-view page is only the fallback; when a plugin is
		        // found, its CreatePreviewLink output replaces it entirely.
		        string prurl = "<a href=\"" + DirListModule.EscapeFileName(virtualPath) + hext + "?action=CreateFullViewPage&amp;File=" + Uri.EscapeDataString(fn)
		                       + parametersText + "\">" + HttpUtility.HtmlEncode(virtualPath) + "</a>";
                // Here the entry name is part of the lookup key, unlike on the listing page.
                var plugin = ContentsHandler.FindSuitableContentsHanderPlugin(context, virtualPath, realPath, fn);
                if (plugin != null)
                {
                    prurl = plugin.CreatePreviewLink(context, virtualPath, realPath, fn, previewImageSize);
                }
		        response.Write(prurl + "<br><br>"
		                       + "<a href=\"" + DirListModule.EscapeFileName(virtualPath) + hext + "?action=CreateOriginal&amp;File=" + Uri.EscapeDataString(fn) + "\">[オリジナル ファイルを開く]</a>");
		        response.Write("</li>\n");
		        response.Write("<li>\n");
		        string fnN = null;
		        string nextvpN = null;
		        // The call with false supplies the next neighbour for the ▶ item and the
		        // right-arrow key, handled the same way as the previous one.
		        var p2 = DirListModule.GetNextContentsFileUrl(context, virtualPath, realPath, fn, false);
		        if (p2.HasValue)
		        {
		            fnN = p2.Value.Value;
		            nextvpN = p2.Value.Key;
		            if (fnN != null)
		            {
		                response.Write("<a class=thumbnail href=\"" + DirListModule.EscapeFileName(nextvpN) + hext + "?action=CreatePreviewPage&amp;File=" + Uri.EscapeDataString(fnN)
		                               + parametersText + "\">\n<img class=thumbnail name=\"nextimg\" src=\"" + DirListModule.EscapeFileName(nextvpN) + hext + "?action=CreateThumbnail&amp;File=" + Uri.EscapeDataString(fnN)
		                               + parametersText + "\"><br>▶</A><br>\n<a href=\"" + DirListModule.EscapeFileName(nextvpN) + hext + "?action=CreateOriginal&amp;File=" + Uri.EscapeDataString(fnN) + "\">" + HttpUtility.HtmlEncode(Path.GetFileName(fnN))
		                               + "</a>/<a href=\"" + DirListModule.EscapeFileName(nextvpN) + "\">" + HttpUtility.HtmlEncode(Path.GetFileName(nextvpN)) + "</a>\n");
		            }
		        }
		        response.Write("</li>\n");
		        response.Write("</ul></center>");
		        // Arrow keys on this page move to the neighbouring entries' preview pages.
		        writeKeyEventProcessor(hext, context, virtualPath, nextvpP, fnP, nextvpN, fnN, "CreatePreviewPage");
			    // After 500 milliseconds the script assigns the neighbour thumbnail URLs to the
			    // images named previmg and nextimg. Inside script text the query separator is a
			    // plain & because no HTML decoding applies there. A line is written only for a
			    // neighbour that exists, so the function body may be empty.
			    response.Write("<script type=\"text/javascript\">function loadThumbnail(){\n");
		        if (fnP != null)
		        response.Write("document.previmg.src = \"" + DirListModule.EscapeFileName(nextvpP) + hext + "?action=CreateThumbnail&File=" + Uri.EscapeDataString(fnP) + parametersText + "\"\n");
                if (fnN != null)
				response.Write("document.nextimg.src = \"" + DirListModule.EscapeFileName(nextvpN) + hext + "?action=CreateThumbnail&File=" + Uri.EscapeDataString(fnN) + parametersText + "\"\n");
		        response.Write("}\nsetTimeout(\"loadThumbnail()\", 500);\n");
				response.Write("</script>\n");
		        response.Write("</body></html>");
		    }
		    catch (Exception ex)
		    {
		        context.Response.Write(ex.Message);
		    }
		}

		/// <summary>
		/// Builds the full-view page: width-fit and height-fit toggle links, a navigation bar above
		/// and below the plugin's full-view output, and arrow-key navigation to neighbouring
		/// entries' full views.
		/// </summary>
		private void createFullViewPage(HttpContext context, String virtualPath, String realPath)
		{
			string hext = ConfigurationManager.AppSettings["ContentsHandlerExt"];
			HttpRequest request = context.Request;
			HttpResponse response = context.Response;
			string parametersText = GetParametersText(request);
		    response.Write("<!DOCTYPE HTML><html><head><meta http-equiv=\"content-type\" content=\"text/html; charset=UTF-8\">"
		                   + "<title>" + HttpUtility.HtmlEncode(Path.GetFileName(realPath)) + "</title>");
		    DirListModule.GetPhysicalThemeDir(context);
		    string themeDir = DirListModule.GetThemeDirectory(context);
		    string stDir = request.ApplicationPath.TrimEnd('/') + "/" + themeDir.Replace("\\", "/");
			string stc = stDir + "style.css";
			string stj = stDir + "style.ashx?" + parametersText;
		    response.Write("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + stc + "\">\n"
			               + "<link rel=\"stylesheet\" type=\"text/css\" href=\"" + stj + "\">\n");
		    String jsDir = context.Request.ApplicationPath.TrimEnd('/') + "/themes/";
		    response.Write("<script src=\"" + jsDir + "jquery.js\" type=\"text/javascript\"></script>\n" +
		        "<script src=\"" + jsDir + "jquery.lazyload.js\" type=\"text/javascript\"></script>\n");
		    response.Write("<script type=\"text/javascript\">$(function(){$(\"img.thumbnail\").lazyload({ threshold : 200, effect : \"fadeIn\" });});</script>\n");
		    response.Write("</head><body>\n");
		    try
		    {
		        string fn = Uri.UnescapeDataString(request.QueryString.Get("File"));
                var dirs = request.Path.Split('/');
                String linkDir = request.Url.GetLeftPart(UriPartial.Authority);
		        response.Write("<h3>フルビュー : ");
		        int i;
		        for (i = 0; i < dirs.Length; i++)
		        {
		            if (i == dirs.Length - 1)
		            {
		                response.Write("<a href=\"" + DirListModule.EscapeFileName(virtualPath) + hext + "?action=CreateListingPage" + parametersText + "\">"
		                               + HttpUtility.HtmlEncode(dirs[i].Substring(0, dirs[i].Length - hext.Length)) + "</a>►<a href=\"" + DirListModule.EscapeFileName(virtualPath)
		                               + hext + "?action=CreateOriginal&amp;File=" + Uri.EscapeDataString(fn) + "\">" + HttpUtility.HtmlEncode(fn) + "</a>");
		            }
		            else
		            {
		                linkDir += Uri.EscapeDataString(dirs[i]);
		                response.Write("<a href=\"" + linkDir + "/?" + parametersText + "\">" + HttpUtility.HtmlEncode(dirs[i]) + "►</a>");
		                linkDir += "/";
		            }
		        }
		        response.Write("</h3>\n");
		        response.Write("<center>\n");
		        response.Write("<h6>\n");
		        int previewImageSize = GetPreviewImageSize(request);
		        int thumbnailImageSize = GetThumbnailImageSize(request);
		        int fitW = GetFullFitWidth(request);
		        int fitH = GetFullFitHeight(request);
		        // The toggle flips width fitting: a current FullFitWidth of 100 puts 0 in the
		        // link, and any other value puts 100, so fitW 0 gives chgFitW 100. The link also
		        // forces FullFitHeight to 0, so turning width fitting on turns height fitting off.
		        int chgFitW = 100;
		        if (fitW == 100)
		        {
		            chgFitW = 0;
		        }
				response.Write("<div style=\"float:left\">");
				// The size parameters are rebuilt explicitly here in place of parametersText, so
				// the link carries the preview and thumbnail sizes plus the new fit values.
				string sizeParam = "&PreviewSize=" + previewImageSize + "&ThumbnailSize=" + thumbnailImageSize + "&FullFitWidth=" + chgFitW + "&FullFitHeight=" + 0;
				// The title attribute holds DirListModule.GetFileInfomation for the physical path,
				// shown as a tooltip over the toggle.
				response.Write("<a title=\"" + DirListModule.GetFileInfomation(realPath, null) + "\" href=\"" + DirListModule.EscapeFileName(virtualPath) + hext + "?action=CreateFullViewPage&amp;File=" + Uri.EscapeDataString(fn)
				               + sizeParam + "\">　⇔　</a>");
				response.Write("</div>");
		        // Height fitting toggles the same way, with FullFitWidth forced to 0 in its link.
		        int chgFitH = 100;
		        if (fitH == 100)
		        {
		            chgFitH = 0;
		        }
				response.Write("<div style=\"float:right\">");
				sizeParam = "&PreviewSize=" + previewImageSize + "&ThumbnailSize=" + thumbnailImageSize + "&FullFitWidth=" + 0 + "&FullFitHeight=" + chgFitH;
				response.Write("<a title=\"" + DirListModule.GetFileInfomation(realPath, null) + "\" href=\"" + DirListModule.EscapeFileName(virtualPath) + hext + "?action=CreateFullViewPage&amp;File=" + Uri.EscapeDataString(fn)
				               + sizeParam + "\">　⇕　</a>");
				response.Write("</div>");
		        string fnP = null;
		        string nextvpP = null;
		        var p1 = DirListModule.GetNextContentsFileUrl(context, virtualPath, realPath, fn, true);
		        // In this top bar nothing is written when the lookup returns no pair; full-width
		        // spaces are written only when a pair comes back without a name, keeping the ▲
		        // link roughly in place.
		        if (p1.HasValue)
		        {
		            fnP = p1.Value.Value;
		            nextvpP = p1.Value.Key;
		            if (fnP != null)
		            {
		                response.Write("<a href=\"" + DirListModule.EscapeFileName(nextvpP) + hext + "?action=CreateFullViewPage&amp;File=" + Uri.EscapeDataString(fnP)
		                               + parametersText + "\">　◀　</a>");
		            }
		            else
		            {
		                response.Write("　　　");
		            }
		        }
		        // ▲ returns to the preview page of the current entry.
		        response.Write("　<a href=\"" + DirListModule.EscapeFileName(virtualPath) + hext + "?action=CreatePreviewPage&amp;File=" + Uri.EscapeDataString(fn) + parametersText + "\">▲</a>　");
		        string fnN = null;
		        string nextvpN = null;
		        var p2 = DirListModule.GetNextContentsFileUrl(context, virtualPath, realPath, fn, false);
		        if (p2.HasValue)
		        {
		            fnN = p2.Value.Value;
		            nextvpN = p2.Value.Key;
		            if (fnN != null)
		            {
		                response.Write("<a href=\"" + DirListModule.EscapeFileName(nextvpN) + hext + "?action=CreateFullViewPage&amp;File=" + Uri.EscapeDataString(fnN)
		                               + parametersText + "\">　▶　</a><br>");
		            }
		            else
		            {
		                response.Write("　　　");
		            }
		        }
		        response.Write("</h6>");
                var plugin = ContentsHandler.FindSuitableContentsHanderPlugin(context, virtualPath, realPath, fn);
                // The fallback is a plain link to the target itself; a found plugin's
                // CreateFullViewLink output replaces it.
                string prnurl = "<a href=\"" + DirListModule.EscapeFileName(virtualPath) + "\">" + HttpUtility.HtmlEncode(virtualPath) + "</a>";
                if (plugin != null)
                {
                    prnurl = plugin.CreateFullViewLink(context, virtualPath, realPath, fn);
                }
		        response.Write(prnurl + "<br>");
				response.Write("<div style=\"float:center\">");
		        response.Write("<h6>\n");
                // The bottom bar repeats the navigation from the stored fnP and fnN; they stay
                // null when no pair came back, so this bar writes spacer text in that case, where
                // the top bar wrote nothing.
                if (fnP != null)
                {
				response.Write("<a href=\"" + DirListModule.EscapeFileName(nextvpP) + hext + "?action=CreateFullViewPage&amp;File=" + Uri.EscapeDataString(fnP)
				               + parametersText + "\">　◀　</a>");
                }
                else
                {
		                response.Write("　　　");
	            }
		        response.Write("　<a href=\"" + DirListModule.EscapeFileName(virtualPath) + hext + "?action=CreatePreviewPage&amp;File=" + Uri.EscapeDataString(fn) + parametersText + "\">▲</a>　");
                if (fnN != null)
                {
				response.Write("<a href=\"" + DirListModule.EscapeFileName(nextvpN) + hext + "?action=CreateFullViewPage&amp;File=" + Uri.EscapeDataString(fnN)
				               + parametersText + "\">　▶　</a><br>");
                }
                else
                {
		                response.Write("　　　");
	            }
		        response.Write("</h6>");
		        response.Write("</div>");
		        response.Write("</center>");
		        // Arrow keys here move to the neighbours' full-view pages, keeping the viewer in
		        // this mode.
		        writeKeyEventProcessor(hext, context, virtualPath, nextvpP, fnP, nextvpN, fnN, "CreateFullViewPage");
		        response.Write("</body></html>");
		    }
		    catch (Exception ex)
		    {
		        context.Response.Write(ex.Message);
		    }
		}

		/// <summary>
		/// Writes a document.onkeydown handler that sends the left arrow (key code 37) to the
		/// previous entry and the right arrow (39) to the next, both with the given action; each
		/// branch is emitted only when its file name is non-null.
		/// </summary>
		private static void writeKeyEventProcessor(String hext, HttpContext context, String virtualPath, String prevVirtualPath, String prevfn, String nextVirtualPath, String nextfn, String action)
		{
			HttpRequest request = context.Request;
			HttpResponse response = context.Response;
			string parametersText = GetParametersText(request);
			response.Write("<script type=\"text/javascript\">document.onkeydown = function(e){\n");
			// Browsers that pass no event object are handled through the global event and its
			// keyCode.
			response.Write("    if (e != null) { keycode = e.which; } else { keycode = event.keyCode; }\n");
			if (prevfn != null)
			{
				// After setting the new location, the handler cancels the default action and stops
				// propagation. It uses preventDefault and stopPropagation when an event object was
				// passed and returnValue and cancelBubble otherwise, so the arrow key does not
				// also scroll the page.
				response.Write("    if(keycode == 37){ location.href = \"" + DirListModule.EscapeFileName(prevVirtualPath) + hext + "?action=" + action + "&File=" + Uri.EscapeDataString(prevfn) + parametersText + "\";\n if (e != null) {  e.preventDefault(); e.stopPropagation(); }else{ event.returnValue = false; event.cancelBubble = true; } }\n");
			}
			if (nextfn != null)
			{
				response.Write("    if(keycode == 39){ location.href = \"" + DirListModule.EscapeFileName(nextVirtualPath) + hext + "?action=" + action + "&File=" + Uri.EscapeDataString(nextfn) + parametersText + "\";\n if (e != null) {  e.preventDefault(); e.stopPropagation(); }else{ event.returnValue = false; event.cancelBubble = true; } }\n");
			}
			response.Write("}\n");
            response.Write("</script>\n");
		}
        /// <summary>
        /// Fallback plugin used by FindSuitableContentsHanderPlugin when no entry in
        /// ContentsHandlers accepts the file.
        /// </summary>
        private static IContentsHanderPlugin defaultContentsHandler = new DefaultContentsHandler();
        /// <summary>
        /// Plugins tried in order before the default; this initializer makes the array empty.
        /// </summary>
        private static IContentsHanderPlugin[] ContentsHandlers = new IContentsHanderPlugin[0];
        /// <summary>
        /// Cache of plugin choices keyed by (extension, archived file name). It is static and
        /// shared by concurrent requests, hence the concurrent dictionary. This class never removes
        /// entries, so a choice holds for the life of the application domain.
        /// </summary>
        private static ConcurrentDictionary<KeyValuePair<String, String>, IContentsHanderPlugin> supportedExtensions = new ConcurrentDictionary<KeyValuePair<string, string>, IContentsHanderPlugin>();
	}
}
