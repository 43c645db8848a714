/*
 * Runs one copy of the site for a whole test collection and gives tests helpers to reach it and to
 * build inputs. The constructor grabs two free ports by binding listeners to port 0, launches
 * start.sh with them, and polls the root URL once a second until it answers OK. Tests then create
 * folders through NewFolder and fetch through Get and GetBytes. Bmp, Zip and JpegSize are static
 * helpers for making inputs and measuring outputs. Dispose ends the server process tree and
 * deletes every recorded folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace DirListModule.Tests;

/// <summary>
/// Starts the site with the README's start command on free ports, and makes folders of files in
/// site/ for the tests, removed again at the end.
/// </summary>
public sealed class SiteFixture : IDisposable
{
    /// <summary>
    /// Four levels above the build output directory; start.sh and site/ are expected there.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    readonly Process server;
    /// <summary>
    /// Every folder made by NewFolder, deleted in Dispose.
    /// </summary>
    readonly List<string> folders = new();
    public HttpClient Client { get; }

    public SiteFixture()
    {
        // Port 0 lets the system pick a free port; the listeners are stopped again so the server
        // can bind those ports.
        var listeners = new[] { new TcpListener(IPAddress.Loopback, 0), new TcpListener(IPAddress.Loopback, 0) };
        foreach (var l in listeners) l.Start();
        var ports = listeners.Select(l => ((IPEndPoint)l.LocalEndpoint).Port).ToArray();
        foreach (var l in listeners) l.Stop();

        // The first port serves HTTP and becomes the client's base address; the second is only
        // handed to start.sh.
        server = Process.Start(new ProcessStartInfo("bash", $"start.sh {ports[0]} {ports[1]}") { WorkingDirectory = Root })!;
        Client = new HttpClient { BaseAddress = new Uri($"http://localhost:{ports[0]}/files/") };
        var until = DateTime.Now.AddMinutes(5);
        while (true)
        {
            // Fails at once if the script exits, rather than waiting out the five minutes.
            Assert.False(server.HasExited, "start.sh stopped");
            try
            {
                // .Result wraps a refused connection in AggregateException, which is caught so the
                // loop retries.
                if (Client.GetAsync("").Result.StatusCode == HttpStatusCode.OK) break;
            }
            catch (AggregateException) { }
            Assert.True(DateTime.Now < until, "the site did not start");
            Thread.Sleep(1000);
        }
    }

    /// <summary>A new folder in the site; returns its name, which is also its URL under the site.</summary>
    public string NewFolder(out string path)
    {
        // "t" plus eight hex digits from a new GUID keeps each test's folder apart in the shared
        // site.
        var name = "t" + Guid.NewGuid().ToString("N")[..8];
        path = Path.Combine(Root, "site", name);
        Directory.CreateDirectory(path);
        folders.Add(path);
        return name;
    }

    /// <summary>
    /// Blocks on the request; a non-success status throws, so any string returned came with a
    /// success status.
    /// </summary>
    public string Get(string url) => Client.GetStringAsync(url).Result;

    public byte[] GetBytes(string url) => Client.GetByteArrayAsync(url).Result;

    /// <summary>A 24-bit BMP of one colour.</summary>
    public static byte[] Bmp(int width, int height, byte shade = 90)
    {
        // Each row is padded to a multiple of 4 bytes: width 30 gives 90, rounded up to 92.
        int stride = (width * 3 + 3) & ~3;
        // 54 bytes are the 14-byte file header plus the 40-byte info header.
        var bmp = new byte[54 + stride * height];
        var w = new BinaryWriter(new MemoryStream(bmp));
        w.Write((byte)'B'); w.Write((byte)'M'); w.Write(bmp.Length); w.Write(0); w.Write(54);
        // Positive height means rows stored bottom up; fields left at zero mean no compression.
        w.Write(40); w.Write(width); w.Write(height); w.Write((short)1); w.Write((short)24);
        // All pixel bytes get the same value, so every pixel is one grey.
        Array.Fill(bmp, shade, 54, bmp.Length - 54);
        return bmp;
    }

    /// <summary>A zip holding the given entries.</summary>
    public static void Zip(string path, params (string Name, byte[] Data)[] entries)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, data) in entries)
        {
            // In create mode only one entry may be open at a time, so each stream is disposed
            // before the next entry.
            using var s = zip.CreateEntry(name).Open();
            s.Write(data);
        }
    }

    /// <summary>Width and height from a JPEG's start-of-frame segment.</summary>
    public static (int Width, int Height) JpegSize(byte[] jpeg)
    {
        Assert.True(jpeg.Length > 4 && jpeg[0] == 0xFF && jpeg[1] == 0xD8, "not a JPEG");
        // Each segment's two-byte big-endian length counts itself, so the next marker is at i + 2
        // + length; i + 8 keeps every byte read in range.
        for (int i = 2; i + 8 < jpeg.Length; i += 2 + (jpeg[i + 2] << 8 | jpeg[i + 3]))
        {
            // Markers C0 to C2 are start-of-frame; height sits at i+5..i+6 and width at i+7..i+8.
            if (jpeg[i + 1] >= 0xC0 && jpeg[i + 1] <= 0xC2)
                return (jpeg[i + 7] << 8 | jpeg[i + 8], jpeg[i + 5] << 8 | jpeg[i + 6]);
        }
        throw new InvalidDataException("no frame in the JPEG");
    }

    public void Dispose()
    {
        // start.sh runs under bash, so the whole tree is killed to stop the server it launched.
        server.Kill(entireProcessTree: true);
        server.WaitForExit();
        foreach (var f in folders) Directory.Delete(f, true);
    }
}

/// <summary>
/// Shares one SiteFixture among all classes marked [Collection("site")], which xUnit runs one at a
/// time.
/// </summary>
[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<SiteFixture> { }
