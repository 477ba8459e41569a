// Drives ForumWindow as Program.Main builds it, with the forum mapped to a loopback listener. Under
// Debian's Mono 6.8, Process.Start of a URL throws Win32Exception, so a link handed to the system
// browser shows 未能打开系统浏览器。, while a dropped one leaves the status as it was.
using Microsoft.Web.WebView2.WinForms;
using NUnit.Framework;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace SkyForum.Tests;

/// <summary>
/// The window and its controls are created and pumped on the test thread, which WinForms needs to
/// be a single-threaded apartment.
/// </summary>
[Apartment(ApartmentState.STA)]
public class ForumWindowTests
{
    const string Home = "https://www.forum.example/", Topic = Home + "t/1", Handed = "未能打开系统浏览器。", Forum = "天空社区", Follow = "Follow link", Popup = "Open as popup";
    static readonly string[] Variables = { "XDG_DATA_HOME", "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", "WEBVIEW2_BROWSER_EXECUTABLE_FOLDER" };
    /// <summary>
    /// Captured when the fixture object is built, before any SetUp changes the variables; SetBack
    /// writes these values back after each test, and a null removes the variable.
    /// </summary>
    readonly string?[] before = Variables.Select(Environment.GetEnvironmentVariable).ToArray();
    TcpListener forum = null!;
    ForumWindow window = null!;
    string data = "";

    [SetUp]
    public void MapTheForum()
    {
        // Port 0 lets the system pick a free port, which Port reads back for the mapping rule.
        forum = new TcpListener(IPAddress.Loopback, 0);
        forum.Start();
        // A fresh random folder serves as XDG_DATA_HOME, so the view's user data lands somewhere
        // SetBack can delete.
        data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        Environment.SetEnvironmentVariable(Variables[0], data);
        Environment.SetEnvironmentVariable(Variables[1], $"--host-resolver-rules=\"MAP www.forum.example 127.0.0.1:{Port}\"");
    }

    [TearDown]
    public void SetBack()
    {
        window.Dispose();
        forum.Stop();
        Directory.Delete(data, true);
        for (var i = 0; i < Variables.Length; i++) Environment.SetEnvironmentVariable(Variables[i], before[i]);
    }

    int Port => ((IPEndPoint)forum.LocalEndpoint).Port;
    string Status => window.Controls.OfType<StatusStrip>().Single().Items[0].Text;
    string? Source => View.Source?.AbsoluteUri;
    WebView2 View => window.Controls.OfType<WebView2>().Single();
    /// <summary>
    /// StatusStrip is itself a ToolStrip, so First relies on the toolbar coming before the status
    /// strip in window.Controls.
    /// </summary>
    ToolStripItem Button(string text) =>
        window.Controls.OfType<ToolStrip>().First().Items.Cast<ToolStripItem>().Single(item => item.Text == text);

    /// <summary>
    /// Async continuations posted back to the UI thread only run while messages are pumped, so this
    /// polls every 10 ms for up to 10 seconds and the final assert fails the test on a timeout.
    /// </summary>
    static void Pump(Func<bool> done)
    {
        for (var end = DateTime.Now.AddSeconds(10); !done() && DateTime.Now < end; Thread.Sleep(10)) Application.DoEvents();
        Assert.That(done());
    }

    void Open()
    {
        window = new ForumWindow();
        window.Show();
        // Returns once startup has settled on some status, whether the load succeeded or not.
        Pump(() => Status != "正在启动论坛…");
    }

    /// <summary>
    /// A Follow click raises NavigationStarting and a Popup click raises NewWindowRequested, both
    /// synchronously; nothing is pumped, so callers see only what the handlers did at once.
    /// </summary>
    void Page(string link, bool user = true, string button = Follow)
    {
        View.Controls.OfType<TextBox>().Single().Text = link;
        View.Controls.OfType<CheckBox>().Single().Checked = user;
        View.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
    }

    // Tells whether the link went to the browser, then reloads to clear the status.
    bool HandsOver(string link, bool user = true, string button = Follow)
    {
        Page(link, user, button);
        // Read without pumping, so a hand-off must set the status inside the event handler itself.
        var handed = Status == Handed;
        // Reloading puts the status back to Forum, so a hand-off status cannot carry over into the
        // next check.
        Button("刷新").PerformClick();
        Pump(() => Status == Forum);
        return handed;
    }

    [Test]
    public void LoadsTheHomePage()
    {
        Open();
        Assert.That(Source, Is.EqualTo(Home));
        Assert.That(Status, Is.EqualTo(Forum));
        Assert.That(Button("刷新").Enabled && !Button("返回").Enabled);
        Assert.That(Directory.Exists(Path.Combine(data, "SkyForum", "WebView2")));
        var settings = View.CoreWebView2.Settings;
        // All three default to true in the view, so the window must switch each of them off.
        Assert.That(settings.AreHostObjectsAllowed || settings.IsWebMessageEnabled || settings.AreDevToolsEnabled, Is.False);
    }

    [Test]
    public void KeepsNavigationOnTheForum()
    {
        Open();
        Page(Topic);
        // Another host and another port on the forum host both go to the browser.
        Assert.That(HandsOver("https://other.example/") && HandsOver("https://www.forum.example:8443/"));
        // Plain http, a user name in the link, a link without a user gesture and text that is no
        // link are each dropped: none is handed over and, as the next assert shows, none navigates
        // the view.
        Assert.That(HandsOver("http://www.forum.example/") || HandsOver("https://u@www.forum.example/") ||
            HandsOver("https://other.example/", false) || HandsOver("not a link"), Is.False);
        Assert.That(Source, Is.EqualTo(Topic));
    }

    [Test]
    public void FollowsOnlyTheUsersPopups()
    {
        Open();
        Assert.That(HandsOver("https://other.example/", true, Popup));
        // A popup without a user gesture is dropped even when it points at the forum.
        Assert.That(HandsOver(Topic, false, Popup), Is.False);
        Assert.That(Source, Is.EqualTo(Home));
        // A user's popup to the forum opens in the view itself; Source changes at once because the
        // history entry is taken before the connect is awaited.
        Page(Topic, true, Popup);
        Assert.That(Source, Is.EqualTo(Topic));
    }

    [Test]
    public void BackFollowsTheHistory()
    {
        Open();
        Page(Topic);
        Button("返回").PerformClick();
        Assert.That(Source, Is.EqualTo(Home));
        // Current is back at 0, so CanGoBack is false.
        Assert.That(Button("返回").Enabled, Is.False);
    }

    [Test]
    public void RefreshRetriesAFailedLoad()
    {
        // Kept so the listener can restart on the same port that the mapping rule from SetUp still
        // names.
        var port = Port;
        forum.Stop();
        Open();
        Assert.That(Status, Is.EqualTo("连接失败，可点击刷新重试。"));
        // Assigned back to the field so SetBack stops this listener.
        forum = new TcpListener(IPAddress.Loopback, port);
        forum.Start();
        Button("刷新").PerformClick();
        Pump(() => Status == Forum);
    }

    [Test]
    public void HomeButtonGoesHome()
    {
        Open();
        Page(Topic);
        Button("论坛首页").PerformClick();
        Assert.That(Source, Is.EqualTo(Home));
    }

    [Test]
    public void OpensTheCurrentPageInTheBrowser()
    {
        Open();
        Button("在浏览器打开").PerformClick();
        Assert.That(Status, Is.EqualTo(Handed));
    }

    [TestCase(DialogResult.No, "此电脑需要 Microsoft Edge WebView2 运行时。")]
    [TestCase(DialogResult.Yes, Handed)]
    public void OffersTheRuntimeDownload(DialogResult answer, string status)
    {
        // A runtime folder that does not exist makes environment creation throw the
        // runtime-not-found exception.
        Environment.SetEnvironmentVariable(Variables[2], Path.Combine(data, "runtime"));
        using var timer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
        // Every 100 ms the single open form other than the window, that is the dialog, is given
        // the test's answer, which closes it.
        timer.Tick += (_, _) => Application.OpenForms.Cast<Form>().SingleOrDefault(form => form != window)?.DialogResult = answer;
        Open();
        Assert.That(Status, Is.EqualTo(status));
    }

    [Test]
    public void StaysOpenWhenTheViewCannotStart()
    {
        // With XDG_DATA_HOME set to a file, creating the user data folder beneath it fails.
        var file = Path.Combine(data, "file");
        File.WriteAllText(file, "");
        Environment.SetEnvironmentVariable(Variables[0], file);
        Open();
        Assert.That(Status, Is.EqualTo("无法启动应用视图，可用上方按钮在浏览器打开论坛。"));
        Button("在浏览器打开").PerformClick();
        Assert.That(Status, Is.EqualTo(Handed));
    }
}
