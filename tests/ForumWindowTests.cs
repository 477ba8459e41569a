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

[Apartment(ApartmentState.STA)]
public class ForumWindowTests
{
    const string Home = "https://www.forum.example/", Forum = "天空社区";
    static readonly string[] Variables = { "XDG_DATA_HOME", "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", "WEBVIEW2_BROWSER_EXECUTABLE_FOLDER" };
    readonly string?[] before = Variables.Select(Environment.GetEnvironmentVariable).ToArray();
    TcpListener forum = null!;
    ForumWindow window = null!;
    string data = "";

    [SetUp]
    public void MapTheForum()
    {
        forum = new TcpListener(IPAddress.Loopback, 0);
        forum.Start();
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
    ToolStripItem Button(string text) =>
        window.Controls.OfType<ToolStrip>().First().Items.Cast<ToolStripItem>().Single(item => item.Text == text);

    static void Pump(Func<bool> done)
    {
        for (var end = DateTime.Now.AddSeconds(10); !done() && DateTime.Now < end; Thread.Sleep(10)) Application.DoEvents();
        Assert.That(done());
    }

    void Open()
    {
        window = new ForumWindow();
        window.Show();
        Pump(() => Status != "正在启动论坛…");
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
        Assert.That(settings.AreHostObjectsAllowed || settings.IsWebMessageEnabled || settings.AreDevToolsEnabled, Is.False);
    }
}
