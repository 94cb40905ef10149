/*
 * Holds the data for table reservations: a stored entry, the result listing one day's entries, and
 * the fields of a manually created one. Only Reservation has a derived FullName, and it is not
 * serialised.
 */
using System.Text.Json.Serialization;

namespace CalsaRix.Core;

/// <summary>Ein Tischreservierungs-Eintrag – so wie er im Backend abgelegt ist.</summary>
public sealed class Reservation
{
    public string Id { get; set; } = "";
    public string Date { get; set; } = "";          // Y-m-d
    public string Time { get; set; } = "";          // HH:MM
    public int Persons { get; set; }
    public string First { get; set; } = "";
    public string Last { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Note { get; set; } = "";

    /// <summary>pending | confirmed | cancelled</summary>
    public string Status { get; set; } = "pending";
    public string Lang { get; set; } = "de";
    public string Created { get; set; } = "";

    /// <summary>
    /// Trim removes the gap when one part is empty, e.g. only Last "Berg" gives "Berg".
    /// </summary>
    [JsonIgnore] public string FullName => (First + " " + Last).Trim();
}

/// <summary>Antwort von „Reservierungen abrufen“: Datum + alle Reservierungen dieses Tages.</summary>
public sealed class ReservationsResult
{
    public string Date { get; set; } = "";
    public List<Reservation> Reservations { get; set; } = new();
}

/// <summary>Manuell angelegte Reservierung.</summary>
public sealed class NewReservation
{
    public string Date { get; set; } = "";
    public string Time { get; set; } = "";
    /// <summary>
    /// A new reservation starts with two persons unless the caller sets another number.
    /// </summary>
    public int Persons { get; set; } = 2;
    public string First { get; set; } = "";
    public string Last { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Note { get; set; } = "";
}
