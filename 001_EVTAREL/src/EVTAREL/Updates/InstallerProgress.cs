using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using MivaRel.UI;

namespace EVTAREL.Updates;

/// <summary>
/// The launcher's progress window: the current step in the saved language, and a progress bar with
/// a Cancel button while the package downloads. Installer blocks its own thread, so the window runs
/// on an STA thread of its own with its own Dispatcher.
/// </summary>
internal sealed class InstallerProgress : IDisposable
{
    private readonly string _language = EvtarelLanguagePreference.Load();
    private readonly CancellationTokenSource _cancel = new();
    private readonly Thread _thread;
    private Dispatcher _dispatcher = null!;
    private Window _window = null!;
    private TextBlock _step = null!;
    private ProgressBar _bar = null!;
    private Button _cancelButton = null!;

    public InstallerProgress()
    {
        using var ready = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            _dispatcher = Dispatcher.CurrentDispatcher;
            _step = new TextBlock { FontSize = 15, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) };
            _bar = new ProgressBar { Height = 18, Maximum = 100, Visibility = Visibility.Collapsed };
            _cancelButton = new Button { Content = T("Annuler", "Cancel"), Height = 34, Margin = new Thickness(0, 14, 0, 0), Visibility = Visibility.Collapsed };
            // Cancelling ends the download through Token; Installer then reports it.
            _cancelButton.Click += (_, _) => { _cancelButton.IsEnabled = false; _cancel.Cancel(); };
            var body = new StackPanel { Margin = new Thickness(24) };
            body.Children.Add(_step);
            body.Children.Add(_bar);
            body.Children.Add(_cancelButton);
            _window = new Window
            {
                Title = T("EVTAREL TEAM — Mise à jour", "EVTAREL TEAM — Update"),
                Width = 480, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = body,
                Background = new SolidColorBrush(Color.FromRgb(10, 20, 33)), Foreground = Brushes.White
            };
            _window.Show();
            ready.Set();
            Dispatcher.Run();
        });
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.IsBackground = true;
        _thread.Start();
        ready.Wait();
    }

    public CancellationToken Token => _cancel.Token;

    public void Set(string fr, string en) => _dispatcher.Invoke(() => _step.Text = T(fr, en));

    public void BeginDownload() => _dispatcher.Invoke(() =>
    {
        _step.Text = T("Téléchargement de la mise à jour…", "Downloading the update…");
        _bar.Value = 0;
        _bar.Visibility = Visibility.Visible;
        _cancelButton.Visibility = Visibility.Visible;
    });

    public void ReportDownload(long received, long total) => _dispatcher.Invoke(() => _bar.Value = total > 0 ? 100.0 * received / total : 0);

    public void EndDownload() => _dispatcher.Invoke(() =>
    {
        _bar.Visibility = Visibility.Collapsed;
        _cancelButton.Visibility = Visibility.Collapsed;
    });

    public void Dispose()
    {
        _dispatcher.Invoke(() => _window.Close());
        _dispatcher.InvokeShutdown();
        _thread.Join();
        _cancel.Dispose();
    }

    /// <summary>
    /// Chooses French or English text as Installer does: only "en" gives English.
    /// </summary>
    private string T(string fr, string en) => _language == "en" ? en : fr;
}
