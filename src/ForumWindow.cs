/*
 * Builds a window with a toolbar and status bar around a browser view. Once the window is shown,
 * it creates the view's runtime and loads the forum home page. The navigation handlers keep the
 * view on the home host over HTTPS on the default port. They cancel every other page and pass
 * user-initiated links to the system browser.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace SkyForum;

sealed class ForumWindow : Form
{
    static readonly Uri Home = new("https://www.forum.example/");
    readonly WebView2 web = new() { Dock = DockStyle.Fill };
    readonly ToolStripButton back = new("返回") { Enabled = false };
    readonly ToolStripButton refresh = new("刷新") { Enabled = false };
    readonly ToolStripStatusLabel status = new("正在启动论坛…");

    internal ForumWindow()
    {
        Text = "天空社区";
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Size = new System.Drawing.Size(1180, 800);
        MinimumSize = new System.Drawing.Size(580, 450);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;

        var bar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
        var home = new ToolStripButton("论坛首页");
        var external = new ToolStripButton("在浏览器打开");
        back.Click += (_, _) => { if (web.CanGoBack) web.GoBack(); };
        // Reload and Navigate need the core view, which exists only after StartForum completes its
        // awaits, so clicks before that do nothing.
        refresh.Click += (_, _) => { if (web.CoreWebView2 is not null) web.Reload(); };
        home.Click += (_, _) => { if (web.CoreWebView2 is not null) web.CoreWebView2.Navigate(Home.AbsoluteUri); };
        // Source can be null before the first navigation, so the home address is used instead.
        external.Click += (_, _) => OpenInBrowser(web.Source ?? Home);
        bar.Items.AddRange(new ToolStripItem[] { back, home, refresh, new ToolStripSeparator(), external });

        var bottom = new StatusStrip { Dock = DockStyle.Bottom };
        bottom.Items.Add(status);
        // Docking is laid out from the last-added control backwards, so the strips take their
        // edges first and the view fills what remains.
        Controls.Add(web);
        Controls.Add(bar);
        Controls.Add(bottom);
        Shown += StartForum;
    }

    private async void StartForum(object? sender, EventArgs args)
    {
        try
        {
            var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SkyForum", "WebView2");
            var environment = await CoreWebView2Environment.CreateAsync(null, data);
            // The window can be closed while creation is awaited, so every await is followed by a
            // disposal check before the view is touched.
            if (IsDisposed) return;
            await web.EnsureCoreWebView2Async(environment);
            if (IsDisposed) return;
            var core = web.CoreWebView2;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.NavigationStarting += (_, eventArgs) =>
            {
                // An unparsable URL leaves uri null and is only cancelled. For example, an HTTPS
                // link to the home host on port 8443 fails IsDefaultPort and is cancelled too.
                if (Uri.TryCreate(eventArgs.Uri, UriKind.Absolute, out Uri? uri) && IsForum(uri)) return;
                eventArgs.Cancel = true;
                if (eventArgs.IsUserInitiated && uri is not null) OpenInBrowser(uri);
            };
            core.NewWindowRequested += (_, eventArgs) =>
            {
                // Every popup is suppressed. Only user-initiated ones are followed, in this view
                // for forum links or in the system browser otherwise.
                eventArgs.Handled = true;
                if (!eventArgs.IsUserInitiated || !Uri.TryCreate(eventArgs.Uri, UriKind.Absolute, out Uri? uri)) return;
                if (IsForum(uri)) core.Navigate(uri.AbsoluteUri); else OpenInBrowser(uri);
            };
            core.HistoryChanged += (_, _) => back.Enabled = web.CanGoBack;
            core.NavigationCompleted += (_, eventArgs) =>
            {
                back.Enabled = web.CanGoBack;
                status.Text = eventArgs.IsSuccess ? "天空社区" : "连接失败，可点击刷新重试。";
            };
            refresh.Enabled = true;
            core.Navigate(Home.AbsoluteUri);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            status.Text = "此电脑需要 Microsoft Edge WebView2 运行时。";
            if (MessageBox.Show(this, "此电脑需要 Microsoft Edge WebView2 运行时。要打开微软下载页面吗？",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Information) is DialogResult.Yes)
                OpenInBrowser(new Uri("https://developer.microsoft.com/microsoft-edge/webview2/#download"));
        }
        catch (Exception)
        {
            // Other startup failures leave the window open, and the external button still works
            // because it falls back to the home address.
            if (!IsDisposed) status.Text = "无法启动应用视图，可用上方按钮在浏览器打开论坛。";
        }
    }

    /// <summary>
    /// The host match is exact, so a subdomain or an http link is not treated as the forum.
    /// </summary>
    private static bool IsForum(Uri url) => url.Scheme == Uri.UriSchemeHttps &&
                                            url.Host == Home.Host &&
                                            url.IsDefaultPort && url.UserInfo.Length == 0;

    private void OpenInBrowser(Uri url)
    {
        // Any link that is not HTTPS, or that carries user info, is dropped silently, so a mailto
        // link opens nothing.
        if (url.Scheme != Uri.UriSchemeHttps || url.UserInfo.Length != 0) return;
        try { Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }); }
        catch (Win32Exception) { status.Text = "未能打开系统浏览器。"; }
    }
}
