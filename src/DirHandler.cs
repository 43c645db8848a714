/*
 * Serves a directory's thumbnail, which is the folder icon with a cover picture from one of the
 * directory's files drawn over it. ProcessRequest turns the request path into the physical
 * directory and walks its files in sorted order. For each file it asks the contents plugins first
 * and then the image plugins, stopping at the first file that either kind accepts. Sizes come from
 * ImageHandlerBase.GetThumbnailImageSize, and all drawing and writing go through
 * ImageHandlerBase.HandleStaticImage.
 */
using System;
using System.Linq;
using System.Web;
using System.IO;
using System.Drawing;

namespace DirListModule
{
    /// <summary>
    /// Dirのサムネイルを出力するためのハンドラー
    /// </summary>
    public class DirHandler : ImageHandlerBase
    {
        /// <summary>
        /// HTTPリクエストを処理します。
        /// </summary>
        /// <param name="context">Web アプリケーションまたはサーバーの特定の情報の発送と受信に使用される<see cref="HttpContext"/> オブジェクト。</param>
        public override void ProcessRequest(HttpContext context)
        {

            try
            {
                HttpRequest request = context.Request;
                HttpResponse response = context.Response;
                string dirListExtention = System.Configuration.ConfigurationManager.AppSettings["DirHandlerExt"];
                // The request arrives as the directory path with the DirHandlerExt setting
                // appended. Removing that many characters gives the virtual directory path, which
                // MapPath turns into a physical one.
                string virtualDirPath = request.Path.Substring(0, request.Path.Length - dirListExtention.Length);
                string physicalDirPath = request.MapPath(virtualDirPath);

                string action = request.QueryString.Get("action");


                switch(action) 
                {
                    // CreateThumbnail is the only recognised action; any other value, including a
                    // missing one, gets a plain-text message.
                    case "CreateThumbnail":
                        {
                            int imageSize = GetThumbnailImageSize(request);
                            // Lists files only, not subdirectories, ordered by full path with the
                            // default comparer, so the first usable file in that order supplies
                            // the cover.
                            var files = Directory.GetFiles(physicalDirPath).OrderBy(fi => fi);
                            bool isStaticIconUsed = false;

                            foreach (string file in files)
                            {
                                string virtualFilePath = virtualDirPath + "/" + DirListModule.EscapeFileName(Path.GetFileName(file));

                                // Passing null as the entry name asks whether the file is a
                                // supported archive at all. In DefaultContentsHandler the
                                // thumbnail is then the archive's first image entry.
                                IContentsHanderPlugin contentsHandlerPlugin = ContentsHandler.FindSuitableContentsHanderPlugin(context, virtualFilePath, file, null);

                                if (contentsHandlerPlugin != null)
                                {
                                    using (Bitmap coverImage = contentsHandlerPlugin.GetThumbnailImage(context, virtualFilePath, file, null, imageSize))
                                    {
                                        // Contents Handler を使って何かしら（形骸的なものではあれ）カバーイメージが設定されていそうだったら
                                        // その絵をフォルダアイコンに合成して出力してやる
                                        ImageHandlerBase.HandleStaticImage(context, STATIC_FILE_ICON_FOLDER, imageSize, coverImage);
                                        // The break leaves the foreach once the using has disposed
                                        // the cover bitmap, so a file matched by a contents plugin
                                        // is never offered to the image plugins.
                                        isStaticIconUsed = true;
                                        break;
                                    }
                                }

                                // Files that no contents plugin accepts are tried as plain images.
                                IImageHanderPlugin imageHandlerPlugin = ImageHandler.FindSuitableImageHanderPlugin(context, virtualFilePath, file);

                                if (imageHandlerPlugin != null)
                                {
                                    using (Bitmap coverImage = imageHandlerPlugin.GetThumbnailImage(context, virtualFilePath, file, imageSize))
                                    {
                                        // Image Handler を使って何かしら（形骸的なものではあれ）カバーイメージが設定されていそうだったら
                                        // その絵をフォルダアイコンに合成して出力してやる
                                        ImageHandlerBase.HandleStaticImage(context, STATIC_FILE_ICON_FOLDER, imageSize, coverImage);
                                        isStaticIconUsed = true;
                                        break;
                                    }
                                }
                            }

                            // Reached when the directory has no files or none that a plugin
                            // accepts.
                            if (!isStaticIconUsed)
                            {
                                // 合成するカバーイメージは存在しないので単なるフォルダアイコンを出力してやる
                                ImageHandlerBase.HandleStaticImage(context, STATIC_FILE_ICON_FOLDER, imageSize);
                            }
                        }
                        break;

                    default:
                        response.Write("不明なアクションです。");
                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors are written to the response as body text.
                context.Response.Write(ex.Message);
            }
        }

    }
}
