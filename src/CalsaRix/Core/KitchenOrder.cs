/*
 * Holds the data for kitchen tickets: an order header with its item list, and a result that wraps
 * several orders with a server time. Item code lists are read through FlexStringListConverter. The
 * JsonIgnore helpers are computed from the lists and the note on each read and are never
 * serialised.
 */
using System.Text.Json.Serialization;

namespace CalsaRix.Core;

/// <summary>Position auf dem Küchenzettel.</summary>
public sealed class KitchenItem
{
    public int Qty { get; set; }
    public string Name { get; set; } = "";
    public string Note { get; set; } = "";

    [JsonConverter(typeof(FlexStringListConverter))]
    public List<string> Allergens { get; set; } = new();
    [JsonConverter(typeof(FlexStringListConverter))]
    public List<string> Additives { get; set; } = new();

    /// <summary>„C, A, 27“ für kompakte Listen.</summary>
    [JsonIgnore] public string Codes => string.Join(", ", Allergens.Concat(Additives));
    /// <summary>
    /// Counts both lists, so an item that has only additives still reports codes.
    /// </summary>
    [JsonIgnore] public bool HasCodes => Allergens.Count + Additives.Count > 0;
    [JsonIgnore] public bool HasNote => !string.IsNullOrWhiteSpace(Note);
}

public sealed class KitchenOrder
{
    public string Id { get; set; } = "";
    public string Nr { get; set; } = "";
    public string Status { get; set; } = "preparing";
    /// <summary>
    /// Any value other than exactly "delivery" is printed as pickup by Receipts.Kitchen.
    /// </summary>
    public string Method { get; set; } = "pickup";             // pickup | delivery
    public string Date { get; set; } = "";
    public string Time { get; set; } = "";
    public string Name { get; set; } = "";                     // „Vorname N.“
    public string CustomerNote { get; set; } = "";             // Sonderwünsche des Gastes

    /// <summary>Überweisung noch offen.</summary>
    public bool Unpaid { get; set; }
    public string Note { get; set; } = "";
    public List<KitchenItem> Items { get; set; } = new();
    public string Created { get; set; } = "";
    public string Changed { get; set; } = "";
}

public sealed class KitchenResult
{
    public List<KitchenOrder> Orders { get; set; } = new();
    public string ServerTime { get; set; } = "";
}
