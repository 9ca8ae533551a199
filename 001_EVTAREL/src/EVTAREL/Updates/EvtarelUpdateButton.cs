/*
 * A WPF button that shows update status and opens a details dialog offering install and rollback.
 * On Loaded, unless WaitForStartupApproval is set, NotifyStartupReadyAsync runs once: it waits 600
 * ms, calls EvtarelUpdateClient.SignalReady, and if that returns true polls Check until the state
 * leaves Inactive, then refreshes silently. Clicks run the same Check and open the dialog. The
 * fields _started, _busy and _result drive Render, which recomputes enabled state, label and
 * tooltip; no check runs before _started is set. EvtarelUpdateBuildInfo exposes the installed
 * version text read from this assembly.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EVTAREL.Updates;

public sealed class EvtarelUpdateButton : Button
{
    /// <summary>
    /// Set once by NotifyStartupReadyAsync and never cleared; it gates both enabling the button and
    /// every refresh.
    /// </summary>
    private bool _started;
    /// <summary>
    /// True while a Check runs, so repeated clicks do not start overlapping checks.
    /// </summary>
    private bool _busy;
    private UpdateResult? _result;

    /// <summary>
    /// The setter re-renders so the label switches at once; only "en" gives English text, any other
    /// value gives French.
    /// </summary>
    public string LanguageCode { get => _language; set { _language = value; Render(); } }
    private string _language = "fr";
    public string Product { get; set; } = "";

    public EvtarelUpdateButton()
    {
        Loaded += async (_, _) =>
        {
            // When WaitForStartupApproval is true the host must call NotifyStartupReadyAsync
            // itself, otherwise the button stays disabled; repeated Loaded events return early
            // through _started.
            if (!WaitForStartupApproval) await NotifyStartupReadyAsync();
        };
        Click += async (_, _) => await RefreshAsync(details: true);
        Render();
    }

    public bool WaitForStartupApproval { get; set; }

    public async Task NotifyStartupReadyAsync()
    {
        if (_started) return;
        _started = true;
        Render();
        await Task.Delay(600);
        // If the button was unloaded during the delay, nothing is signalled or checked.
        if (!IsLoaded) return;
        // Polling lasts at most 40 × 250 ms, about 10 seconds, stopping at the first non-Inactive
        // state; if every poll stays Inactive the refresh below still runs.
        if (await Task.Run(EvtarelUpdateClient.SignalReady))
            for (int attempt = 0; attempt < 40; attempt++)
            {
                await Task.Delay(250);
                var duringOperation = await Task.Run(() => EvtarelUpdateClient.Check(Product));
                if (duringOperation.State != UpdateState.Inactive) break;
            }
        await RefreshAsync(details: false);
    }

    private string T(string fr, string en) => _language == "en" ? en : fr;

    private void Render()
    {
        // Enabled once startup has run, or at once when no approval is awaited.
        IsEnabled = _started || !WaitForStartupApproval;
        // The busy label wins; with no result yet, _result?.State is null and falls to the discard
        // arm, showing the generic label.
        Content = _busy ? T("Recherche MAJ…", "Checking updates…") : _result?.State switch {
            UpdateState.Available => T("↑ MAJ ", "↑ Update ") + _result.Offered,
            UpdateState.Current => T("✓ À jour", "✓ Up to date"),
            UpdateState.Invalid => T("⚠ MAJ non vérifiée", "⚠ Unverified update"),
            UpdateState.Missing => T("MAJ indisponible", "Update unavailable"),
            UpdateState.Inactive => T("Version non active", "Inactive version"),
            _ => T("Mises à jour", "Updates")
        };
        ToolTip = T("Rechercher une mise à jour et afficher les détails", "Check for updates and show details");
    }

    private async Task RefreshAsync(bool details)
    {
        // Ignored while a check is running or before startup has been signalled.
        if (_busy || !_started) return;
        _busy = true;
        Render();
        // Check runs on the thread pool; the finally block clears _busy and redraws even when
        // Check throws.
        try { _result = await Task.Run(() => EvtarelUpdateClient.Check(Product)); }
        finally { _busy = false; Render(); }
        // The dialog opens only for clicks and only while the button is still loaded.
        if (!details || _result is null || !IsLoaded) return;
        ShowDetails(_result);
    }

    private static System.Windows.Media.SolidColorBrush Brush(byte r, byte g, byte b) =>
        new(System.Windows.Media.Color.FromRgb(r, g, b));

    private void ShowDetails(UpdateResult result)
    {
        // With no hosting window there is no owner for the modal dialog, so nothing is shown.
        var owner = Window.GetWindow(this);
        if (owner is null) return;
        var dialog = new Window
        {
            Title = T("EVTAREL TEAM — Mises à jour", "EVTAREL TEAM — Updates"),
            Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Width = 560, SizeToContent = SizeToContent.Height, MaxHeight = 650,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
            Background = Brush(10, 20, 33), Foreground = Brush(235, 244, 255)
        };
        var body = new StackPanel { Margin = new Thickness(24) };
        dialog.Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        void Add(string value, double size = 14, bool strong = false, double spacing = 12)
            => body.Children.Add(new TextBlock { Text = value, FontSize = size,
                FontWeight = strong ? FontWeights.SemiBold : FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, spacing) });
        Add("EVTAREL TEAM  •  RedM Tool", 23, true);
        Add(T("Version installée : ", "Installed version: ") + result.Installed, 15, true);
        if (result.State == UpdateState.Available)
        {
            Add(T("Nouvelle version disponible : ", "New version available: ") + result.Offered, 17, true);
            // Notes are picked by language, split on CR and LF, blank entries dropped, and each
            // remaining line trimmed into a bullet.
            foreach (var line in (_language == "en" ? result.NotesEn : result.NotesFr).Split(
                new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                if (!string.IsNullOrWhiteSpace(line)) Add("• " + line.Trim(), spacing: 5);
        }
        else
        {
            string text = result.State switch {
                UpdateState.Current => T("Vous utilisez la dernière version disponible.", "You are using the latest available version."),
                UpdateState.Invalid => T("Mise à jour refusée : signature, produit, canal, date ou format non valide.", "Update rejected: invalid signature, product, channel, date or format."),
                UpdateState.Missing => T("Serveur de mises à jour indisponible ou connexion refusée.", "Update server unavailable or connection refused."),
                UpdateState.Inactive => T("Lancez la version active avec EVTAREL_Start.exe.", "Launch the active version with EVTAREL_Start.exe."),
                _ => T("Canal de mise à jour non configuré.", "Update channel is not configured.")
            };
            Add(text);
        }
        var buttons = new StackPanel();
        body.Children.Add(buttons);
        Button Button(string label)
        {
            var b = new Button { Content = label, Height = 38, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 5, 0, 0),
                Background = Brush(24, 53, 81), Foreground = Brush(255, 255, 255), BorderBrush = Brush(53, 92, 139) };
            buttons.Children.Add(b); return b;
        }
        // After a Yes answer, LaunchAction receives the offered version and both the dialog and
        // owner window close; on an exception the error is shown and both windows stay open.
        void Launch(bool rollback)
        {
            string question = rollback
                ? T("Revenir à la version précédente ? Sauvegardez vos travaux. L’application va fermer puis redémarrer.", "Return to the previous version? Save your work. The application will close and restart.")
                : T("Installer la nouvelle version ? Sauvegardez vos travaux. L’application va fermer puis redémarrer.", "Install the new version? Save your work. The application will close and restart.");
            if (MessageBox.Show(dialog, question, dialog.Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                EvtarelUpdateClient.LaunchAction(Product, rollback, result.Offered);
                dialog.Close(); owner.Close();
            }
            catch (Exception error)
            {
                MessageBox.Show(owner, error.Message, dialog.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        // Install appears only for Available, rollback whenever CanRollback holds regardless of
        // state, and Close always.
        if (result.State == UpdateState.Available) Button(T("Installer la mise à jour", "Install update")).Click += (_, _) => Launch(false);
        if (result.CanRollback) Button(T("Revenir à la version précédente", "Return to previous version")).Click += (_, _) => Launch(true);
        Button(T("Fermer", "Close")).Click += (_, _) => dialog.Close();
        dialog.ShowDialog();
    }
}

public static class EvtarelUpdateBuildInfo
{
    /// <summary>
    /// The version comes from EvtarelUpdateProtocol.InstalledVersion applied to the assembly
    /// containing this class; YtdTitle prefixes it with "V".
    /// </summary>
    public static string VersionText => EvtarelUpdateProtocol.InstalledVersion(typeof(EvtarelUpdateBuildInfo).Assembly);
    public static string YtdTitle => "EVTAREL RedM Tool V" + VersionText;
}
