/*
 * Starts the app with visual styles on an STA thread and runs MainForm until it closes. Also
 * declares the Report progress callback and the VersionInfo and PickItem records that Core fills.
 */
using System;
using System.Windows.Forms;

namespace PclInstaller
{
static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}

// 进度回调：percent 为 -1 表示不更新进度条
public delegate void Report(int percent, string msg);

// 社区版的一个发布版本
public class VersionInfo
{
    public string Tag = "";
    public string Note = "";
    public bool Beta = false;
}

// 版本列表里的一项：官方网盘里的一个文件，或社区版的一个版本
public class PickItem
{
    public bool Official = false;
    public string Tag = "";
    public string VersionTag = "";
    public string Note = "";
    public VersionInfo Ver = null;
    public string Fid = "";
    public long Size = 0;
}
}
