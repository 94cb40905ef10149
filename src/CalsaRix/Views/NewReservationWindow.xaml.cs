/*
 * Collects a new reservation from the form and sends it through
 * Session.Api.CreateReservationAsync. Date, time, name and person count are checked in that order,
 * and the first failure shows its message and puts focus on that box. On success the server's
 * reservation is kept in Created and the dialog closes with DialogResult true. An ApiException
 * shows its message instead and re-enables the button so the user can try again.
 */
using System.Globalization;
using System.Windows;

using CalsaRix.Core;
using CalsaRix.Services;

namespace CalsaRix.Views;

/// <summary>
/// Reservierung wie im Browser: „Reservieren“ im Kalender.
/// Fehler (ausgebucht, zu viele Personen …) kommen als Meldung.
/// </summary>
public partial class NewReservationWindow : Window
{
    /// <summary>Die angelegte Reservierung nach erfolgreichem Speichern.</summary>
    public Reservation? Created { get; private set; }

    public NewReservationWindow(DateOnly day)
    {
        InitializeComponent();
        DateBox.Text = day.ToString("dd.MM.yyyy", Fmt.De);
        Loaded += (_, _) => FirstBox.Focus();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Padded and unpadded day and month are both accepted, as are two- or four-digit years;
        // for example "5.3.26" matches d.M.yy.
        if (!DateOnly.TryParseExact(DateBox.Text.Trim(), new[] { "dd.MM.yyyy", "d.M.yyyy", "dd.MM.yy", "d.M.yy" },
                Fmt.De, DateTimeStyles.None, out var day))
        {
            Error("Bitte das Datum als TT.MM.JJJJ eingeben (z. B. 24.12.2026)."); DateBox.Focus(); return;
        }
        // Dots become colons first, so "19.30" parses as 19:30; only 24-hour times match.
        if (!TimeOnly.TryParseExact(TimeBox.Text.Trim().Replace('.', ':'), new[] { "HH:mm", "H:mm" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
        {
            Error("Bitte die Uhrzeit als HH:MM eingeben (z. B. 19:30)."); TimeBox.Focus(); return;
        }
        if (FirstBox.Text.Trim().Length == 0) { Error("Bitte einen Namen eingeben."); FirstBox.Focus(); return; }
        // Only 1 to 200 people are allowed; "0", "abc" and "201" all fail here.
        if (!int.TryParse(PersonsBox.Text.Trim(), out var persons) || persons < 1 || persons > 200)
        { Error("Bitte eine gültige Personenzahl eingeben."); PersonsBox.Focus(); return; }

        // A past date is saved only after an explicit Yes; answering No returns with the form
        // still filled.
        if (day < Fmt.Today && MessageBox.Show(this, "Das Datum liegt in der Vergangenheit. Trotzdem eintragen?",
                "Datum", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        // The button is disabled across the await so a double click cannot create two
        // reservations.
        SaveButton.IsEnabled = false;
        try
        {
            Created = await Session.Api.CreateReservationAsync(new NewReservation
            {
                Date = Fmt.Ymd(day), Time = time.ToString("HH:mm", CultureInfo.InvariantCulture),
                Persons = persons, First = FirstBox.Text.Trim(), Last = LastBox.Text.Trim(),
                Phone = PhoneBox.Text.Trim(), Email = EmailBox.Text.Trim(), Note = NoteBox.Text.Trim(),
            });
            DialogResult = true;
        }
        catch (ApiException ex) { Error(ex.Message); SaveButton.IsEnabled = true; }
    }

    private void Error(string text) { ErrorText.Text = text; ErrorText.Visibility = Visibility.Visible; }
}
