// Stand-in for the Microsoft.Web.WebView2 package and its Edge runtime, which run only on Windows.
// It has only the members that TrainerWindow calls, in the package's namespaces. It renders
// nothing: the control shows the address and the text of the loaded document, or the load error.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        private CoreWebView2Environment()
        {
        }

        // As the runtime does, a null folder means "<exe name>.WebView2" beside the exe.
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            string exe = AppDomain.CurrentDomain.FriendlyName;
            string folder = userDataFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe + ".WebView2");
            return Task.Run(() =>
            {
                Directory.CreateDirectory(folder);
                return new CoreWebView2Environment();
            });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : UserControl
    {
        private readonly TextBox _page = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
        private Uri _source;

        public WebView2()
        {
            Controls.Add(_page);
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            return Task.FromResult(environment);
        }

        public Uri Source
        {
            get { return _source; }
            set { _source = value; Navigate(value); }
        }

        private async void Navigate(Uri address)
        {
            string text;
            try
            {
                text = address.IsFile ? File.ReadAllText(address.LocalPath) : await new WebClient().DownloadStringTaskAsync(address);
            }
            catch (Exception error)
            {
                text = error.Message;
            }
            _page.Text = address.AbsoluteUri + "\r\n\r\n" + text;
        }
    }
}
