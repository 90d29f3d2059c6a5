/*
 * Runs the setup dialog: it fetches the latest release description as soon as it is shown, then
 * lets the user pick a folder and install into it. Each job runs on a thread-pool task through
 * Run. Results, errors and progress are then handed back to the UI thread. The work field is the
 * shared state: it is non-null only while a job runs. The cancel button, closing the window and
 * the continuation all check it to choose between cancelling, closing or updating the controls.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

// 安装窗口：获取、安装和快捷方式都交给 Installer，这里只负责显示进度和结果。
public class SetupForm : Form
{
    readonly Label status = new Label { Left = 12, Top = 12, Width = 456, Height = 40 };
    readonly TextBox folder = new TextBox { Left = 12, Top = 60, Width = 370, Text = Installer.Home };
    readonly Button browse = new Button { Left = 388, Top = 56, Width = 80, Height = 30, Text = "浏览…" };
    readonly ProgressBar progress = new ProgressBar { Left = 12, Top = 98, Width = 456 };
    readonly Button action = new Button { Left = 302, Top = 136, Width = 80, Height = 30, Text = "安装", Enabled = false };
    readonly Button cancel = new Button { Left = 388, Top = 136, Width = 80, Height = 30, Text = "取消" };
    /// <summary>
    /// Created by Run and disposed and cleared by its continuation; while set, cancel and close
    /// only request cancellation.
    /// </summary>
    CancellationTokenSource work;
    /// <summary>
    /// Set when the window is closed during a job, so the continuation closes the form instead of
    /// re-enabling controls.
    /// </summary>
    bool closing;

    public SetupForm()
    {
        Text = "房车看世界 安装程序"; ClientSize = new Size(480, 178);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        Controls.AddRange(new Control[] { status, folder, browse, progress, action, cancel });
        browse.Click += (s, e) => { using (var dialog = new FolderBrowserDialog { SelectedPath = folder.Text }) if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath; };
        // Release is null until a fetch succeeds, so the same button fetches again or installs again.
        action.Click += (s, e) => { if (Installer.Release == null) Fetch(); else Install(); };
        cancel.Click += (s, e) => { if (work != null) work.Cancel(); else Close(); };
    }

    protected override void OnShown(EventArgs e) { base.OnShown(e); Fetch(); }

    // Closing while work runs only cancels it; the window closes once the work has stopped, so
    // Install's own cleanup still runs.
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (work != null) { closing = true; work.Cancel(); e.Cancel = true; }
        base.OnFormClosing(e);
    }

    void Fetch()
    {
        status.Text = "正在获取最新版本…";
        Run(Installer.FetchLatest, release => { status.Text = string.Format("最新版本 {0}，大小 {1:F1} MB。请选择一个空文件夹后点击安装。", release.version, release.size / 1048576.0); });
    }

    void Install()
    {
        // Read here on the UI thread, because the worker task must not touch the text box.
        string target = folder.Text;
        Run(token => Installer.Install(target, Installer.Cache, Report, token), exe =>
        {
            // The files are already in place, so a failed shortcut is only shown: a retry would be
            // refused because the folder is no longer empty.
            string text = "安装完成";
            try
            {
                // Desktop first, then the Start menu Programs folder; if the first throws, the
                // second is not attempted.
                Installer.Shortcut(exe, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                Installer.Shortcut(exe, Environment.GetFolderPath(Environment.SpecialFolder.Programs));
            }
            catch (Exception ex) { text += "。快捷方式创建失败：" + ex.Message; }
            status.Text = text; action.Enabled = false;
        });
    }

    /// <summary>
    /// Called from the worker thread; BeginInvoke queues the update on the UI thread without
    /// blocking the worker. percent must stay within the bar's default 0–100 range.
    /// </summary>
    void Report(int percent, string text) { BeginInvoke((Action)(() => { progress.Value = percent; status.Text = text; })); }

    void Run<T>(Func<CancellationToken, T> job, Action<T> done)
    {
        work = new CancellationTokenSource(); var token = work.Token;
        action.Enabled = browse.Enabled = folder.Enabled = false; action.Text = "安装";
        Task.Run(() => job(token)).ContinueWith(task =>
        {
            // Cleared before the closing check so the Close call below passes OnFormClosing
            // instead of being cancelled again.
            work.Dispose(); work = null;
            if (closing) { Close(); return; }
            action.Enabled = browse.Enabled = folder.Enabled = true;
            // No token is given to Task.Run, so an OperationCanceledException from the job leaves
            // the task faulted and lands here. InnerException is the first error inside the
            // AggregateException.
            if (task.IsFaulted)
            {
                var error = task.Exception.InnerException;
                status.Text = error is OperationCanceledException ? "已取消。" : error.Message; action.Text = "重试";
            }
            else done(task.Result);
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }
}
