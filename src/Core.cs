/*
 * Finds, downloads and installs the launcher, removes it again, and checks and installs the
 * runtime it needs. GetDefaultPick reads the share id from an announcement post and lists the
 * official drive's files. If the drive gives no zip, it falls back to the newest stable community
 * release. GetOfficialDownloadUrl must get the sid and author that GetOfficialFiles produced;
 * GetAssetCandidates gives community addresses instead. A path from TempFile is filled by Download
 * or DownloadOfficial, renamed by NormalizeDownloadedName, and unpacked by InstallPackage, which
 * returns the launcher exe. Get and the curl fallback both pass addresses through Url, so the
 * PCL_SETUP_SERVER variable reroutes every request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace PclInstaller
{
// 真正干活的部分：联网、下载、安装、卸载、运行库检查；MainForm 只管界面
public static class Core
{
    /// <summary>
    /// Multiplier the dialogs apply to their font sizes; at 1.5 their 9.5 pt text becomes 14.25 pt.
    /// </summary>
    public static float FontScale = 1f;
    public static bool FileLogEnabled = true;
    /// <summary>
    /// Display name of the drive share's owner. GetOfficialFiles sets it once the drive answers; it
    /// stays unchanged when the drive request itself fails.
    /// </summary>
    public static string OfficialShareAuthor = "";
    // GitHub 镜像代理：放在 github.com 地址前面
    public static string[] GitHubProxies = { "https://ghproxy.net/", "https://gh-proxy.com/" };

    const string PostUrl = "https://afdian.com/api/post/get-detail?post_id=0164034c016c11ebafcb52540025c377";
    const string DriveHost = "https://pan.meloong.com";
    /// <summary>
    /// Share id DiscoverShareId falls back to when the post cannot be read or holds no drive link.
    /// </summary>
    const string BuiltInShareId = "pcl";
    const string ReleasesApi = "https://api.github.com/repos/PCL-Community/PCL-CE/releases";
    const string ReleaseDownload = "https://github.com/PCL-Community/PCL-CE/releases/download/";
    /// <summary>
    /// Tags GetVersions offers when the release list cannot be fetched or is empty. None is marked
    /// beta, so GetLatestVersion then returns the first.
    /// </summary>
    static readonly string[] BuiltInTags = { "2.12.0", "2.11.0" };
    /// <summary>
    /// Runtime note used when release notes name no runtime, and for the built-in tags;
    /// CheckRuntime reads major version 10 from it.
    /// </summary>
    const string DefaultNote = ".NET 10 桌面运行时";
    const string NetFx48 = ".NET Framework 4.8";
    const string ShortcutName = "PCL 我的世界启动器";

    // ===== 启动和文件 =====

    public static string PickFontFamily()
    {
        // Returns the first of the two preferred families that is installed, trying them in list
        // order, otherwise the family of the system default font.
        FontFamily[] installed = new InstalledFontCollection().Families;
        foreach (string name in new string[] { "Microsoft YaHei UI", "Microsoft YaHei" })
            foreach (FontFamily f in installed) if (f.Name == name) return name;
        return SystemFonts.DefaultFont.FontFamily.Name;
    }

    // 默认装到非系统盘的 PCL 文件夹，没有别的固定硬盘就装到用户目录
    public static string DefaultInstallDir()
    {
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string sys = Environment.SystemDirectory;
        // Root of the system folder, e.g. C:\; the profile root is used when SystemDirectory is
        // empty.
        sys = Path.GetPathRoot(sys.Length > 0 ? sys : profile);
        foreach (DriveInfo d in DriveInfo.GetDrives())
        {
            // Takes the first fixed, ready drive in GetDrives order whose root differs from the
            // system root, so with C: as system and D: fixed the result is D:\PCL. A drive that
            // throws while queried is skipped.
            try { if (d.DriveType == DriveType.Fixed && d.IsReady && !string.Equals(d.Name, sys, StringComparison.OrdinalIgnoreCase)) return Path.Combine(d.Name, "PCL"); }
            catch {}
        }
        return Path.Combine(profile, "PCL");
    }

    /// <summary>
    /// Log file under local application data; UninstallOwnData deletes its whole folder.
    /// </summary>
    public static string LogPath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PCL-Setup", "install.log");
    }

    static string TempDir()
    {
        return Path.Combine(Path.GetTempPath(), "PCL-Setup");
    }

    /// <summary>
    /// Gives a new 32-hex-digit name with the given extension in the shared temp folder, creating
    /// that folder first; the file itself is not created.
    /// </summary>
    public static string TempFile(string ext)
    {
        Directory.CreateDirectory(TempDir());
        return Path.Combine(TempDir(), Guid.NewGuid().ToString("N") + ext);
    }

    /// <summary>
    /// Flattens line breaks to spaces, trims, and keeps at most 150 characters plus an ellipsis, so
    /// a 200-character message becomes 151 characters; null gives an empty string.
    /// </summary>
    public static string Short(string msg)
    {
        if (msg == null) return "";
        string s = msg.Replace("\r", " ").Replace("\n", " ").Trim();
        return s.Length > 150 ? s.Substring(0, 150) + "…" : s;
    }

    /// <summary>
    /// Returns the hash as 64 uppercase hex digits without separators, or an empty string if the
    /// file cannot be read.
    /// </summary>
    public static string Sha256File(string path)
    {
        try
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
        }
        catch { return ""; }
    }

    /// <summary>
    /// Subject of the certificate embedded in the file's signature; an unsigned file or any read
    /// error gives the unsigned text.
    /// </summary>
    public static string SignatureInfo(string exe)
    {
        try { return X509Certificate.CreateFromSignedFile(exe).Subject; }
        catch { return "未签名"; }
    }

    /// <summary>
    /// Checks for the four-byte local file header signature that starts a zip; a file shorter than
    /// four bytes is not a zip.
    /// </summary>
    static bool IsZip(string path)
    {
        byte[] head = new byte[4];
        using (FileStream fs = File.OpenRead(path)) if (fs.Read(head, 0, 4) < 4) return false;
        return head[0] == 'P' && head[1] == 'K' && head[2] == 3 && head[3] == 4;
    }

    // 把下载的临时文件改成地址里的文件名；内容是 zip 就用 .zip 结尾
    public static string NormalizeDownloadedName(string tmp, string url)
    {
        // Last path segment of the address, percent-decoded, so an address ending in
        // PCL2_CE_x64.exe gives that name. An address ending in a slash gives an empty name, and
        // the temp name is kept.
        string name = Uri.UnescapeDataString(Path.GetFileName(new Uri(url).AbsolutePath));
        if (name.Length == 0) name = Path.GetFileName(tmp);
        // Zip content saved under another name is renamed, e.g. setup.exe becomes setup.zip,
        // because InstallPackage decides whether to unpack by the .zip suffix alone.
        if (IsZip(tmp) && !name.ToLowerInvariant().EndsWith(".zip")) name = Path.GetFileNameWithoutExtension(name) + ".zip";
        string dest = Path.Combine(Path.GetDirectoryName(tmp), name);
        if (dest == tmp) return tmp;
        // A file left under the same name by an earlier download is replaced.
        if (File.Exists(dest)) File.Delete(dest);
        File.Move(tmp, dest);
        return dest;
    }

    // zip 解压到 dir（覆盖），exe 直接复制进去；返回启动器主程序的完整路径
    public static string InstallPackage(string pkg, string dir, Report report)
    {
        // Unpacks into dir, overwriting existing files. The result is the first exe, in archive
        // order, whose name starts with one of the two launcher prefixes. Failing that it is the
        // first exe found, and an exception when there is none.
        Directory.CreateDirectory(dir);
        List<string> exes = new List<string>();
        if (pkg.ToLowerInvariant().EndsWith(".zip"))
        {
            using (ZipArchive zip = ZipFile.OpenRead(pkg))
            {
                for (int i = 0; i < zip.Entries.Count; i++)
                {
                    ZipArchiveEntry en = zip.Entries[i];
                    string dest = Path.Combine(dir, en.FullName);
                    // Entries with an empty Name are folder entries, so only the folder is
                    // created.
                    if (en.Name.Length == 0) { Directory.CreateDirectory(dest); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    en.ExtractToFile(dest, true);
                    if (dest.ToLowerInvariant().EndsWith(".exe")) exes.Add(Path.GetFullPath(dest));
                    // Percent counts entries, not bytes: the 3rd of 12 entries reports 25.
                    if (report != null) report((i + 1) * 100 / zip.Entries.Count, "正在解压：" + en.Name);
                }
            }
        }
        else
        {
            // A non-zip package is copied under its own file name and taken as the only exe,
            // whatever its extension.
            string dest = Path.GetFullPath(Path.Combine(dir, Path.GetFileName(pkg)));
            File.Copy(pkg, dest, true);
            exes.Add(dest);
        }
        foreach (string exe in exes)
        {
            string name = Path.GetFileName(exe);
            if (name.StartsWith("Plain Craft Launcher", StringComparison.OrdinalIgnoreCase) || name.StartsWith("PCL", StringComparison.OrdinalIgnoreCase)) return exe;
        }
        if (exes.Count > 0) return exes[0];
        throw new Exception("安装包里没有找到 PCL 主程序（.exe）");
    }

    public static string DesktopShortcutPath(string name)
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name + ".lnk");
    }

    // 直接按 Shell Link 二进制格式写 .lnk（不依赖 COM）
    public static void CreateShortcut(string lnk, string target, string workDir, string description)
    {
        // Builds the whole link in memory and writes it in one call after creating the link's
        // folder.
        MemoryStream ms = new MemoryStream();
        BinaryWriter w = new BinaryWriter(ms);
        // ShellLinkHeader：HasLinkInfo | HasName | HasWorkingDir | IsUnicode，普通窗口
        w.Write(0x4C);
        w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        w.Write(0x02 | 0x04 | 0x10 | 0x80);
        w.Write(0x80);
        w.Write(new byte[24]);
        // Target size, 0 when the target does not exist yet.
        w.Write(File.Exists(target) ? (int)new FileInfo(target).Length : 0);
        w.Write(0);
        w.Write(1);
        w.Write(new byte[12]);
        // LinkInfo：本地路径（ANSI 和 Unicode 各一份）
        byte[] ansi = Encoding.Default.GetBytes(target + "\0");
        byte[] uni = Encoding.Unicode.GetBytes(target + "\0");
        // A 36-byte (0x24) LinkInfo header is followed by a 17-byte volume block, the ANSI path, a
        // one-byte empty suffix, the Unicode path and a two-byte empty suffix. For a 12-character
        // target the ANSI path is 13 bytes and the Unicode one 26. That gives basePath 53, suffix
        // 66, baseUni 67, suffixUni 93 and a total size of 95.
        int volume = 0x24, basePath = volume + 17, suffix = basePath + ansi.Length, baseUni = suffix + 1, suffixUni = baseUni + uni.Length;
        // The first nine ints are the 36-byte header: total size, header size, flags, the offsets
        // and a zero network offset. The last four, with the following zero byte, form the 17-byte
        // volume block.
        foreach (int v in new int[] { suffixUni + 2, 0x24, 1, volume, basePath, 0, suffix, baseUni, suffixUni, 17, 3, 0, 0x10 }) w.Write(v);
        w.Write((byte)0);
        w.Write(ansi);
        w.Write((byte)0);
        w.Write(uni);
        w.Write((short)0);
        // StringData：说明、起始位置
        foreach (string s in new string[] { description, workDir })
        {
            w.Write((short)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }
        // A zero int ends the extra data section and the file.
        w.Write(0);
        Directory.CreateDirectory(Path.GetDirectoryName(lnk));
        File.WriteAllBytes(lnk, ms.ToArray());
    }

    /// <summary>
    /// Deletes a folder recursively or a file and logs a line. A missing path logs nothing, and a
    /// failure is logged rather than thrown, so the remaining removals still run.
    /// </summary>
    static void Remove(string path, StringBuilder sb)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else if (File.Exists(path)) File.Delete(path);
            else return;
            sb.Append("已删除：" + path + "\r\n");
        }
        catch (Exception ex) { sb.Append("删除失败：" + path + "（" + Short(ex.Message) + "）\r\n"); }
    }

    // deleteAll：删整个文件夹；否则只删启动器，.minecraft（游戏本体和存档）保留
    public static string UninstallLauncher(string dir, bool deleteAll)
    {
        StringBuilder sb = new StringBuilder();
        if (deleteAll) Remove(dir, sb);
        else
        {
            // Only the top-level entry named exactly .minecraft is kept. This branch needs dir to
            // exist, since GetFileSystemEntries throws otherwise, while the deleteAll branch just
            // logs nothing.
            foreach (string f in Directory.GetFileSystemEntries(dir))
                if (Path.GetFileName(f) != ".minecraft") Remove(f, sb);
            if (Directory.Exists(Path.Combine(dir, ".minecraft"))) sb.Append("已保留游戏本体和存档：" + Path.Combine(dir, ".minecraft") + "\r\n");
        }
        // The desktop shortcut with the default name is removed in both modes.
        Remove(DesktopShortcutPath(ShortcutName), sb);
        if (sb.Length == 0) sb.Append("没有找到要删除的文件。\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// Removes the log folder and the temp download folder as asked; an empty log means neither
    /// existed.
    /// </summary>
    public static string UninstallOwnData(bool logs, bool temp)
    {
        StringBuilder sb = new StringBuilder();
        if (logs) Remove(Path.GetDirectoryName(LogPath()), sb);
        if (temp) Remove(TempDir(), sb);
        if (sb.Length == 0) sb.Append("没有找到日志和记录。\r\n");
        return sb.ToString();
    }

    // ===== 联网 =====

    // 设置了环境变量 PCL_SETUP_SERVER 时，https://host/path 改成 PCL_SETUP_SERVER/host/path
    static string Url(string url)
    {
        string server = Environment.GetEnvironmentVariable("PCL_SETUP_SERVER");
        if (string.IsNullOrEmpty(server) || !url.StartsWith("https://")) return url;
        return server.TrimEnd('/') + "/" + url.Substring(8);
    }

    // direct：不走系统代理（官方网盘是国内服务）
    static WebResponse Get(string url, bool direct, int timeout)
    {
        // The timeout, in milliseconds, bounds both the wait for a response and each read. Direct
        // clears the proxy so system proxy settings are skipped, and GetResponse throws a
        // WebException for error statuses.
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url(url));
        req.UserAgent = "PCL-Setup";
        req.Timeout = timeout;
        req.ReadWriteTimeout = timeout;
        if (direct) req.Proxy = null;
        return req.GetResponse();
    }

    /// <summary>
    /// JavaScriptSerializer turns objects into Dictionary&lt;string, object&gt; and arrays into
    /// object[], the two shapes JsonAt and the callers' casts expect.
    /// </summary>
    static object GetJson(string url, bool direct)
    {
        using (WebResponse r = Get(url, direct, 15000))
        using (StreamReader sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
            return new JavaScriptSerializer().DeserializeObject(sr.ReadToEnd());
    }

    // 按名字一层层取 JSON 里的值，取不到为 null
    static object JsonAt(object o, params string[] path)
    {
        // Each key steps one object deeper, so data, post, content reads data.post.content. A
        // non-object level or a missing key gives null, and no keys returns o itself.
        foreach (string key in path)
        {
            Dictionary<string, object> d = o as Dictionary<string, object>;
            if (d == null || !d.TryGetValue(key, out o)) return null;
        }
        return o;
    }

    public static string SystemProxyInfo()
    {
        try
        {
            Uri u = new Uri("https://meloong.com/pcl");
            // GetProxy returns the address itself when it bypasses the proxy, which is reported as
            // a direct connection.
            Uri p = WebRequest.GetSystemWebProxy().GetProxy(u);
            return p == null || p.Equals(u) ? "无（直连）" : p.ToString();
        }
        catch (Exception ex) { return "未知（" + Short(ex.Message) + "）"; }
    }

    /// <summary>
    /// An empty string means a response arrived. ms holds the elapsed time on success and on
    /// failure, and the response is closed at once without reading the body.
    /// </summary>
    public static string DiagHttpGet(string url, bool direct, out long ms)
    {
        Stopwatch sw = Stopwatch.StartNew();
        try
        {
            using (Get(url, direct, 8000)) {}
            ms = sw.ElapsedMilliseconds;
            return "";
        }
        catch (Exception ex) { ms = sw.ElapsedMilliseconds; return Short(ex.Message); }
    }

    // 官方网盘的分享 id：从官方公告里的网盘链接读出来，读不到用内置的
    public static string DiscoverShareId()
    {
        try
        {
            // Reads data.post.content from the announcement post and returns the id after /s/ in
            // the first drive link, e.g. a link ending /s/abc_12 gives abc_12. Any failure or a
            // missing link yields the built-in id.
            string content = JsonAt(GetJson(PostUrl, true), "data", "post", "content") as string;
            Match m = Regex.Match(content ?? "", Regex.Escape(DriveHost) + "/s/([A-Za-z0-9_-]+)");
            if (m.Success) return m.Groups[1].Value;
        }
        catch {}
        return BuiltInShareId;
    }

    // 官方网盘接口的 data 部分；code 不为 0 时按网盘给的原因抛出
    static object DriveData(string url)
    {
        object j = GetJson(url, true);
        // A missing code converts to 0 and counts as success; any other value throws with the
        // drive's msg.
        if (Convert.ToInt32(JsonAt(j, "code")) != 0) throw new Exception("官方网盘：" + JsonAt(j, "msg"));
        return JsonAt(j, "data");
    }

    public static List<PickItem> GetOfficialFiles(string sid, out string author, out string err)
    {
        List<PickItem> list = new List<PickItem>();
        author = "";
        err = "";
        try
        {
            object data = DriveData(DriveHost + "/api/share/" + Uri.EscapeDataString(sid));
            // The owner id, not the name, is what GetOfficialDownloadUrl later sends as author.
            author = (string)JsonAt(data, "owner", "id");
            OfficialShareAuthor = (string)JsonAt(data, "owner", "name") ?? "";
            foreach (object f in (object[])JsonAt(data, "files"))
            {
                PickItem p = new PickItem();
                p.Official = true;
                p.Tag = (string)JsonAt(f, "name");
                p.Fid = (string)JsonAt(f, "id");
                p.Size = Convert.ToInt64(JsonAt(f, "size"));
                // Every drive file is marked as needing .NET Framework 4.8, so CheckRuntime tests
                // the Framework for official picks.
                p.Note = NetFx48;
                list.Add(p);
            }
        }
        catch (Exception ex) { list.Clear(); err = Short(ex.Message); }
        return list;
    }

    public static string GetOfficialDownloadUrl(string sid, string author, string fid)
    {
        try
        {
            // Needs the sid and author id from GetOfficialFiles together with the file id; every
            // part is escaped.
            object data = DriveData(DriveHost + "/api/share/" + Uri.EscapeDataString(sid) + "/download?fid=" + Uri.EscapeDataString(fid) + "&author=" + Uri.EscapeDataString(author));
            string url = JsonAt(data, "url") as string;
            if (string.IsNullOrEmpty(url)) throw new Exception("网盘没有给出下载地址");
            return url;
        }
        catch (Exception ex) { throw new Exception("获取官方下载地址失败：" + Short(ex.Message)); }
    }

    /// <summary>
    /// Goes through the system proxy; DownloadOfficial below connects directly.
    /// </summary>
    public static void Download(string url, string path, Report report)
    {
        Fetch(url, path, report, false);
    }

    public static void DownloadOfficial(string url, string path, Report report)
    {
        Fetch(url, path, report, true);
    }

    static void Fetch(string url, string path, Report report, bool direct)
    {
        try
        {
            using (WebResponse r = Get(url, direct, 30000))
            using (Stream s = r.GetResponseStream())
            using (FileStream fs = File.Create(path))
            {
                // ContentLength is -1 when the server sends no length, which makes the reported
                // percent -1, so the bar is left alone.
                long total = r.ContentLength, done = 0, shown = 0;
                byte[] buf = new byte[81920];
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    fs.Write(buf, 0, n);
                    done += n;
                    // Reports at most once per 256 KB (262144 bytes), and always at the end when
                    // the length is known. Of 10 MB, after 5 MB it reports 50 and 5.0 / 10.0 MB.
                    if (report == null || (done - shown < 262144 && done != total)) continue;
                    shown = done;
                    report(total > 0 ? (int)(done * 100 / total) : -1, "正在下载：" + (done / 1048576.0).ToString("0.0") + (total > 0 ? " / " + (total / 1048576.0).ToString("0.0") : "") + " MB");
                }
                // An empty body counts as failure; the catch below deletes the partial or empty
                // file and rethrows the original exception.
                if (done == 0) throw new Exception("下载到的文件是空的");
            }
        }
        catch
        {
            try { File.Delete(path); } catch {}
            throw;
        }
    }

    // 用系统自带的 curl 再试一次
    public static bool DownloadWithCurl(string url, string path)
    {
        try
        {
            // -L follows redirects, -f makes HTTP errors fail and -s silences output. Path and
            // address are quoted, and WaitForExit waits with no limit beyond curl's 15-second
            // connect timeout.
            ProcessStartInfo psi = new ProcessStartInfo("curl", "-L -f -s --connect-timeout 15 -o \"" + path + "\" \"" + Url(url) + "\"");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                // Success needs exit code 0 and a non-empty file; if curl cannot be started,
                // Process.Start throws and the result is false.
                return p.ExitCode == 0 && File.Exists(path) && new FileInfo(path).Length > 0;
            }
        }
        catch { return false; }
    }

    // 从发布说明里找需要的运行库
    static string RuntimeNote(string body)
    {
        // Takes the first mention. A plain major such as .NET 8 gives that desktop runtime,
        // Framework 4.8 gives NetFx48, and a body with neither gives DefaultNote.
        Match m = Regex.Match(body, @"\.NET\s*(Framework\s*4\.8|\d+)", RegexOptions.IgnoreCase);
        if (!m.Success) return DefaultNote;
        return char.IsDigit(m.Groups[1].Value[0]) ? ".NET " + m.Groups[1].Value + " 桌面运行时" : NetFx48;
    }

    public static List<VersionInfo> GetVersions(out string err)
    {
        List<VersionInfo> list = new List<VersionInfo>();
        err = "";
        try
        {
            // Releases keep the API's order; prerelease counts only when it is JSON true.
            foreach (object r in (object[])GetJson(ReleasesApi, false))
            {
                VersionInfo v = new VersionInfo();
                v.Tag = (string)JsonAt(r, "tag_name");
                v.Beta = true.Equals(JsonAt(r, "prerelease"));
                v.Note = RuntimeNote(JsonAt(r, "body") as string ?? "");
                list.Add(v);
            }
            if (list.Count == 0) err = "没有找到任何版本";
        }
        catch (Exception ex) { list.Clear(); err = Short(ex.Message); }
        // If the request failed or returned nothing, err keeps the reason and the built-in tags
        // are returned, so the list is never empty.
        if (list.Count == 0)
        {
            foreach (string tag in BuiltInTags)
            {
                VersionInfo v = new VersionInfo();
                v.Tag = tag;
                v.Note = DefaultNote;
                list.Add(v);
            }
        }
        return list;
    }

    public static VersionInfo GetLatestVersion(out string err)
    {
        List<VersionInfo> list = GetVersions(out err);
        // First non-beta release in list order, else the first entry; the fallback in GetVersions
        // keeps the list from being empty.
        foreach (VersionInfo v in list) if (!v.Beta) return v;
        return list[0];
    }

    // 某个版本的下载地址：先用接口列出的文件，再用常见文件名拼出来的地址
    public static List<string> GetAssetCandidates(string tag, bool arm64)
    {
        // API assets come first, kept when their lowercase name contains arm64 exactly when arm64
        // is asked for and ends in .exe or .zip. Then the two guessed addresses are appended
        // unless already listed by exact string. An API failure leaves only the guessed ones.
        List<string> list = new List<string>();
        try
        {
            foreach (object a in (object[])JsonAt(GetJson(ReleasesApi + "/tags/" + Uri.EscapeDataString(tag), false), "assets"))
            {
                string name = ((string)JsonAt(a, "name")).ToLowerInvariant();
                if (name.Contains("arm64") == arm64 && (name.EndsWith(".exe") || name.EndsWith(".zip"))) list.Add((string)JsonAt(a, "browser_download_url"));
            }
        }
        catch {}
        string arch = arm64 ? "ARM64" : "x64";
        foreach (string name in new string[] { "PCL2_CE_" + arch + ".exe", "PCL2_CE_" + arch + ".zip" })
        {
            string url = ReleaseDownload + tag + "/" + name;
            if (!list.Contains(url)) list.Add(url);
        }
        return list;
    }

    // 默认版本：官方网盘最新的 zip；官方连不上时给社区版最新正式版，err 说明官方失败的原因
    public static PickItem GetDefaultPick(out string err)
    {
        string author;
        // The first drive file ending in .zip wins and clears err. When the drive fails,
        // GetOfficialFiles returns an empty list with err set and the loop does nothing.
        foreach (PickItem p in GetOfficialFiles(DiscoverShareId(), out author, out err))
            if (p.Tag.ToLowerInvariant().EndsWith(".zip")) { err = ""; return p; }
        if (err.Length == 0) err = "官方网盘里没有找到安装包";
        string verErr;
        // The community release's own error is dropped, so err only explains why the official pick
        // failed.
        VersionInfo v = GetLatestVersion(out verErr);
        PickItem c = new PickItem();
        c.Official = false;
        c.Tag = "PCL 社区版 " + v.Tag;
        c.VersionTag = v.Tag;
        c.Note = v.Note;
        c.Ver = v;
        return c;
    }

    // ===== 运行库 =====

    public static bool IsArm64()
    {
        // Reads the OS architecture, not the process's, so an x64 process on an ARM64 system still
        // gets ARM64 downloads.
        return RuntimeInformation.OSArchitecture == Architecture.Arm64;
    }

    public static bool IsNetFramework48Installed()
    {
        try
        {
            // A missing key, a missing Release value (default 0) or a read error counts as not
            // installed.
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                return k != null && Convert.ToInt32(k.GetValue("Release", 0)) >= 528040;
        }
        catch { return false; }
    }

    // 装好了返回 null，否则返回缺的运行库名字
    public static string CheckRuntime(string note)
    {
        // A note naming Framework checks the Framework. Otherwise the major number is taken, e.g.
        // 10 from DefaultNote, and a note without one counts as installed.
        if (note.IndexOf("Framework", StringComparison.OrdinalIgnoreCase) >= 0) return IsNetFramework48Installed() ? null : NetFx48;
        Match m = Regex.Match(note, @"\.NET\s*(\d+)");
        if (!m.Success) return null;
        string major = m.Groups[1].Value;
        // Installed when any value name under the shared framework key starts with the major plus
        // a dot, e.g. 10.0.0 for 10; the dot keeps 1 from matching 10.0.0. Registry errors fall
        // through and count as missing.
        try
        {
            // 运行库安装程序登记在 32 位注册表视图里
            using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\" + (IsArm64() ? "arm64" : "x64") + @"\sharedfx\Microsoft.WindowsDesktop.App"))
                if (k != null) foreach (string v in k.GetValueNames()) if (v.StartsWith(major + ".")) return null;
        }
        catch {}
        return ".NET " + major + " 桌面运行时";
    }

    // 下载运行库安装程序，提权静默安装，装完再检查一次
    public static void InstallRuntime(string name, Report report, out string msg)
    {
        // The Framework installer is the official drive file whose name contains ndp48; other
        // runtimes get an address built from the major number and architecture. Download errors
        // propagate as exceptions, while a refused launch is reported through msg.
        bool fx = name.IndexOf("Framework", StringComparison.OrdinalIgnoreCase) >= 0;
        string url;
        if (fx)
        {
            string sid = DiscoverShareId(), author, err;
            PickItem setup = null;
            foreach (PickItem p in GetOfficialFiles(sid, out author, out err)) if (p.Tag.ToLowerInvariant().Contains("ndp48")) { setup = p; break; }
            if (setup == null) throw new Exception("官方网盘里没有找到 .NET Framework 4.8 安装程序" + (err.Length > 0 ? "（" + err + "）" : ""));
            url = GetOfficialDownloadUrl(sid, author, setup.Fid);
        }
        else url = "https://aka.ms/dotnet/" + Regex.Match(name, @"\d+").Value + ".0/windowsdesktop-runtime-win-" + (IsArm64() ? "arm64" : "x64") + ".exe";
        string exe = TempFile(".exe");
        if (report != null) report(0, "正在下载 " + name + "...");
        if (fx) DownloadOfficial(url, exe, report);
        else Download(url, exe, report);
        if (report != null) report(-1, "正在安装 " + name + "，请在弹出的授权窗口点“是”...");
        // Each installer kind gets quiet, no-restart arguments. Runas with UseShellExecute asks
        // for elevation, and refusing it makes Process.Start throw.
        ProcessStartInfo psi = new ProcessStartInfo(exe, fx ? "/q /norestart" : "/install /quiet /norestart");
        psi.UseShellExecute = true;
        psi.Verb = "runas";
        int code;
        try
        {
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                code = p.ExitCode;
            }
        }
        catch (Exception ex) { msg = name + " 没有装上：" + Short(ex.Message); return; }
        // The exit code is only shown; success is judged by checking again, which works when name
        // is text CheckRuntime itself returned.
        if (CheckRuntime(name) == null) msg = name + " 已安装好。";
        else msg = name + " 安装程序已结束（返回码 " + code + "），但还没检测到它，可能要重启电脑后再试。";
    }
}
}
