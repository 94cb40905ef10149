/*
 * Plain data classes for a customer account and a delivery zone, filled from JSON through their
 * settable properties.
 */
using System.Text.Json.Serialization;

namespace CalsaRix.Core;

/// <summary>A customer account.</summary>
public sealed class Customer
{
    public string First { get; set; } = "";
    public string Last { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address { get; set; } = "";
    public string Street { get; set; } = "";
    public string HouseNo { get; set; } = "";
    public string AddressNote { get; set; } = "";
    public string OrderNote { get; set; } = "";

    /// <summary>
    /// Not serialized. Trimming keeps a missing first or last name from leaving a stray space, e.g.
    /// "" + " " + "Meier" gives "Meier".
    /// </summary>
    [JsonIgnore] public string FullName => (First + " " + Last).Trim();
}

/// <summary>A zone with its name and zip code.</summary>
public sealed class Zone
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Zip { get; set; } = "";
}
