/*
 * Drives a one-window installer for a game launcher, with on-screen steps and a log. Each long job
 * (install, runtime setup, network check) runs on a background thread and reports back through
 * Log, SetStatus and SetBusy, which hop onto the UI thread with BeginInvoke. The busy flag refuses
 * a second job while one runs. The version dialog stores its choice in selectedPick and
 * selectedVersion, which the install path reads later. Installation tries the official share first
 * and falls back, after asking the user, to community builds tried across a list of candidate URLs
 * and mirror prefixes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;
using System.IO.Compression;

namespace PclInstaller
{
/// <summary>
/// Main window: builds every control in code and holds the click handlers plus the worker-thread
/// install logic they start.
/// </summary>
public class MainForm : Form
{
    /// <summary>
    /// Install folder. It is read again (trimmed) at each use, so an edit made during a running
    /// install changes where InstallPackage writes.
    /// </summary>
    TextBox txtDir;
    CheckBox chkShortcut, chkLaunch;
    Button btnInstall, btnSite, btnOpen, btnVersion, btnRuntime, btnUninstall;
    Label lblVersion;
    ProgressBar bar;
    Label lblStatus;
    TextBox txtLog;
    /// <summary>
    /// Set only through SetBusy, which runs on the UI thread. Every job-starting handler returns
    /// early while it is true, so at most one background job runs from these buttons.
    /// </summary>
    volatile bool busy = false;
    string lastExe = null;
    /// <summary>
    /// Community version picked in the dialog; null for an official pick or when nothing was
    /// picked. InstallCommunity and btnRuntime_Click prefer it over any default.
    /// </summary>
    VersionInfo selectedVersion = null;
    /// <summary>
    /// Last dialog choice; null means DoAutoInstall asks Core.GetDefaultPick instead. It also
    /// preselects the matching row when the dialog is reopened.
    /// </summary>
    PickItem selectedPick = null;
    /// <summary>
    /// Static so the dialogs and static helpers share the family chosen in the constructor; the
    /// literal is only the starting value.
    /// </summary>
    static string FontName = "Microsoft YaHei UI";
    /// <summary>
    /// Cached by LogFilePath on first use and kept for the whole process.
    /// </summary>
    static string logFilePath = null;

    public MainForm()
    {
        this.Text = "PCL 我的世界启动器 - 一键安装  v1.6";
        this.ClientSize = new Size(620, 548);
        this.StartPosition = FormStartPosition.CenterScreen;
        this.FormBorderStyle = FormBorderStyle.Sizable;
        this.MaximizeBox = true;
        this.MinimumSize = new Size(640, 560);
        // The family is resolved before any Font is built, so every control below uses it; all
        // point sizes are then multiplied by Core.FontScale.
        FontName = Core.PickFontFamily();
        this.Font = new Font(FontName, 9.5f * Core.FontScale);
        this.BackColor = Color.White;
        // If the executable's icon cannot be extracted, the exception is ignored and the form
        // keeps its default icon.
        try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

        Label lblTitle = new Label();
        lblTitle.Text = "PCL 我的世界启动器 · 一键安装助手";
        lblTitle.Font = new Font(FontName, 14f * Core.FontScale, FontStyle.Bold);
        lblTitle.ForeColor = Color.FromArgb(30, 60, 110);
        lblTitle.Location = new Point(20, 16);
        lblTitle.AutoSize = true;
        this.Controls.Add(lblTitle);

        Label lblDir = new Label();
        lblDir.Text = "第 1 步：选择安装位置（可以自己改，也可以点“浏览”选文件夹）";
        lblDir.Location = new Point(22, 58);
        lblDir.AutoSize = true;
        this.Controls.Add(lblDir);

        txtDir = new TextBox();
        txtDir.Location = new Point(24, 82);
        txtDir.Size = new Size(440, 26);
        txtDir.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        txtDir.Text = Core.DefaultInstallDir();
        this.Controls.Add(txtDir);

        Button btnBrowse = new Button();
        btnBrowse.Text = "浏览...";
        btnBrowse.Location = new Point(474, 80);
        btnBrowse.Size = new Size(120, 30);
        btnBrowse.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        btnBrowse.Click += btnBrowse_Click;
        this.Controls.Add(btnBrowse);

        chkShortcut = new CheckBox();
        chkShortcut.Text = "在桌面创建 PCL 快捷方式";
        chkShortcut.Checked = true;
        chkShortcut.Location = new Point(24, 116);
        chkShortcut.Size = new Size(280, 24);
        this.Controls.Add(chkShortcut);

        chkLaunch = new CheckBox();
        chkLaunch.Text = "安装完成后自动打开 PCL";
        chkLaunch.Checked = false;
        chkLaunch.Location = new Point(310, 116);
        chkLaunch.Size = new Size(280, 24);
        this.Controls.Add(chkLaunch);

        Label lblStep = new Label();
        lblStep.Text = "第 2 步：点下面的按钮开始（小白只要点第一个按钮就行）";
        lblStep.Location = new Point(22, 148);
        lblStep.AutoSize = true;
        this.Controls.Add(lblStep);

        btnInstall = new Button();
        btnInstall.Text = "① 自动下载并安装（推荐）";
        btnInstall.Location = new Point(24, 172);
        btnInstall.Size = new Size(570, 56);
        btnInstall.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        btnInstall.Font = new Font(FontName, 11f * Core.FontScale, FontStyle.Bold);
        btnInstall.BackColor = Color.FromArgb(46, 160, 67);
        btnInstall.ForeColor = Color.White;
        btnInstall.FlatStyle = FlatStyle.Flat;
        btnInstall.Click += btnInstall_Click;
        this.Controls.Add(btnInstall);

        lblVersion = new Label();
        lblVersion.Text = "当前版本：PCL 官方原版（默认，推荐）";
        lblVersion.Location = new Point(24, 242);
        lblVersion.Size = new Size(390, 24);
        lblVersion.AutoSize = true;
        lblVersion.Font = new Font(FontName, 9.5f * Core.FontScale, FontStyle.Bold);
        lblVersion.ForeColor = Color.FromArgb(30, 60, 110);
        this.Controls.Add(lblVersion);

        btnVersion = new Button();
        btnVersion.Text = "我不想要这个版本，换一个";
        btnVersion.Location = new Point(414, 238);
        btnVersion.Size = new Size(180, 30);
        btnVersion.AutoSize = true;
        btnVersion.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        btnVersion.Click += btnVersion_Click;
        this.Controls.Add(btnVersion);

        lblStatus = new Label();
        lblStatus.Text = "准备就绪，等待开始。";
        lblStatus.Location = new Point(24, 274);
        lblStatus.Size = new Size(570, 22);
        lblStatus.AutoSize = true;
        this.Controls.Add(lblStatus);

        bar = new ProgressBar();
        bar.Location = new Point(24, 298);
        bar.Size = new Size(570, 22);
        bar.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        bar.Maximum = 100;
        this.Controls.Add(bar);

        txtLog = new TextBox();
        txtLog.Location = new Point(24, 330);
        txtLog.Size = new Size(570, 154);
        txtLog.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom;
        txtLog.Multiline = true;
        txtLog.ReadOnly = true;
        txtLog.ScrollBars = ScrollBars.Vertical;
        txtLog.BackColor = Color.FromArgb(248, 248, 248);
        txtLog.Font = new Font(FontName, 9f * Core.FontScale);
        this.Controls.Add(txtLog);

        btnOpen = new Button();
        btnOpen.Text = "打开文件夹";
        btnOpen.Location = new Point(24, 496);
        btnOpen.Size = new Size(110, 30);
        btnOpen.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        btnOpen.Enabled = false;
        btnOpen.Click += btnOpen_Click;
        this.Controls.Add(btnOpen);

        btnRuntime = new Button();
        btnRuntime.Text = "装 .NET";
        btnRuntime.Location = new Point(144, 496);
        btnRuntime.Size = new Size(110, 30);
        btnRuntime.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        btnRuntime.Click += btnRuntime_Click;
        this.Controls.Add(btnRuntime);

        btnUninstall = new Button();
        btnUninstall.Text = "一键卸载";
        btnUninstall.Location = new Point(264, 496);
        btnUninstall.Size = new Size(100, 30);
        btnUninstall.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        btnUninstall.Click += btnUninstall_Click;
        this.Controls.Add(btnUninstall);

        btnSite = new Button();
        btnSite.Text = "去官网下载";
        btnSite.Location = new Point(374, 496);
        btnSite.Size = new Size(100, 30);
        btnSite.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        btnSite.Click += btnSite_Click;
        this.Controls.Add(btnSite);

        Button btnDiag = new Button();
        btnDiag.Text = "网络自检";
        btnDiag.Location = new Point(484, 496);
        btnDiag.Size = new Size(110, 30);
        btnDiag.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        btnDiag.Click += btnDiag_Click;
        this.Controls.Add(btnDiag);

        Button btnCredits = new Button();
        btnCredits.Text = "制作人";
        // Right-aligned from the initial width: 620 - 20 margin - 90 width = x 510. The right
        // anchor keeps it there on resize.
        btnCredits.Location = new Point(this.ClientSize.Width - 20 - 90, 16);
        btnCredits.Size = new Size(90, 28);
        btnCredits.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        btnCredits.Click += delegate { CreditsForm cf = new CreditsForm(); cf.ShowDialog(this); cf.Dispose(); };
        this.Controls.Add(btnCredits);


        Button btnSource = new Button();
        btnSource.Text = "源代码";
        // Sits one button plus an 8 px gap left of the credits button: 620 - 20 - 90 - 8 - 90 = x
        // 412.
        btnSource.Location = new Point(this.ClientSize.Width - 20 - 90 - 8 - 90, 16);
        btnSource.Size = new Size(90, 28);
        btnSource.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        btnSource.Click += delegate { SourceForm sf = new SourceForm(); sf.ShowDialog(this); sf.Dispose(); };
        this.Controls.Add(btnSource);

        // These lines go through Log, so they also start the log file (with its session banner)
        // when file logging is on.
        Log("提示：PCL 是免费软件，被杀毒软件误报是正常现象，请选择“允许运行”。");
        Log("程序版本 v1.6：默认安装 PCL 官方原版（作者官方网盘直连）。");
        Log("默认安装：PCL 官方原版（作者官方网盘直连，免登录、不用挂梯子、不用装运行库）。");
        Log("想换版本或换社区版：点“我不想要这个版本，换一个”。");

        // 把窗口调到屏幕工作区内
        try
        {
            // Shrinks only the height to fit the primary screen. For a 500 px working area, maxH =
            // 430 and the 548 px client area drops to 430. The floor is 380, and any screen error
            // is ignored.
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            int maxH = wa.Height - 70;
            if (maxH < 380) maxH = 380;
            if (this.ClientSize.Height > maxH) this.ClientSize = new Size(this.ClientSize.Width, maxH);
        }
        catch {}

    }

    /// <summary>
    /// Appends a timestamped line to the on-screen log and, if Core.FileLogEnabled is set, to the
    /// log file with a full date. Safe to call from worker threads.
    /// </summary>
    void Log(string s)
    {
        if (txtLog.InvokeRequired)
        {
            // BeginInvoke queues the call without blocking the worker. Queued messages run in
            // posting order, so the log order matches the worker's order.
            txtLog.BeginInvoke(new MethodInvoker(delegate { Log(s); }));
            return;
        }
        txtLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + s + "\r\n");
        if (!Core.FileLogEnabled) return;
        try
        {
            // Failures to create the folder or write the file are swallowed, so logging never
            // interrupts an install.
            string path = LogFilePath();
            string dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.AppendAllText(path, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + s + "\r\n", Encoding.UTF8);
        }
        catch {}
    }

    /// <summary>
    /// Resolves the path once from Core.LogPath, creates its folder and writes a start banner on
    /// the first call only. Failures are ignored but the path is still cached, so later appends try
    /// again.
    /// </summary>
    static string LogFilePath()
    {
        if (logFilePath == null)
        {
            logFilePath = Core.LogPath();
            try
            {
                string dir = Path.GetDirectoryName(logFilePath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.AppendAllText(logFilePath, "\r\n===== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 启动 =====\r\n", Encoding.UTF8);
            }
            catch {}
        }
        return logFilePath;
    }

    /// <summary>
    /// Updates the status text and progress bar from any thread. A percent outside 0..100, such as
    /// the -1 used before extraction, changes only the text and leaves the bar where it was.
    /// </summary>
    void SetStatus(int percent, string msg)
    {
        if (lblStatus.InvokeRequired)
        {
            lblStatus.BeginInvoke(new MethodInvoker(delegate { SetStatus(percent, msg); }));
            return;
        }
        lblStatus.Text = msg;
        if (percent >= 0 && percent <= 100) bar.Value = percent;
    }

    /// <summary>
    /// Only the install button is disabled. The other buttons stay clickable and rely on their own
    /// busy check, except the open, site and browse buttons, which do not check it.
    /// </summary>
    void SetBusy(bool b)
    {
        if (btnInstall.InvokeRequired)
        {
            btnInstall.BeginInvoke(new MethodInvoker(delegate { SetBusy(b); }));
            return;
        }
        busy = b;
        btnInstall.Enabled = !b;
    }

    void btnBrowse_Click(object sender, EventArgs e)
    {
        FolderBrowserDialog fbd = new FolderBrowserDialog();
        fbd.Description = "请选择 PCL 的安装位置";
        fbd.ShowNewFolderButton = true;
        if (fbd.ShowDialog(this) == DialogResult.OK) txtDir.Text = fbd.SelectedPath;
    }

    /// <summary>
    /// Shows a question box on the UI thread through the synchronous Invoke. A worker calling this
    /// blocks until the user answers, and receives the pressed button.
    /// </summary>
    DialogResult AskUI(string text, string caption, MessageBoxButtons buttons)
    {
        return (DialogResult)this.Invoke(new Func<DialogResult>(delegate
        {
            return MessageBox.Show(this, text, caption, buttons, MessageBoxIcon.Question);
        }));
    }

    // 官方原版装不上时：弹窗提示可能是梯子搞的鬼，让用户选操作
    // 返回 "retry" / "community" / "cancel"
    string AskOfficialFail(string reason)
    {
        // An empty reason is shown as an "unknown cause" line; otherwise Core.Short trims it
        // before display.
        DialogResult ans = AskUI(
            "官方原版没弄下来：\r\n" + (reason.Length > 0 ? Core.Short(reason) : "未知原因") +
            "\r\n\r\n" +
            "最常见的原因是【开着梯子 / VPN】：PCL 官方网盘是国内服务，程序已经绕过系统代理直连，但如果你的梯子是全局模式（TUN/虚拟网卡），还是会连不上——先把梯子关掉再点“是”重试基本就成功了。\r\n\r\n" +
            "【是】再试一次官方原版\r\n【否】改用社区版安装\r\n【取消】不装了，我自己去官网下载",
            "官方原版没连上", MessageBoxButtons.YesNoCancel);
        // Closing the box or pressing Cancel both fall through to "cancel".
        if (ans == DialogResult.Yes) return "retry";
        if (ans == DialogResult.No) return "community";
        return "cancel";
    }

    // 网络自检：逐项告诉小白到底卡在哪一步
    void btnDiag_Click(object sender, EventArgs e)
    {
        // Runs a sequence of checks off the UI thread, logging one numbered line per check. The
        // finally block clears busy even if a check throws.
        if (busy) return;
        SetBusy(true);
        Thread th = new Thread(delegate()
        {
            try
            {
                Log("=== 网络自检开始 ===");
                Log("系统代理（梯子）：" + Core.SystemProxyInfo());
                // 官方网盘（走直连，和正式安装一致）
                long ms;
                // DiagHttpGet returns an empty string on success and the elapsed milliseconds in
                // ms. The boolean picks direct access (true) or the system proxy (false), as the
                // log text states.
                string e1 = Core.DiagHttpGet("https://meloong.com/pcl", true, out ms);
                Log("1. PCL 官网（直连）：" + (e1.Length == 0 ? "正常 " + ms + "ms" : "失败 - " + e1));
                string e2 = Core.DiagHttpGet("https://afdian.com/api/post/get-detail?post_id=0164034c016c11ebafcb52540025c377", true, out ms);
                Log("2. 官方公告接口（直连）：" + (e2.Length == 0 ? "正常 " + ms + "ms" : "失败 - " + e2));
                // 再看官方网盘文件列表是否能拉到
                string err;
                string author;
                // Uses the same share lookup as a real install. The first .zip in list order is
                // reported as the latest, which assumes the list arrives newest first.
                List<PickItem> items = Core.GetOfficialFiles(Core.DiscoverShareId(), out author, out err);
                if (items.Count > 0)
                {
                    string latestZip = "";
                    for (int i = 0; i < items.Count; i++) if (items[i].Tag.ToLowerInvariant().EndsWith(".zip")) { latestZip = items[i].Tag; break; }
                    Log("3. 官方网盘（直连）：正常，找到 " + items.Count + " 个文件，最新：" + latestZip);
                }
                else Log("3. 官方网盘（直连）：失败 - " + err);
                // 社区版下载源（走系统代理）
                string e4 = Core.DiagHttpGet("https://github.com/PCL-Community/PCL-CE/releases", false, out ms);
                Log("4. GitHub（社区版下载源，走系统代理）：" + (e4.Length == 0 ? "正常 " + ms + "ms" : "失败 - " + e4));
                // Reads checks 1-3 as the official route and check 4 as the community route,
                // matching the two install paths in DoAutoInstall.
                Log("结论：第 1~3 项失败 = 装不了官方原版（多半是梯子/网络）；第 4 项失败 = 社区版也下不动。");
                Log("日志文件：" + LogFilePath());
                Log("=== 网络自检结束 ===");
            }
            finally { SetBusy(false); }
        });
        th.IsBackground = true;
        th.Start();
    }

    void btnVersion_Click(object sender, EventArgs e)
    {
        // The list is fetched synchronously on the UI thread with a wait cursor, so the window
        // does not respond until both network lookups return.
        if (busy) return;
        this.Cursor = Cursors.WaitCursor;
        SetStatus(0, "正在获取版本列表（含官方原版）...");
        string err;
        List<PickItem> list = BuildPickItems(out err);
        this.Cursor = Cursors.Default;
        SetStatus(0, "版本列表已获取，请选择。");
        ListView lv;
        Form f = CreateVersionDialog(list, err, out lv);
        if (f.ShowDialog(this) == DialogResult.OK && lv.SelectedItems.Count > 0)
        {
            PickItem p = (PickItem)lv.SelectedItems[0].Tag;
            selectedPick = p;
            // An official pick clears selectedVersion so a stale community choice cannot leak into
            // a later InstallCommunity call.
            selectedVersion = p.Official ? null : p.Ver;
            lblVersion.Text = "当前版本：" + p.Tag + "（" + (p.Official ? "官方原版" : p.Note) + "）";
            Log("已选择版本：" + p.Tag + "，" + p.Note);
        }
        f.Dispose();
    }

    // 构建版本列表：官方原版（排第一）+ 社区版各版本
    List<PickItem> BuildPickItems(out string err)
    {
        // Official .zip entries come first, then one entry per community version. Errors from
        // either source are merged into err instead of stopping the list.
        List<PickItem> list = new List<PickItem>();
        err = "";
        string offErr = "";
        try
        {
            // Exceptions from the official lookup are caught here, so the community versions are
            // still listed when the share is unreachable.
            string sid = Core.DiscoverShareId();
            string author;
            List<PickItem> off = Core.GetOfficialFiles(sid, out author, out offErr);
            for (int i = 0; i < off.Count; i++) if (off[i].Tag.ToLowerInvariant().EndsWith(".zip")) list.Add(off[i]);
        }
        catch (Exception ex) { offErr = Core.Short(ex.Message); }
        string verErr;
        List<VersionInfo> vers = Core.GetVersions(out verErr);
        for (int i = 0; i < vers.Count; i++)
        {
            PickItem p = new PickItem();
            p.Official = false;
            p.Tag = "PCL 社区版 " + vers[i].Tag;
            p.VersionTag = vers[i].Tag;
            p.Note = vers[i].Note;
            p.Ver = vers[i];
            // Fid is reused as a marker: "beta" flags a community test build for the dialog's
            // source column.
            p.Fid = vers[i].Beta ? "beta" : "";
            list.Add(p);
        }
        // The two messages join with a full-width semicolon. For example, verErr "timeout" and
        // offErr "404" give "timeout；" followed by the official-list label and "404".
        if (verErr.Length > 0) err = verErr;
        if (offErr.Length > 0) err = (err.Length > 0 ? err + "；" : "") + "官方原版列表：" + offErr;
        return list;
    }

    // 根据表头和内容实测最宽文字，调整各列宽度（解决表头文字被截断、说明列要横向滚动的问题）
    static void AutoFitColumns(ListView lv)
    {
        // Sizes each column to its widest text. The header gets 34 px of padding and cells 30 px,
        // capped at 440. A header of 80 px gives 114; a cell of 300 px raises it to 330; a 500 px
        // cell is capped at 440. Measurement errors leave the initial widths.
        try
        {
            using (Graphics g = lv.CreateGraphics())
            {
                for (int c = 0; c < lv.Columns.Count; c++)
                {
                    int w = MeasureWidest(lv, g, lv.Columns[c].Text) + 34;
                    for (int i = 0; i < lv.Items.Count; i++)
                    {
                        string t = lv.Items[i].SubItems[c].Text;
                        int tw = MeasureWidest(lv, g, t) + 30;
                        if (tw > w) w = tw;
                    }
                    if (w > 440) w = 440;
                    lv.Columns[c].Width = w;
                }
            }
            lv.Scrollable = true;
        }
        catch {}
    }

    static int MeasureWidest(ListView lv, Graphics g, string text)
    {
        // Takes the larger of the GDI+ and GDI measurements, since the two renderers can disagree
        // and the smaller could truncate text.
        int a = (int)g.MeasureString(text, lv.Font).Width;
        int b = TextRenderer.MeasureText(text, lv.Font).Width;
        return a > b ? a : b;
    }

    // 版本选择对话框：ListView 列表（官方原版 + 社区版）+ 确定/取消
    internal Form CreateVersionDialog(List<PickItem> list, string err, out ListView lvOut)
    {
        // Builds the dialog but does not show it. The caller shows it, reads the selection through
        // lvOut, and disposes it.
        Form dlg = new Form();
        dlg.Text = "换一个版本";
        dlg.ClientSize = new Size(720, 470);
        dlg.Font = this.Font;
        dlg.StartPosition = FormStartPosition.CenterParent;
        dlg.FormBorderStyle = FormBorderStyle.Sizable;
        dlg.MinimumSize = new Size(620, 430);
        dlg.MaximizeBox = true;
        dlg.MinimizeBox = false;
        Label lbl = new Label();
        lbl.Text = "★ 官方原版：官网 meloong.com/pcl 发布的 PCL 正式版（产品名 Plain Craft Launcher 开头，文件名 Plain Craft Launcher 2.exe）。\r\n社区版：PCL CE（产品名带 Community Edition，文件名 PCL2_CE_...）。";
        lbl.Location = new Point(14, 12);
        lbl.AutoSize = true;
        lbl.MaximumSize = new Size(690, 0);
        dlg.Controls.Add(lbl);
        ListView lv = new ListView();
        lv.Font = this.Font;
        lv.Location = new Point(14, 52);
        lv.Size = new Size(692, 280);
        lv.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom;
        lv.View = View.Details;
        lv.FullRowSelect = true;
        lv.GridLines = true;
        lv.MultiSelect = false;
        lv.Columns.Add("版本 / 文件名", 250);
        lv.Columns.Add("需要的运行库", 200);
        lv.Columns.Add("来源", 235);
        lvOut = lv;
        // 列表还没有窗口句柄时，Mono 的 SelectedItems 总是空的，所以自己记住有没有选中
        bool chosen = false;
        for (int i = 0; i < list.Count; i++)
        {
            ListViewItem item = new ListViewItem(list[i].Tag);
            item.SubItems.Add(list[i].Note);
            string src;
            if (list[i].Official) src = "★ 官方原版";
            else src = (list[i].Fid == "beta" ? "社区版 · 测试版" : "社区版 · 正式版");
            item.SubItems.Add(src);
            item.Tag = list[i];
            lv.Items.Add(item);
            // A row counts as the previous choice only if both Tag and Official match, so an
            // official file and a community entry with equal text are not confused.
            if (selectedPick != null && selectedPick.Tag == list[i].Tag && selectedPick.Official == list[i].Official) { item.Selected = true; chosen = true; }
        }
        // With no earlier match, the first row is selected; when the official list loaded, that is
        // the first official .zip.
        if (!chosen && lv.Items.Count > 0) { lv.Items[0].Selected = true; lv.EnsureVisible(0); }
        // 根据内容实际宽度调整各列宽度，避免说明列被截断
        AutoFitColumns(lv);
        dlg.Controls.Add(lv);
        Label lbl2 = new Label();
        lbl2.Location = new Point(14, 340);
        lbl2.AutoSize = true;
        lbl2.MaximumSize = new Size(690, 0);
        lbl2.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        lbl2.ForeColor = Color.FromArgb(90, 90, 90);
        // A non-empty err changes the hint to a notice that the online lookup failed.
        lbl2.Text = err.Length > 0 ? "联网获取版本列表失败（" + err + "），下面是内置的常用版本。" : "点“确定”后，主界面会自动用你选的版本安装。";
        dlg.Controls.Add(lbl2);
        Button btnOk = new Button();
        btnOk.Text = "确定";
        btnOk.DialogResult = DialogResult.OK;
        btnOk.Location = new Point(496, 410);
        btnOk.Size = new Size(90, 30);
        btnOk.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        dlg.Controls.Add(btnOk);
        Button btnCancel = new Button();
        btnCancel.Text = "取消";
        btnCancel.DialogResult = DialogResult.Cancel;
        btnCancel.Location = new Point(596, 410);
        btnCancel.Size = new Size(90, 30);
        btnCancel.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        dlg.Controls.Add(btnCancel);
        dlg.AcceptButton = btnOk;
        dlg.CancelButton = btnCancel;
        // 确定 / 取消 始终固定在窗口底部
        int btnY = dlg.ClientSize.Height - 40; // 按钮离底部 40
        // Layout runs bottom-up: buttons 40 px above the bottom, the hint above them, and the list
        // filling the gap. At 720×470, btnY = 430, OK sits at x 516 and Cancel at x 616.
        btnOk.Location = new Point(dlg.ClientSize.Width - 14 - 90 - 10 - 90, btnY);
        btnCancel.Location = new Point(dlg.ClientSize.Width - 14 - 90, btnY);
        lbl2.Location = new Point(14, btnY - 8 - lbl2.Height);
        lv.Location = new Point(14, lbl.Bottom + 8);
        int lvH = lbl2.Top - 8 - lv.Top;
        // If the gap would leave the list under 140 px (for example, a tall wrapped hint), the
        // dialog is enlarged to fit a 140 px list and every bottom element is placed again.
        if (lvH < 140) { lvH = 140; dlg.ClientSize = new Size(dlg.ClientSize.Width, lv.Top + lvH + 8 + lbl2.Height + 8 + 30 + 20); btnY = dlg.ClientSize.Height - 40; btnOk.Location = new Point(dlg.ClientSize.Width - 14 - 90 - 10 - 90, btnY); btnCancel.Location = new Point(dlg.ClientSize.Width - 14 - 90, btnY); lbl2.Location = new Point(14, btnY - 8 - lbl2.Height); lvH = lbl2.Top - 8 - lv.Top; }
        // The list spans the client width minus 14 px margins on both sides.
        lv.Size = new Size(dlg.ClientSize.Width - 28, lvH);
        // 把版本选择窗口调整到屏幕工作区内
        try
        {
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            int maxH = wa.Height - 80;
            if (maxH < 380) maxH = 380;
            // Clamping to the screen happens after layout. The anchors set above move the buttons
            // and hint and resize the list with the dialog.
            if (dlg.ClientSize.Height > maxH) dlg.ClientSize = new Size(dlg.ClientSize.Width, maxH);
            int maxW = wa.Width - 60;
            if (dlg.ClientSize.Width > maxW) dlg.ClientSize = new Size(maxW, dlg.ClientSize.Height);
        }
        catch {}
        return dlg;
    }

    void btnRuntime_Click(object sender, EventArgs e)
    {
        if (busy) return;
        // Without a community choice, the default runtime name is checked. CheckRuntime returns
        // null when nothing is missing; otherwise it returns the name of the missing runtime,
        // which is passed to InstallRuntime.
        string kind = selectedVersion != null ? selectedVersion.Note : ".NET 10 桌面运行时";
        string missing = Core.CheckRuntime(kind);
        if (missing == null)
        {
            MessageBox.Show(this, "你的电脑已经装好了，不需要再装运行库。\r\n\r\n（程序自动检查过 " + kind + "）", "检查结果", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (MessageBox.Show(this, "检测到电脑里缺少【" + missing + "】。\r\n\r\nPCL 最新版需要它才能打开（大约 60 MB，从微软官方地址下载安装，装时会弹出系统授权窗口，点“是”即可）。\r\n\r\n现在安装吗？", "安装运行库", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        SetBusy(true);
        Thread th = new Thread(delegate()
        {
            try
            {
                // Report wraps SetStatus, so progress from InstallRuntime reaches the UI thread
                // through SetStatus's own marshalling.
                string msg; Core.InstallRuntime(missing, new Report(SetStatus), out msg); Log(msg); SetStatus(100, msg);
            }
            catch (Exception ex)
            {
                Log("运行库安装失败：" + ex.Message);
                // Invoke shows the failure box on the UI thread and holds the worker until it is
                // closed; busy is cleared only afterwards, in finally.
                Invoke(new MethodInvoker(delegate { MessageBox.Show(this, "运行库安装失败：" + ex.Message + "\r\n\r\n可以自己打开 https://dotnet.microsoft.com/download/dotnet 下载安装。", "失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); }));
            }
            finally { SetBusy(false); }
        });
        th.IsBackground = true;
        th.Start();
    }

    void btnUninstall_Click(object sender, EventArgs e)
    {
        if (busy) return;
        // Works on whatever folder the text box currently holds, not on a recorded install
        // location.
        string dir = txtDir.Text.Trim();
        CheckBox cbPcl, cbData;
        RadioButton rbKeep, rbAll;
        Form dlg = CreateUninstallDialog(dir, out cbPcl, out cbData, out rbKeep, out rbAll);
        if (dlg.ShowDialog(this) != DialogResult.OK)
        { dlg.Dispose(); return; }
        bool doPcl = cbPcl.Checked;
        bool doData = cbData.Checked;
        bool deleteAll = rbAll.Checked;
        dlg.Dispose();
        // Both boxes unchecked means there is nothing to do, so the user is told and nothing is
        // deleted.
        if (!doPcl && !doData)
        { MessageBox.Show(this, "你一个选项都没勾选。\r\n\r\n1 号 = 删除 PCL 启动器\r\n2 号 = 删除日志和记录", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // A missing folder only drops the launcher part; the log and record cleanup still runs if
        // it was checked.
        if (doPcl && !Directory.Exists(dir))
        { MessageBox.Show(this, "安装文件夹不存在，跳过删除 PCL：" + dir, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); doPcl = false; }
        // 勾选“全部删除”时再弹一次确认
        if (doPcl && deleteAll)
        {
            // Answering No returns before anything is deleted, including the data cleanup.
            if (MessageBox.Show(this, "再确认一次：真的要把整个文件夹（包括游戏本体和存档）全部删除吗？删了就找不回来了。", "最后确认",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        }
        StringBuilder sb = new StringBuilder();
        // Each Core call returns its own result text; they are concatenated in order and shown
        // together in the final box.
        if (doPcl) sb.Append(Core.UninstallLauncher(dir, deleteAll));
        if (doData) sb.Append(Core.UninstallOwnData(true, true));
        string msg = sb.ToString();
        Log("卸载：" + msg.Replace("\r\n", " "));
        MessageBox.Show(this, msg, "卸载完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // 卸载确认对话框
    internal Form CreateUninstallDialog(string dir, out CheckBox cbPcl, out CheckBox cbData, out RadioButton rbKeep, out RadioButton rbAll)
    {
        // Fixed-size dialog. The caller reads the returned controls after ShowDialog and must
        // dispose the form itself.
        Form dlg = new Form();
        dlg.Text = "一键卸载";
        dlg.ClientSize = new Size(600, 360);
        dlg.Font = this.Font;
        dlg.StartPosition = FormStartPosition.CenterParent;
        dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
        dlg.MaximizeBox = false; dlg.MinimizeBox = false;
        Label lbl = new Label();
        lbl.Location = new Point(16, 12);
        lbl.AutoSize = true;
        lbl.MaximumSize = new Size(566, 0);
        lbl.Text = "要删除哪些内容？可以两个都勾，也可以只勾一个：";
        dlg.Controls.Add(lbl);

        cbPcl = new CheckBox();
        cbPcl.Text = "1 号：删除 PCL 启动器（含桌面快捷方式）";
        cbPcl.Checked = true;
        // Each control is placed from the Bottom of the one above. AutoSize labels and checkboxes
        // size themselves when their text is set, so these positions chain correctly.
        cbPcl.Location = new Point(20, lbl.Bottom + 10);
        cbPcl.AutoSize = true;
        dlg.Controls.Add(cbPcl);

        rbKeep = new RadioButton();
        rbKeep.Text = "只删启动器，游戏本体和存档保留（推荐）";
        rbKeep.Checked = true;
        rbKeep.Location = new Point(44, cbPcl.Bottom + 4);
        rbKeep.AutoSize = true;
        dlg.Controls.Add(rbKeep);

        // Both radio buttons share the dialog as their container, which makes them mutually
        // exclusive. Their state is read even when box 1 is unchecked, but it then has no effect.
        rbAll = new RadioButton();
        rbAll.Text = "连游戏和存档一起删（整个文件夹，不可恢复）";
        rbAll.Location = new Point(44, rbKeep.Bottom + 2);
        rbAll.AutoSize = true;
        rbAll.ForeColor = Color.Firebrick;
        dlg.Controls.Add(rbAll);

        cbData = new CheckBox();
        cbData.Text = "2 号：删除日志和记录（本程序产生的）";
        cbData.Checked = true;
        cbData.Location = new Point(20, rbAll.Bottom + 14);
        cbData.AutoSize = true;
        dlg.Controls.Add(cbData);

        Label d = new Label();
        d.Location = new Point(44, cbData.Bottom + 2);
        d.AutoSize = true;
        d.MaximumSize = new Size(540, 0);
        d.ForeColor = Color.FromArgb(90, 90, 90);
        d.Text = "包含：安装日志、下载临时文件（系统临时目录 PCL-Setup）、\r\n用户协议同意记录（删除后下次打开会重新弹协议）。\r\n程序不写注册表、不加开机启动项。";
        dlg.Controls.Add(d);

        Label path = new Label();
        path.Location = new Point(20, d.Bottom + 10);
        path.AutoSize = true;
        path.MaximumSize = new Size(560, 0);
        path.Text = "PCL 安装位置：" + dir;
        dlg.Controls.Add(path);

        // Buttons sit 44 px above the bottom: btnY = 316, OK at 600 - 16 - 120 - 10 - 100 = x 354,
        // Cancel at x 484.
        int btnY = dlg.ClientSize.Height - 44;
        Button ok = new Button();
        ok.Text = "执行删除";
        ok.Size = new Size(120, 32);
        ok.Location = new Point(dlg.ClientSize.Width - 16 - 120 - 10 - 100, btnY);
        ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        ok.DialogResult = DialogResult.OK;
        dlg.Controls.Add(ok);
        dlg.AcceptButton = ok;
        Button cancel = new Button();
        cancel.Text = "取消";
        cancel.Size = new Size(100, 32);
        cancel.Location = new Point(dlg.ClientSize.Width - 16 - 100, btnY);
        cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        cancel.DialogResult = DialogResult.Cancel;
        dlg.Controls.Add(cancel);
        dlg.CancelButton = cancel;
        return dlg;
    }

    void btnOpen_Click(object sender, EventArgs e)
    {
        string dir = txtDir.Text.Trim();
        // The path is quoted so folders with spaces open correctly. A missing folder is silently
        // ignored.
        if (Directory.Exists(dir)) System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\"");
    }

    void btnSite_Click(object sender, EventArgs e)
    {
        // Starting a URL hands it to the shell's default browser. Any failure is shown in a
        // message box.
        try { System.Diagnostics.Process.Start("https://meloong.com/pcl"); }
        catch (Exception ex) { MessageBox.Show(this, "打开网页失败：" + ex.Message); }
    }

    void btnInstall_Click(object sender, EventArgs e)
    {
        // Input is checked on the UI thread before the worker starts. CreateDirectory builds the
        // whole path and throws for invalid or inaccessible paths, which are reported here.
        if (busy) return;
        string dir = txtDir.Text.Trim();
        if (dir.Length == 0) { MessageBox.Show(this, "请先选择安装位置。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        try { Directory.CreateDirectory(dir); }
        catch (Exception ex) { MessageBox.Show(this, "这个文件夹不能用：" + ex.Message + "\r\n请换一个位置。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        SetBusy(true);
        // Set directly because this handler runs on the UI thread; the worker only uses SetStatus.
        bar.Value = 0;
        Thread th = new Thread(DoAutoInstall);
        th.IsBackground = true;
        th.Start();
    }

    /// <summary>
    /// Worker entry point. Any exception that escapes the chosen path reaches the outer catch and
    /// is shown by ShowFail, and finally always clears busy.
    /// </summary>
    void DoAutoInstall()
    {
        try
        {
            SetStatus(0, "正在获取版本信息...");
            // A snapshot is taken, so changing the choice mid-install does not affect this run.
            PickItem pick = selectedPick;
            string err = "";
            // 安装优先级：用户手动选的版本 > 官方原版（作者官网） > 社区版（失败时交给用户选重试/社区版）
            if (pick == null)
            {
                // GetDefaultPick returns either an official pick or a non-official fallback, with
                // err explaining why the official one was not used.
                pick = Core.GetDefaultPick(out err);
                if (err.Length > 0) Log(err);
                // 官方原版下不动时弹窗提示并交给用户选择
                while (!pick.Official)
                {
                    string ans = AskOfficialFail(err);
                    // Returning inside try still runs finally, so busy is cleared.
                    if (ans == "cancel") { Log("已取消安装。可以点“去 PCL 官网下载”自己下载压缩包，再用按钮②安装。"); SetStatus(0, "已取消。"); return; }
                    if (ans == "community") { InstallCommunity(pick); return; }
                    // retry：重新获取默认版本（官方原版失败会回到循环顶部再弹窗）
                    SetStatus(0, "正在重试官方原版...");
                    pick = Core.GetDefaultPick(out err);
                    continue;
                }
            }
            if (pick.Official)
            {
                try { InstallOfficial(pick); }
                catch (Exception ex)
                {
                    Log("官方原版下载失败：" + Core.Short(ex.Message));
                    string ans = AskOfficialFail(Core.Short(ex.Message));
                    // A retry is attempted once only; a second failure escapes to the outer catch
                    // and ShowFail.
                    if (ans == "retry") InstallOfficial(pick);
                    else if (ans == "community") InstallCommunity(null);
                    else { Log("已取消。可以点“去 PCL 官网下载”自己下载压缩包，再用按钮②安装。"); SetStatus(0, "已取消。"); }
                }
            }
            else
            {
                InstallCommunity(pick);
            }
        }
        catch (Exception ex)
        {
            Log("失败：" + ex.Message);
            SetStatus(0, "安装失败。");
            ShowFail(ex.Message);
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Fetches the share listing again instead of trusting the pick. It matches by Fid or Tag and
    /// falls back to the first .zip when neither matches.
    /// </summary>
    void InstallOfficial(PickItem pick)
    {
        Log("目标版本：" + pick.Tag + "（官方原版，作者官方网盘直连）");
        SetStatus(0, "正在获取官方下载地址...");
        string sid = Core.DiscoverShareId();
        string author;
        string err;
        List<PickItem> items = Core.GetOfficialFiles(sid, out author, out err);
        // An empty listing becomes an exception carrying the lookup error, if there was one.
        if (items.Count == 0) throw new Exception(err.Length > 0 ? err : "官方网盘里没有找到安装包");
        List<PickItem> zips = new List<PickItem>();
        for (int i = 0; i < items.Count; i++) if (items[i].Tag.ToLowerInvariant().EndsWith(".zip")) zips.Add(items[i]);
        if (zips.Count == 0) throw new Exception("官方网盘里没有找到安装包");
        PickItem sel = null;
        for (int i = 0; i < zips.Count; i++) if (zips[i].Fid == pick.Fid || zips[i].Tag == pick.Tag) { sel = zips[i]; break; }
        if (sel == null) sel = zips[0];
        // Bytes to MB: 15,728,640 / 1,048,576 gives "15.0".
        Log("文件：" + sel.Tag + "（" + (sel.Size / 1048576.0).ToString("0.0") + " MB）");
        // Declining the framework install does not stop the launcher install.
        if (!Core.IsNetFramework48Installed())
        {
            DialogResult ans = AskUI(
                "你的系统缺少 .NET Framework 4.8，PCL 可能打不开。\r\n\r\n要不要顺便下载安装？（来自同一个官方网盘，约 120 MB，装的时候不用管，等着就行）",
                "缺少 .NET Framework", MessageBoxButtons.YesNo);
            if (ans == DialogResult.Yes)
            {
                string msg; Core.InstallRuntime(".NET Framework 4.8", new Report(SetStatus), out msg);
                Log(msg);
            }
        }
        // The download URL is resolved only after the optional runtime install.
        string url = Core.GetOfficialDownloadUrl(sid, author, sel.Fid);
        string zipTmp = Core.TempFile(".zip");
        SetStatus(0, "正在从官方网盘下载...");
        Core.DownloadOfficial(url, zipTmp, new Report(SetStatus));
        Log("下载完成：" + (new FileInfo(zipTmp).Length / 1048576.0).ToString("0.0") + " MB");
        Log("官方网盘分享者：" + (Core.OfficialShareAuthor.Length > 0 ? Core.OfficialShareAuthor : "未知"));
        // The archive hash is logged before extraction.
        Log("安装包 SHA-256：" + Core.Sha256File(zipTmp));
        // -1 keeps the bar at the download's final value while the text changes.
        SetStatus(-1, "正在安装到：" + txtDir.Text.Trim());
        // InstallPackage returns the path of the installed executable, which is used for the
        // shortcut and launch.
        string exe = Core.InstallPackage(zipTmp, txtDir.Text.Trim(), new Report(SetStatus));
        lastExe = exe;
        Log("安装完成，主程序：" + exe);
        AfterInstall(exe);
    }

    /// <summary>
    /// Version precedence: the dialog's community choice, then the version named by pick, then the
    /// latest version from Core.
    /// </summary>
    void InstallCommunity(PickItem pick)
    {
        string err = "";
        VersionInfo ver = selectedVersion;
        if (ver == null)
        {
            // Only Tag and Note are copied, which is all the code below reads from ver.
            if (pick != null && pick.VersionTag.Length > 0) { ver = new VersionInfo(); ver.Tag = pick.VersionTag; ver.Note = pick.Note; }
            else
            {
                ver = Core.GetLatestVersion(out err);
                if (err.Length > 0) Log("获取最新版本信息失败（" + err + "），使用内置地址。");
            }
        }
        Log("目标版本：" + ver.Tag + "（社区版），" + ver.Note + "，" + (Core.IsArm64() ? "ARM64" : "x64") + " 系统");
        // A non-null result names the missing runtime. Declining continues the install anyway.
        string need = Core.CheckRuntime(ver.Note);
        if (need != null)
        {
            DialogResult ans = AskUI("你选择的版本需要【" + need + "】，但你电脑上还没装。\r\n\r\n现在帮你自动下载安装吗？（微软官方地址，装的时候会弹出系统授权窗口，点“是”就行）\r\n\r\n选“否”会继续安装 PCL，但 PCL 可能打不开。想省事也可以换官方原版（不用装运行库）。", "缺少运行库", MessageBoxButtons.YesNo);
            if (ans == DialogResult.Yes)
            {
                string msg; Core.InstallRuntime(need, new Report(SetStatus), out msg);
                Log(msg);
            }
            else Log("已跳过运行库安装。");
        }
        // 每个地址先试原地址，再试各个镜像代理
        List<string> raw = Core.GetAssetCandidates(ver.Tag, Core.IsArm64());
        // Each raw URL is tried first, then once behind each mirror prefix. Two raw URLs and three
        // prefixes give 2 × (1 + 3) = 8 candidates.
        List<string> cand = new List<string>();
        for (int i = 0; i < raw.Count; i++)
        {
            cand.Add(raw[i]);
            for (int j = 0; j < Core.GitHubProxies.Length; j++) cand.Add(Core.GitHubProxies[j] + raw[i]);
        }
        Log("共 " + cand.Count + " 个下载地址，自动挑选能用的。");
        Exception lastEx = null;
        // One temp path is reused for every attempt, so a failed attempt's file is overwritten by
        // the next.
        string tmp = Core.TempFile(".exe");
        string used = null;
        for (int i = 0; i < cand.Count; i++)
        {
            SetStatus(0, "正在连接下载服务器（第 " + (i + 1) + "/" + cand.Count + " 个地址）...");
            try
            {
                Core.Download(cand[i], tmp, new Report(SetStatus));
                // NormalizeDownloadedName may return a different path, so tmp is reassigned before
                // it is used.
                tmp = Core.NormalizeDownloadedName(tmp, cand[i]);
                used = tmp;
                Log("下载完成：" + Path.GetFileName(tmp) + "，" + (new FileInfo(tmp).Length / 1048576.0).ToString("0.0") + " MB");
                lastEx = null;
                break;
            }
            catch (Exception ex)
            {
                Log("这个地址不行（" + Core.Short(ex.Message) + "），换下一个...");
                SetStatus(0, "换个方式再试（第 " + (i + 1) + "/" + cand.Count + " 个地址）...");
                // After a failed attempt, the same URL is retried with the external downloader
                // before moving on.
                if (Core.DownloadWithCurl(cand[i], tmp))
                {
                    tmp = Core.NormalizeDownloadedName(tmp, cand[i]);
                    used = tmp;
                    Log("用系统下载工具下载成功：" + (new FileInfo(tmp).Length / 1048576.0).ToString("0.0") + " MB");
                    lastEx = null;
                    break;
                }
                // Only the managed download's exception is kept; the external tool gives no
                // reason.
                lastEx = ex;
            }
        }
        // used stays null only if every candidate failed both ways.
        if (used == null) throw new Exception("所有下载地址都失败了。最后的原因：" + (lastEx == null ? "未知错误" : lastEx.Message));
        SetStatus(-1, "正在安装到：" + txtDir.Text.Trim());
        string exe2 = Core.InstallPackage(used, txtDir.Text.Trim(), new Report(SetStatus));
        lastExe = exe2;
        Log("安装完成，主程序：" + exe2);
        AfterInstall(exe2);
    }

    /// <summary>
    /// Runs on the worker thread. It logs file details, optionally makes a shortcut, updates the
    /// UI, then launches directly or after asking.
    /// </summary>
    void AfterInstall(string exe)
    {
        string exeDir = Path.GetDirectoryName(exe);
        string info = "";
        // Version, hash or signature errors are ignored, so info may be empty or partial; the
        // success box omits it when empty.
        try
        {
            FileVersionInfo fv = FileVersionInfo.GetVersionInfo(exe);
            info = "产品：" + fv.ProductName + "，版本：" + fv.FileVersion;
            if (!string.IsNullOrEmpty(fv.LegalCopyright)) info += "，" + fv.LegalCopyright;
            Log("已安装文件：" + Path.GetFileName(exe) + "（" + info + "）");
            string hash = Core.Sha256File(exe);
            if (hash.Length > 0) Log("主程序 SHA-256：" + hash);
            Log("数字签名：" + Core.SignatureInfo(exe));
        }
        catch {}
        if (chkShortcut.Checked)
        {
            try
            {
                string lnk = Core.DesktopShortcutPath("PCL 我的世界启动器");
                Core.CreateShortcut(lnk, exe, exeDir, "PCL 我的世界启动器");
                Log("已创建桌面快捷方式：" + lnk);
            }
            catch (Exception ex) { Log("创建快捷方式失败：" + ex.Message); }
        }
        // Queued without waiting, so the bar and status update while the worker continues to the
        // prompt.
        BeginInvoke(new MethodInvoker(delegate { btnOpen.Enabled = true; bar.Value = 100; SetStatus(100, "安装完成！"); }));
        // A checked auto-launch box skips the question. Otherwise a Yes in the completion box
        // launches.
        bool ask = chkLaunch.Checked;
        if (!ask)
        {
            DialogResult r = (DialogResult)Invoke(new Func<DialogResult>(delegate { return MessageBox.Show(this, "安装完成！\r\n\r\n启动器位置：" + exe + (info.Length > 0 ? "\r\n\r\n" + info : "") + "\r\n\r\n现在打开 PCL 吗？", "安装完成", MessageBoxButtons.YesNo, MessageBoxIcon.Information); }));
            ask = (r == DialogResult.Yes);
        }
        if (ask)
        {
            // The working directory is set to the executable's folder so it starts relative to its
            // install.
            try { Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = exeDir }); }
            catch (Exception ex) { Invoke(new MethodInvoker(delegate { MessageBox.Show(this, "启动失败，可以自己到文件夹里双击 PCL.exe：" + ex.Message); })); }
        }
    }

    /// <summary>
    /// Queued with BeginInvoke so the worker reaches finally and clears busy without waiting for
    /// the user. The site handler ignores its arguments, so nulls are passed.
    /// </summary>
    void ShowFail(string msg)
    {
        BeginInvoke(new MethodInvoker(delegate
        {
            DialogResult r = MessageBox.Show(this,
                "自动安装失败：" + msg + "\r\n\r\n" +
                "可以试试：\r\n1. 点下面的按钮去官网手动下载，再用“② 用我下载的 PCL 压缩包安装”；\r\n2. 检查网络后重试。\r\n\r\n现在打开官网下载页吗？",
                "安装失败", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (r == DialogResult.Yes) btnSite_Click(null, null);
        }));
    }
}
}
