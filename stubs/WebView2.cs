// A plain stand-in for the WebView2 runtime, which exists only on Windows. It renders nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder) => Task.Run(() =>
        {
            var runtime = Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER") ?? browserExecutableFolder;
            // Only a browser folder that is named and missing throws here, and with no folder this
            // stub always succeeds, unlike the real call, which throws
            // WebView2RuntimeNotFoundException when no runtime is installed.
            if (runtime is not null && !Directory.Exists(runtime)) throw new WebView2RuntimeNotFoundException();
            Directory.CreateDirectory(userDataFolder);
            return new CoreWebView2Environment();
        });
    }

    public class CoreWebView2Settings { public bool AreHostObjectsAllowed = true, IsWebMessageEnabled = true, AreDevToolsEnabled = true; }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri = ""; public bool IsUserInitiated, Cancel; }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri = ""; public bool IsUserInitiated, Handled; }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess; }

    public class CoreWebView2
    {
        internal readonly List<Uri> History = new();
        internal int Current = -1;
        public readonly CoreWebView2Settings Settings = new();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<object>? HistoryChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public void Navigate(string uri) => Follow(uri, true);

        internal void Follow(string uri, bool user)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri, IsUserInitiated = user };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            History.RemoveRange(Current + 1, History.Count - Current - 1);
            History.Add(new Uri(uri));
            Show(Current + 1);
        }

        internal void Popup(string uri, bool user) => NewWindowRequested?.Invoke(this, new() { Uri = uri, IsUserInitiated = user });

        internal async void Show(int entry)
        {
            Current = entry;
            HistoryChanged?.Invoke(this, EventArgs.Empty);
            var page = History[entry];
            // A page loads when a TCP connection opens to its host, or where --host-resolver-rules maps it.
            var map = Regex.Match(Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") ?? "",
                $@"MAP {Regex.Escape(page.Host)} ([^\s:""]+):(\d+)");
            var loaded = true;
            try
            {
                using var connection = new TcpClient();
                await connection.ConnectAsync(map.Success ? map.Groups[1].Value : page.Host,
                    map.Success ? int.Parse(map.Groups[2].Value) : page.Port);
            }
            catch (SocketException) { loaded = false; }
            NavigationCompleted?.Invoke(this, new() { IsSuccess = loaded });
        }
    }
}

#nullable disable
namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Uri Source => CoreWebView2 is { Current: >= 0 } core ? core.History[core.Current] : null;
        public bool CanGoBack => CoreWebView2?.Current > 0;

        public WebView2()
        {
            var link = new TextBox { Dock = DockStyle.Top };
            var user = new CheckBox { Text = "User gesture", Checked = true, Dock = DockStyle.Top };
            var follow = new Button { Text = "Follow link", Dock = DockStyle.Top };
            var popup = new Button { Text = "Open as popup", Dock = DockStyle.Top };
            follow.Click += (_, _) => CoreWebView2?.Follow(link.Text, user.Checked);
            popup.Click += (_, _) => CoreWebView2?.Popup(link.Text, user.Checked);
            Controls.AddRange(new Control[] { popup, follow, user, link });
        }

        /// <summary>
        /// The environment argument is ignored and a bare CoreWebView2 is made, whereas the real
        /// control builds its CoreWebView2 from that environment.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) => Task.FromResult(CoreWebView2 = new());

        public void GoBack() => CoreWebView2.Show(CoreWebView2.Current - 1);

        public void Reload() => CoreWebView2.Show(CoreWebView2.Current);
    }
}
