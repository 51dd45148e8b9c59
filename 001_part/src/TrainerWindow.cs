using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class TrainerWindow : Form
{
    private readonly WebView2 _browser;
    private readonly string _startUrl;
    private readonly bool _demo;

    public TrainerWindow(string startUrl, bool demo)
    {
        _startUrl = startUrl;
        _demo = demo;

        Text = "LMU Trainer";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1280, 800);
        BackColor = Color.FromArgb(12, 15, 18);
        ForeColor = Color.FromArgb(244, 246, 247);
        Font = new Font("Segoe UI", 9F);

        _browser = new WebView2 { Dock = DockStyle.Fill };
        Controls.Add(_browser);

        // The browser starts once the window is visible, so an error has an owner window.
        Shown += async delegate { await OpenAsync(); };
    }

    private async Task OpenAsync()
    {
        try
        {
            // The launcher sets LMU_TRAINER_DATA to a folder that survives reinstall and version
            // cleanup. When it is unset, null leaves the choice to the runtime.
            string dataRoot = Environment.GetEnvironmentVariable("LMU_TRAINER_DATA");
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, string.IsNullOrEmpty(dataRoot) ? null : dataRoot);
            await _browser.EnsureCoreWebView2Async(environment);
            _browser.Source = StartAddress();
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "LMU Trainer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    private Uri StartAddress()
    {
        string page = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wwwroot", "index.html");
        UriBuilder address = new UriBuilder(_startUrl ?? new Uri(page).AbsoluteUri);
        if (_demo)
        {
            // The getter's leading "?" is dropped, since the setter adds one.
            string query = address.Query.TrimStart('?');
            address.Query = (query.Length == 0 ? string.Empty : query + "&") + "demo=1";
        }
        return address.Uri;
    }
}
