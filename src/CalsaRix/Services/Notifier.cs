/*
 * Owns the system tray icon, its context menu, balloon hints and the alert sound. The constructor
 * loads a normal icon and an alert icon from application resources and wires the menu and clicks
 * to Session. If a sound file sits in the app folder, the constructor also preloads it. Show
 * stores one pending callback, which a balloon click uses once. SetPending swaps the icon and
 * tooltip by count, and Ding plays the sound only while the Sound setting is on.
 */
using System.Drawing;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Forms;

namespace CalsaRix.Services;

/// <summary>
/// Alles, was beim Alarm passiert: Ton und Icon im System-Tray.
/// So entgeht niemandem eine neue Bestellung, auch wenn das Fenster im
/// Hintergrund liegt. Hinweise erscheinen als Balloon-Tips am Tray-Icon.
/// </summary>
public sealed class Notifier : IDisposable
{
    private readonly NotifyIcon _tray;
    private readonly Icon _iconNormal;
    private readonly Icon _iconAlert;
    /// <summary>
    /// Holds only the callback of the latest Show call, so a later Show replaces an earlier one
    /// that was never clicked.
    /// </summary>
    private Action? _onBalloonClick;
    private readonly SoundPlayer? _sound;

    public Notifier()
    {
        _iconNormal = LoadIcon("woods.ico");
        _iconAlert = LoadIcon("tray-alert.ico");

        _tray = new NotifyIcon
        {
            Icon = _iconNormal,
            Text = "Gasthaus Lindenhof",
            Visible = true
        };

        var menu = new ContextMenuStrip();
        menu.Items.Add("Lindenhof öffnen", null, (_, _) => Session.BringToFront());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Beenden", null, (_, _) => Session.Exit());
        _tray.ContextMenuStrip = menu;
        _tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) Session.BringToFront(); };
        _tray.BalloonTipClicked += (_, _) =>
        {
            // The callback is taken and cleared before it runs, so it fires at most once; the
            // window is brought forward first, so the callback runs with the window already in
            // front.
            var cb = _onBalloonClick;
            _onBalloonClick = null;
            Session.BringToFront();
            cb?.Invoke();
        };

        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Sounds", "ding.wav");
            // If the file is absent, _sound stays null and Ding falls back to the system
            // exclamation sound.
            if (File.Exists(path))
            {
                _sound = new SoundPlayer(path);
                // Loading starts in the background so the first Play waits less.
                _sound.LoadAsync();
            }
        }
        catch (Exception ex) { Log.Error(ex); }
    }

    private static Icon LoadIcon(string name)
    {
        var res = System.Windows.Application.GetResourceStream(new Uri($"pack://application:,,,/Assets/Icons/{name}"));
        // A missing resource does not fail construction; the generic application icon is used
        // instead.
        if (res != null) return new Icon(res.Stream, SystemInformation.SmallIconSize);
        return SystemIcons.Application;
    }

    /// <summary>Balloon-Hinweis am Tray-Icon; ein Klick darauf holt das Fenster nach vorne
    /// und ruft danach <paramref name="onClick"/> auf.</summary>
    public void Show(string title, string text, Action? onClick = null)
    {
        _onBalloonClick = onClick;
        // Text longer than 250 characters is cut to 250 plus an ellipsis, so 300 characters become
        // 251; the number is the requested display time in milliseconds.
        _tray.ShowBalloonTip(8000, title, text.Length > 250 ? text[..250] + "…" : text,
            ToolTipIcon.Info);
    }

    /// <summary>Tray-Icon und Tooltip zeigen, ob etwas wartet.</summary>
    public void SetPending(int count)
    {
        // Zero or a negative count gives the normal icon and the plain tooltip.
        _tray.Icon = count > 0 ? _iconAlert : _iconNormal;
        _tray.Text = count > 0
            ? $"Gasthaus Lindenhof – {count} wartet auf Bestätigung"
            : "Gasthaus Lindenhof";
    }

    public void Ding()
    {
        // The setting is read on every call, so switching it takes effect at once; playback errors
        // are logged, not thrown.
        if (!Session.Settings.Sound) return;
        try
        {
            if (_sound != null) _sound.Play();
            else System.Media.SystemSounds.Exclamation.Play();
        }
        catch (Exception ex) { Log.Error(ex); }
    }

    public void Dispose()
    {
        // The icon is hidden before disposal so it does not linger in the tray.
        _tray.Visible = false;
        _tray.Dispose();
        _sound?.Dispose();
    }
}
