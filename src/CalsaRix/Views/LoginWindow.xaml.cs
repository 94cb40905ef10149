/*
 * Sign-in window that either reuses a stored token or takes e-mail and password, and hands the
 * resulting user and config to Session.SignedIn. When the window loads, it checks the stored token
 * if the caller asked for that, StartSilently has not already tried it, and TokenStore holds one;
 * otherwise it focuses the first empty field. A network error or a status of 500 or above keeps
 * the token and offers a retry button, while any other API error deletes the token. A manual login
 * saves the last e-mail and the remember choice before signing in.
 */
using System.Windows;
using CalsaRix.Core;
using CalsaRix.Services;

namespace CalsaRix.Views;

public partial class LoginWindow : Window
{
    readonly bool _tryStored;
    /// <summary>
    /// Set by StartSilently so that the Loaded handler does not check the stored token a second
    /// time when Show is called after a failed silent attempt.
    /// </summary>
    bool _silentTried;

    /// <param name="tryStoredToken">Gespeicherten Token direkt versuchen (Autostart/Wiederanmeldung).</param>
    /// <param name="message">Hinweis, der beim Start angezeigt wird (z.B. nach Logout).</param>
    public LoginWindow(bool tryStoredToken, string? message)
    {
        InitializeComponent();
        _tryStored = tryStoredToken;
        EmailBox.Text = Session.Settings.LastEmail;
        RememberBox.IsChecked = Session.Settings.RememberLogin;
        FooterText.Text = $"Version {AppInfo.Version} · {Session.Settings.Server.Replace("https://", "")}\nNur für Mitarbeiter und Küche. Einstellungen im Web-Panel.";
        if (message != null) ShowMessage(message);
        Loaded += async (_, _) =>
        {
            if (_tryStored && !_silentTried && TokenStore.Load() != null)
            {
                await TryStoredAsync();
            }
            else
            {
                FocusFirst();
            }
        };
    }

    /// <summary>Autostart: still mit gespeichertem Token anmelden, sonst das Anmeldefenster zeigen.</summary>
    public async void StartSilently()
    {
        _silentTried = true;
        // The window is only shown when the silent attempt fails, so a valid token signs in
        // without the window ever appearing.
        if (!await TryStoredAsync())
        {
            Show();
        }
    }

    void FocusFirst()
    {
        if (string.IsNullOrEmpty(EmailBox.Text)) EmailBox.Focus();
        else PasswordBox.Focus();
    }

    /// <summary>
    /// Returns true only when the server accepted the stored token. The finally block re-enables
    /// the form and sets focus in every case, including success.
    /// </summary>
    async Task<bool> TryStoredAsync()
    {
        var token = TokenStore.Load();
        if (token == null) return false;
        SetBusy(true, "Anmeldung wird geprüft …");
        // The token is placed on the shared API client before MeAsync so that the request is sent
        // with it.
        Session.Api.Token = token;
        try
        {
            var me = await Session.Api.MeAsync();
            // The third argument is fixed at true because the token came from storage; Login_Click
            // passes the user's remember setting instead.
            Session.SignedIn(me.User, me.Config, true);
            return true;
        }
        catch (ApiException ex) when (ex.IsNetwork || ex.Status >= 500)
        {
            // Server nicht erreichbar — Zugangsdaten trotzdem behalten, erneut versuchen anbieten.
            ShowMessage(ex.Message, retry: true);
            return false;
        }
        catch (ApiException ex)
        {
            // Token ungültig/abgelaufen/Mitarbeiter gesperrt.
            TokenStore.Clear();
            Session.Api.Token = null;
            ShowMessage(ex.Message);
            return false;
        }
        finally
        {
            SetBusy(false);
            FocusFirst();
        }
    }

    void ShowMessage(string text, bool retry = false)
    {
        MsgText.Text = text;
        MsgBox.Visibility = Visibility.Visible;
        RetryButton.Visibility = retry ? Visibility.Visible : Visibility.Collapsed;
    }

    void SetBusy(bool busy, string text = "")
    {
        Form.IsEnabled = !busy;
        BusyText.Text = text;
        BusyText.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // Hiding the message box while busy clears an old error during the next request.
        if (busy) MsgBox.Visibility = Visibility.Collapsed;
    }

    async void Retry_Click(object sender, RoutedEventArgs e) => await TryStoredAsync();

    async void Login_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        // Only the e-mail is trimmed; the password is checked and sent exactly as typed.
        if (email.Length == 0 || PasswordBox.Password.Length == 0)
        {
            ShowMessage("Bitte E-Mail und Passwort eingeben.");
            FocusFirst();
            return;
        }
        SetBusy(true, "Anmelden …");
        try
        {
            var result = await Session.Api.LoginAsync(email, PasswordBox.Password, Session.DeviceName);
            // Settings are written only after LoginAsync succeeds, so a failed attempt leaves the
            // saved e-mail and remember flag unchanged.
            Session.Settings.LastEmail = email;
            Session.Settings.RememberLogin = RememberBox.IsChecked == true;
            Session.Settings.Save();
            Session.SignedIn(result.User, result.Config, Session.Settings.RememberLogin);
        }
        catch (ApiException ex)
        {
            ShowMessage(ex.Message);
            // After a failed login the password is cleared and focused so the user can retype it
            // directly.
            PasswordBox.Clear();
            PasswordBox.Focus();
        }
        finally
        {
            SetBusy(false);
        }
    }
}
