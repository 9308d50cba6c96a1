/*
 * CreditsForm shows fixed credit text and SourceForm shows the C# source embedded in the assembly.
 * Both take their font from Core.PickFontFamily scaled by Core.FontScale. Each closes through one
 * button that is both its accept and cancel button.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace PclInstaller
{
// 制作人
public class CreditsForm : Form
{
    public CreditsForm()
    {
        this.Text = "制作人";
        this.ClientSize = new Size(420, 220);
        this.Font = new Font(Core.PickFontFamily(), 9.5f * Core.FontScale);
        this.StartPosition = FormStartPosition.CenterParent;
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false; this.MinimizeBox = false;
        this.BackColor = Color.White;
        Label lbl = new Label();
        lbl.Text = "PCL（Plain Craft Launcher）\r\n    作者：龙腾猫跃\r\n\r\nPCL 社区版（PCL CE）\r\n    作者：PCL-Community\r\n\r\n本一键安装助手\r\n    只负责下载和安装，启动器本身归上面的作者所有。";
        lbl.Location = new Point(20, 16);
        lbl.AutoSize = true;
        this.Controls.Add(lbl);
        Button ok = new Button();
        ok.Text = "关闭";
        ok.Size = new Size(90, 30);
        // Placed 20 px in from the right edge and 44 px from the bottom: x = 420 - 20 - 90 = 310,
        // y = 220 - 44 = 176.
        ok.Location = new Point(this.ClientSize.Width - 20 - 90, this.ClientSize.Height - 44);
        // DialogResult closes the form when shown modally, and being both accept and cancel button
        // lets Enter and Esc close it too.
        ok.DialogResult = DialogResult.OK;
        this.Controls.Add(ok);
        this.AcceptButton = ok;
        this.CancelButton = ok;
    }
}

// 源代码：显示本程序自带的源文件（编译时嵌入的 src/*.cs）
public class SourceForm : Form
{
    public SourceForm()
    {
        this.Text = "源代码";
        this.ClientSize = new Size(760, 520);
        this.Font = new Font(Core.PickFontFamily(), 9.5f * Core.FontScale);
        this.StartPosition = FormStartPosition.CenterParent;
        TextBox txt = new TextBox();
        txt.Multiline = true;
        txt.ReadOnly = true;
        txt.WordWrap = false;
        txt.ScrollBars = ScrollBars.Both;
        txt.BackColor = Color.White;
        txt.Font = new Font(FontFamily.GenericMonospace, 9f * Core.FontScale);
        txt.Location = new Point(12, 12);
        txt.Size = new Size(736, 450);
        txt.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom;
        txt.Text = SourceText();
        this.Controls.Add(txt);
        Button ok = new Button();
        ok.Text = "关闭";
        ok.Size = new Size(90, 30);
        ok.Location = new Point(this.ClientSize.Width - 12 - 90, this.ClientSize.Height - 44);
        // Anchored bottom-right so it stays in the corner while the text box grows with the
        // window.
        ok.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        ok.DialogResult = DialogResult.OK;
        this.Controls.Add(ok);
        this.AcceptButton = ok;
        this.CancelButton = ok;
        // Focus starts on the button rather than in the text box.
        this.ActiveControl = ok;
    }

    /// <summary>
    /// Joins every embedded resource whose name ends in .cs, in manifest order, each under a header
    /// line. Line ends go to \n and then to \r\n so lone \n also become CRLF, which a multiline
    /// TextBox needs to break lines.
    /// </summary>
    internal static string SourceText()
    {
        StringBuilder sb = new StringBuilder();
        Assembly asm = typeof(SourceForm).Assembly;
        foreach (string name in asm.GetManifestResourceNames())
        {
            if (!name.EndsWith(".cs")) continue;
            using (StreamReader sr = new StreamReader(asm.GetManifestResourceStream(name), Encoding.UTF8))
                sb.Append("// ===== " + name + " =====\r\n" + sr.ReadToEnd().Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n");
        }
        return sb.ToString();
    }
}
}
