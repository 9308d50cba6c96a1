/*
 * Exercises the installer's core routines and main window end to end against a local stub HTTP
 * server that serves files from a per-test temporary folder. Each test writes fake remote content
 * under root with Put and Zip, or with the OfficialShare and CommunityReleases fixtures, and then
 * calls Serve. Serve starts the stub on a free loopback port and points PCL_SETUP_SERVER at it.
 * The static constructor redirects registry and data paths once per process. Private form members
 * are reached through reflection, and Dispose closes the server if a test left it listening.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PclInstaller;
using PclInstaller.Stubs;
using Xunit;
using Timer = System.Windows.Forms.Timer;

// 每个测试在自己的临时文件夹上起替身服务器（stubs/），注册表和日志也放到临时文件夹
public class InstallerTests : IDisposable
{
    /// <summary>
    /// Runs once per process before any instance exists, so every test in the class shares these
    /// two temporary folders rather than getting fresh ones.
    /// </summary>
    static InstallerTests()
    {
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewDir());
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewDir());
    }

    /// <summary>
    /// A new folder per test instance; xUnit creates one instance per test, so content written by
    /// one test never reaches another test's server.
    /// </summary>
    readonly string root = NewDir();
    /// <summary>
    /// Set only by Serve, so it stays null in tests that never start the stub, and Dispose allows
    /// for that.
    /// </summary>
    HttpListener server;

    static string NewDir()
    {
        // The N format gives 32 hex digits with no dashes, so repeated or parallel runs never pick
        // the same folder name.
        string dir = Path.Combine(Path.GetTempPath(), "pcl-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    static int FreePort()
    {
        // Binding port 0 lets the OS choose a free loopback port, and the listener is stopped at
        // once so the stub can bind that port.
        TcpListener t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        int port = ((IPEndPoint)t.LocalEndpoint).Port;
        t.Stop();
        return port;
    }

    void Serve()
    {
        int port = FreePort();
        server = StubServer.Start(root, port);
        // The variable is process-wide, so the most recent Serve call decides where all the code
        // under test sends its requests.
        Environment.SetEnvironmentVariable("PCL_SETUP_SERVER", "http://127.0.0.1:" + port);
    }

    public void Dispose()
    {
        // IsListening is checked because several tests close the server themselves to simulate an
        // outage before disposal runs.
        if (server != null && server.IsListening) server.Close();
    }

    /// <summary>
    /// Maps a URL-like relative path onto root and creates parent folders. It returns the full path
    /// so callers can overwrite the file afterwards, as the runtime test does with File.Copy.
    /// </summary>
    string Put(string path, string text)
    {
        string file = Path.Combine(root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, text);
        return file;
    }

    /// <summary>
    /// Each entry holds "new " plus its own name: for example, entry Plain Craft Launcher 2.exe
    /// holds "new Plain Craft Launcher 2.exe". This lets tests tell extracted files apart from
    /// files that were already in the folder.
    /// </summary>
    static string Zip(string path, params string[] entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (string e in entries)
                using (StreamWriter w = new StreamWriter(zip.CreateEntry(e).Open())) w.Write("new " + e);
        return path;
    }

    // 官方公告指向分享 t1：一个旧 zip、一个新 zip、.NET Framework 4.8 安装程序（替身）
    void OfficialShare()
    {
        Put("afdian.com/api/post/0164034c016c11ebafcb52540025c377.txt", "下载：https://pan.meloong.com/s/t1 （官方网盘）");
        Put("pan.meloong.com/s/t1/owner.txt", "u1\n龙腾猫跃\n");
        // Copies the assembly containing StubServer under the installer's file name, so a real
        // executable exists to download and run.
        File.Copy(typeof(StubServer).Assembly.Location, Path.Combine(root, "pan.meloong.com/s/t1/ndp48-x86-x64-allos-enu.exe"));
        string old = Zip(Path.Combine(root, "pan.meloong.com/s/t1/PCL 2.8.zip"), "Plain Craft Launcher 2.exe");
        // The timestamps fix the order: 2.9 is newest, 2.8 is 30 days old and the runtime
        // installer 60 days old, which is the newest-first order the chain test expects.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-30));
        File.SetLastWriteTimeUtc(Path.Combine(root, "pan.meloong.com/s/t1/ndp48-x86-x64-allos-enu.exe"), DateTime.UtcNow.AddDays(-60));
        Zip(Path.Combine(root, "pan.meloong.com/s/t1/PCL 2.9.zip"), "PCL/setup.ini", "Plain Craft Launcher 2.exe");
    }

    // 社区版：正式版 2.12.3（exe 附件是空的，zip 能用）和更新的测试版
    void CommunityReleases()
    {
        string rel = "github.com/PCL-Community/PCL-CE/releases/download/";
        Put(rel + "2.12.3/notes.txt", "本版本需要 .NET 8 桌面运行时。");
        // The empty exe asset makes the first download candidate fail, so the community test can
        // check fallthrough to the zip.
        Put(rel + "2.12.3/PCL2_CE_x64.exe", "");
        Zip(Path.Combine(root, rel + "2.12.3/PCL2_CE_x64.zip"), "PCL2_CE_x64.exe");
        // Backdating the 2.12.3 folder by a day makes 2.13.0-beta, created now, the newer release,
        // and the version list must put it first.
        Directory.SetLastWriteTimeUtc(Path.Combine(root, rel + "2.12.3"), DateTime.UtcNow.AddDays(-1));
        Put(rel + "2.13.0-beta/notes.txt", "");
    }

    static T Field<T>(object o, string name)
    {
        // Throws NullReferenceException if no private instance field has that name, so renaming a
        // form field breaks these tests at run time, not at compile time.
        return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    [Fact]
    public void Start_OpensMainWindowOnDefaultFolder_AndShowsOwnSource()
    {
        using (MainForm f = new MainForm())
        {
            Assert.Equal(Core.DefaultInstallDir(), Field<TextBox>(f, "txtDir").Text);
            Assert.Contains("默认安装：PCL 官方原版", Field<TextBox>(f, "txtLog").Text);
        }
        // Checks that SourceText returns the form's own source by looking for its declaration
        // line.
        Assert.Contains("public class MainForm : Form", SourceForm.SourceText());
    }

    [Fact]
    public void InstallPackage_ZipOverwritesAndPrefersLauncher_ExeIsCopied()
    {
        string dir = NewDir();
        // A launcher with old content is already present, and the zip's copy must overwrite it.
        File.WriteAllText(Path.Combine(dir, "Plain Craft Launcher 2.exe"), "old");
        string exe = Core.InstallPackage(Zip(Path.Combine(NewDir(), "a.zip"), "tools/helper.exe", "Plain Craft Launcher 2.exe"), dir, null);
        Assert.Equal(Path.Combine(dir, "Plain Craft Launcher 2.exe"), exe);
        Assert.Equal("new Plain Craft Launcher 2.exe", File.ReadAllText(exe));
        Assert.True(File.Exists(Path.Combine(dir, "tools", "helper.exe")));
        // Without the launcher in the zip, the other executable is returned, not readme.txt.
        Assert.Equal("helper.exe", Path.GetFileName(Core.InstallPackage(Zip(Path.Combine(NewDir(), "b.zip"), "readme.txt", "tools/helper.exe"), NewDir(), null)));
        string pkg = Path.Combine(NewDir(), "PCL2_CE_x64.exe");
        File.WriteAllText(pkg, "ce");
        // A bare exe package is copied into the folder unchanged.
        Assert.Equal("ce", File.ReadAllText(Core.InstallPackage(pkg, dir, null)));
        // A zip with no executable must throw exactly Exception, because Assert.Throws rejects
        // subclasses.
        Assert.Throws<Exception>(() => Core.InstallPackage(Zip(Path.Combine(NewDir(), "c.zip"), "readme.txt"), NewDir(), null));
    }

    [Fact]
    public void Uninstall_KeepsGame_DeletesAll_AndOwnData()
    {
        string dir = NewDir();
        string exe = Path.Combine(dir, "Plain Craft Launcher 2.exe");
        File.WriteAllText(exe, "x");
        Directory.CreateDirectory(Path.Combine(dir, "PCL"));
        Directory.CreateDirectory(Path.Combine(dir, ".minecraft", "saves"));
        string lnk = Core.DesktopShortcutPath("PCL 我的世界启动器");
        Core.CreateShortcut(lnk, exe, dir, "PCL 我的世界启动器");
        // Every Windows .lnk file starts with its header size, 0x4C, so this checks that a real
        // shell link was written.
        Assert.Equal(0x4C, BitConverter.ToInt32(File.ReadAllBytes(lnk), 0));
        // With false, only .minecraft may remain, and the desktop shortcut must be gone too.
        Core.UninstallLauncher(dir, false);
        Assert.Equal(new[] { Path.Combine(dir, ".minecraft") }, Directory.GetFileSystemEntries(dir));
        Assert.False(File.Exists(lnk));
        // With true, the whole folder goes, game data included, and the returned message reports
        // the deletion.
        Assert.Contains("已删除", Core.UninstallLauncher(dir, true));
        Assert.False(Directory.Exists(dir));
        Directory.CreateDirectory(Path.GetDirectoryName(Core.LogPath()));
        File.WriteAllText(Core.LogPath(), "");
        string tmp = Core.TempFile(".zip");
        File.WriteAllText(tmp, "");
        // Must remove both the log file and temp files handed out by TempFile.
        Core.UninstallOwnData(true, true);
        Assert.False(File.Exists(Core.LogPath()));
        Assert.False(File.Exists(tmp));
    }

    [Fact]
    public void Runtime_MissingIsInstalledThroughStandIn()
    {
        OfficialShare();
        // The copy needs overwrite, because Put has already created an empty file at that path.
        File.Copy(typeof(StubServer).Assembly.Location, Put("aka.ms/dotnet/10.0/windowsdesktop-runtime-win-x64.exe", ""), true);
        Serve();
        // CheckRuntime returns the display name of a missing runtime, or null once it is present,
        // and it also pulls the name out of free text such as a release note.
        Assert.Equal(".NET 10 桌面运行时", Core.CheckRuntime(".NET 10 桌面运行时"));
        string msg;
        Core.InstallRuntime(".NET 10 桌面运行时", null, out msg);
        Assert.Contains("已安装好", msg);
        Assert.Null(Core.CheckRuntime(".NET 10 桌面运行时"));
        Assert.Equal(".NET 8 桌面运行时", Core.CheckRuntime("需要 .NET 8 桌面运行时"));
        Assert.Equal(".NET Framework 4.8", Core.CheckRuntime(".NET Framework 4.8"));
        Core.InstallRuntime(".NET Framework 4.8", null, out msg);
        // msg is passed as the assertion message, so a failed install shows its reason.
        Assert.True(Core.IsNetFramework48Installed(), msg);
    }

    [Fact]
    public void VersionDialog_PreselectsChosenItem()
    {
        List<PickItem> list = new List<PickItem>();
        foreach (string tag in new[] { "PCL 2.9.zip", "PCL 社区版 2.12.3" })
        {
            PickItem p = new PickItem();
            p.Tag = tag;
            p.Official = tag.EndsWith(".zip");
            list.Add(p);
        }
        using (MainForm f = new MainForm())
        {
            PickItem chosen = new PickItem();
            chosen.Tag = "PCL 社区版 2.12.3";
            // chosen is a separate object with the same Tag, so the dialog must match by Tag
            // rather than by reference and select the second item.
            typeof(MainForm).GetField("selectedPick", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(f, chosen);
            ListView lv;
            using (Form dlg = f.CreateVersionDialog(list, "", out lv))
                Assert.Same(list[1], lv.SelectedItems[0].Tag);
        }
    }

    [Fact]
    public void OfficialChain_InstallsNewestZip_AndRefusesWrongShareOrAuthor()
    {
        OfficialShare();
        Serve();
        string sid = Core.DiscoverShareId(), author, err;
        Assert.Equal("t1", sid);
        List<PickItem> files = Core.GetOfficialFiles(sid, out author, out err);
        // Files are expected newest first, following the modification times set in OfficialShare.
        Assert.Equal(new[] { "PCL 2.9.zip", "PCL 2.8.zip", "ndp48-x86-x64-allos-enu.exe" }, files.ConvertAll(p => p.Tag));
        Assert.Equal("龙腾猫跃", Core.OfficialShareAuthor);
        Assert.Equal("PCL 2.9.zip", Core.GetDefaultPick(out err).Tag);
        string zip = Core.TempFile(".zip");
        Core.DownloadOfficial(Core.GetOfficialDownloadUrl(sid, author, files[0].Fid), zip, null);
        // Comparing SHA-256 digests proves the downloaded bytes match the served zip exactly.
        Assert.Equal(Core.Sha256File(Path.Combine(root, "pan.meloong.com/s/t1/PCL 2.9.zip")), Core.Sha256File(zip));
        string exe = Core.InstallPackage(zip, NewDir(), null);
        Assert.True(File.Exists(exe));
        // 装完后台线程里的“现在打开 PCL 吗？”要交给界面线程弹出
        Control.CheckForIllegalCrossThreadCalls = true;
        using (MainForm f = new MainForm())
        using (Timer answer = new Timer())
        {
            Field<CheckBox>(f, "chkShortcut").Checked = false;
            f.Show();
            Exception thrown = null;
            Thread th = new Thread(delegate()
            {
                // Reflection wraps exceptions in TargetInvocationException, and the inner
                // exception is kept for the assertion.
                try { typeof(MainForm).GetMethod("AfterInstall", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { exe }); }
                catch (TargetInvocationException ex) { thrown = ex.InnerException; }
            });
            answer.Interval = 200;
            // Every 200 ms, closes each open form except the main window, which answers any dialog
            // the worker raises. The list copy avoids changing OpenForms while it is being
            // enumerated.
            answer.Tick += delegate { foreach (Form o in new List<Form>(Application.OpenForms.Cast<Form>())) if (o != f) o.Close(); };
            answer.Start();
            th.Start();
            while (th.IsAlive) Application.DoEvents();
            // Restored because the flag is static and would otherwise affect later tests.
            Control.CheckForIllegalCrossThreadCalls = false;
            Assert.Null(thrown);
        }
        // A download URL requested with the wrong author must throw.
        Assert.Throws<Exception>(() => Core.GetOfficialDownloadUrl(sid, "someone", files[0].Fid));
        Assert.Empty(Core.GetOfficialFiles("gone", out author, out err));
        Assert.Contains("分享不存在", err);
    }

    [Fact]
    public void CommunityChain_DeadCandidateFallsThroughToNext()
    {
        CommunityReleases();
        Serve();
        string err;
        List<VersionInfo> vers = Core.GetVersions(out err);
        // The beta is newer, so it comes first and is flagged as Beta.
        Assert.Equal(new[] { "2.13.0-beta", "2.12.3" }, vers.ConvertAll(v => v.Tag));
        Assert.True(vers[0].Beta);
        VersionInfo latest = Core.GetLatestVersion(out err);
        // Note holds just the runtime name found in notes.txt, not the whole note text.
        Assert.Equal(".NET 8 桌面运行时", latest.Note);
        // 官方分享不存在时，默认版本换成社区版最新正式版，并说明原因
        PickItem pick = Core.GetDefaultPick(out err);
        Assert.False(pick.Official);
        Assert.Equal("2.12.3", pick.VersionTag);
        Assert.NotEqual("", err);
        List<string> cand = Core.GetAssetCandidates(latest.Tag, false);
        Assert.EndsWith("/PCL2_CE_x64.exe", cand[0]);
        string tmp = Core.TempFile(".exe");
        // The empty exe must fail both the built-in download and curl, and the failed download
        // must not leave a partial file behind.
        Assert.ThrowsAny<Exception>(() => Core.Download(cand[0], tmp, null));
        Assert.False(File.Exists(tmp));
        Assert.False(Core.DownloadWithCurl(cand[0], tmp));
        // The zip candidate is fetched through the first GitHubProxies prefix.
        Core.Download(Core.GitHubProxies[0] + cand[1], tmp, null);
        // The temp file has an .exe suffix, so it is renamed to the asset's own name, which lets
        // InstallPackage treat it as a zip.
        tmp = Core.NormalizeDownloadedName(tmp, cand[1]);
        Assert.Equal("PCL2_CE_x64.zip", Path.GetFileName(tmp));
        Assert.Equal("PCL2_CE_x64.exe", Path.GetFileName(Core.InstallPackage(tmp, NewDir(), null)));
    }

    [Fact]
    public void ChangeVersion_ListsOfficialThenCommunity_OrBuiltInWithNotice()
    {
        OfficialShare();
        CommunityReleases();
        Serve();
        using (MainForm f = new MainForm())
        {
            MethodInfo build = typeof(MainForm).GetMethod("BuildPickItems", BindingFlags.NonPublic | BindingFlags.Instance);
            // After Invoke, args[0] receives the method's out parameter, the notice text.
            object[] args = { null };
            List<PickItem> list = (List<PickItem>)build.Invoke(f, args);
            Assert.Equal(new[] { "PCL 2.9.zip", "PCL 2.8.zip", "PCL 社区版 2.13.0-beta", "PCL 社区版 2.12.3" }, list.ConvertAll(p => p.Tag));
            // When both sources are reachable, no notice is produced.
            Assert.Equal("", args[0]);
            // Closing the stub makes every source fail, so the list falls back to built-in
            // community entries with a notice about the official list.
            server.Close();
            list = (List<PickItem>)build.Invoke(f, args);
            Assert.All(list, p => Assert.False(p.Official));
            Assert.NotEmpty(list);
            Assert.Contains("官方原版列表", (string)args[0]);
        }
    }

    [Fact]
    public void SelfCheck_DiagHttpGet_UpAndDown()
    {
        Put("meloong.com/pcl", "<html>PCL</html>");
        Serve();
        long ms;
        // An empty string means success, and any other result is a failure description, such as
        // one containing 404 for a missing page.
        Assert.Equal("", Core.DiagHttpGet("https://meloong.com/pcl", true, out ms));
        Assert.Contains("404", Core.DiagHttpGet("https://meloong.com/missing", false, out ms));
        server.Close();
        Assert.NotEqual("", Core.DiagHttpGet("https://meloong.com/pcl", true, out ms));
        // With the stub closed, DiscoverShareId is expected to return pcl.
        Assert.Equal("pcl", Core.DiscoverShareId());
    }
}
