// 替身（stand-in）：只给这台没有外网、没有 Windows 的机器用，不属于安装器本身，也不随它发布。
// 1. Stubs.exe serve 文件夹 端口：127.0.0.1 上的小 HTTP 服务器，代替安装器要连的所有网站
//    （PCL 官网、爱发电公告接口、作者的官方网盘、GitHub 接口和下载、镜像代理、微软运行库下载）。
//    安装器设了 PCL_SETUP_SERVER 后，https://host/path 会请求成 /host/path；每个回答都由文件夹里的文件算出来：
//    - /afdian.com/api/post/get-detail?post_id=X：公告正文取自 afdian.com/api/post/X.txt
//    - /HOST/api/share/SID：分享列表取自 HOST/s/SID/ 里的文件（新的在前），分享者取自其中 owner.txt 的两行（id、名字）
//    - /HOST/api/share/SID/download?fid=F&author=A：指回本服务器那个文件的下载地址
//    - /api.github.com/repos/O/R/releases[/tags/T]：github.com/O/R/releases/download/ 下每个文件夹是一个发布版本，
//      文件夹名就是 tag（带 beta 为测试版），notes.txt 是发布说明，其余文件是附件
//    - /镜像主机/https://github.com/...：当作 /github.com/... 处理
//    - 其余路径：文件夹里对应的文件（文件夹则列出里面的名字），没有就 404
// 2. Stubs.exe /install ...：代替 .NET 10 桌面运行时安装程序；Stubs.exe /q ...：代替 .NET Framework 4.8 安装程序。
//    只在注册表（Mono 模拟的注册表）里登记“已安装”，安装器检查运行库时读的就是这里。
// 3. Stubs.exe 不带参数：代替装好的 PCL 启动器，只弹一个窗口说明自己是替身。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PclInstaller.Stubs
{
public static class StubServer
{
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length == 3 && args[0] == "serve")
        {
            Start(args[1], int.Parse(args[2]));
            Console.WriteLine("替身服务器：http://127.0.0.1:" + args[2] + "/ ← " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }
        RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        if (args.Length > 0 && args[0] == "/install")
        {
            string arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";
            using (RegistryKey k = hklm.CreateSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\" + arch + @"\sharedfx\Microsoft.WindowsDesktop.App"))
                k.SetValue("10.0.0", 1, RegistryValueKind.DWord);
            return 0;
        }
        if (args.Length > 0 && args[0] == "/q")
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                k.SetValue("Release", 528040, RegistryValueKind.DWord);
            return 0;
        }
        MessageBox.Show("这是 PCL 启动器的替身，这台机器上没有真正的 PCL。\r\n\r\n位置：" + Application.ExecutablePath, "PCL（替身）");
        return 0;
    }

    public static HttpListener Start(string root, int port)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Thread th = new Thread(delegate()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(delegate { Answer(root, ctx); });
            }
        });
        th.IsBackground = true;
        th.Start();
        return listener;
    }

    static void Answer(string root, HttpListenerContext ctx)
    {
        try
        {
            string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
            Match proxied = Regex.Match(path, "^/[^/]+/https?:/+(.*)$");
            if (proxied.Success) path = "/" + proxied.Groups[1].Value;
            string[] seg = path.Trim('/').Split('/');
            object json = null;
            if (path == "/afdian.com/api/post/get-detail") json = Post(root, ctx.Request.QueryString["post_id"]);
            else if (seg.Length >= 4 && seg[1] == "api" && seg[2] == "share") json = Share(root, seg, ctx.Request);
            else if (seg[0] == "api.github.com" && seg.Length >= 5 && seg[1] == "repos" && seg[4] == "releases") json = Releases(root, seg);
            if (json != null) { Send(ctx, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(json))); return; }
            string file = Path.Combine(root, path.TrimStart('/'));
            if (File.Exists(file)) Send(ctx, 200, "application/octet-stream", File.ReadAllBytes(file));
            else if (Directory.Exists(file)) Send(ctx, 200, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(string.Join("\n", Directory.GetFileSystemEntries(file).Select(Path.GetFileName))));
            else Send(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("Not Found"));
        }
        catch (Exception ex)
        {
            try { Send(ctx, 500, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(ex.Message)); } catch {}
        }
    }

    static void Send(HttpListenerContext ctx, int status, string type, byte[] body)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body, 0, body.Length);
        ctx.Response.Close();
    }

    static object Post(string root, string postId)
    {
        string file = Path.Combine(root, "afdian.com", "api", "post", postId + ".txt");
        if (!File.Exists(file)) return new { ec = 400, em = "作品不存在", data = new { } };
        return new { ec = 200, em = "", data = new { post = new { post_id = postId, content = File.ReadAllText(file) } } };
    }

    static string FileId(string name)
    {
        using (MD5 md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(name)), 0, 8).Replace("-", "").ToLowerInvariant();
    }

    static object Share(string root, string[] seg, HttpListenerRequest req)
    {
        string dir = Path.Combine(root, seg[0], "s", seg[3]);
        if (!Directory.Exists(dir)) return new { code = 404, msg = "分享不存在或已被取消" };
        string[] owner = File.ReadAllLines(Path.Combine(dir, "owner.txt"));
        FileInfo[] files = new DirectoryInfo(dir).GetFiles().Where(f => f.Name != "owner.txt").OrderByDescending(f => f.LastWriteTimeUtc).ToArray();
        if (seg.Length == 4)
            return new { code = 0, msg = "", data = new { owner = new { id = owner[0], name = owner[1] }, files = files.Select(f => new { id = FileId(f.Name), name = f.Name, size = f.Length }).ToArray() } };
        if (seg.Length != 5 || seg[4] != "download") return null;
        if (req.QueryString["author"] != owner[0]) return new { code = 403, msg = "分享者不对，无权下载" };
        FileInfo file = files.FirstOrDefault(f => FileId(f.Name) == req.QueryString["fid"]);
        if (file == null) return new { code = 404, msg = "文件不存在" };
        return new { code = 0, msg = "", data = new { url = "http://" + req.Url.Authority + "/" + seg[0] + "/s/" + seg[3] + "/" + Uri.EscapeDataString(file.Name) } };
    }

    static object Releases(string root, string[] seg)
    {
        string repo = seg[2] + "/" + seg[3];
        DirectoryInfo dir = new DirectoryInfo(Path.Combine(root, "github.com", seg[2], seg[3], "releases", "download"));
        List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
        if (dir.Exists)
        {
            foreach (DirectoryInfo d in dir.GetDirectories().OrderByDescending(x => x.LastWriteTimeUtc))
            {
                Dictionary<string, object> r = new Dictionary<string, object>();
                string notes = Path.Combine(d.FullName, "notes.txt");
                r["tag_name"] = d.Name;
                // Prerelease comes from the folder name containing beta, unlike the GitHub API,
                // where it is the flag set on the release.
                r["prerelease"] = d.Name.ToLowerInvariant().Contains("beta");
                r["body"] = File.Exists(notes) ? File.ReadAllText(notes) : "";
                r["assets"] = d.GetFiles().Where(f => f.Name != "notes.txt").OrderBy(f => f.Name, StringComparer.Ordinal)
                    .Select(f => new { name = f.Name, size = f.Length, browser_download_url = "https://github.com/" + repo + "/releases/download/" + d.Name + "/" + Uri.EscapeDataString(f.Name) }).ToArray();
                list.Add(r);
            }
        }
        if (seg.Length == 5) return list;
        if (seg.Length == 7 && seg[5] == "tags") return list.FirstOrDefault(r => (string)r["tag_name"] == seg[6]);
        return null;
    }
}
}
