using System.Text.Json.Serialization;

namespace CalsaRix.Core;

/// <summary>
/// One order line. Price is per unit, so LineTotal for Qty 2 at 7.50 is 15.00.
/// </summary>
public sealed class OrderItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string NameLocal { get; set; } = "";

    /// <summary>Einzelpreis.</summary>
    public decimal Price { get; set; }
    /// <summary>
    /// Qty defaults to 1 when the field is absent from the JSON.
    /// </summary>
    public int Qty { get; set; } = 1;

    /// <summary>Kennziffern als Code-Liste; der Converter übernimmt Zeichenketten und Zahlen und überspringt alles andere.</summary>
    [JsonConverter(typeof(FlexStringListConverter))]
    public List<string> Allergens { get; set; } = new();
    [JsonConverter(typeof(FlexStringListConverter))]
    public List<string> Additives { get; set; } = new();

    public string Note { get; set; } = "";

    /// <summary>Zeilensumme (nur Anzeige, lokal berechnet).</summary>
    [JsonIgnore] public decimal LineTotal => Price * Qty;
    /// <summary>„C, A, 27“ für kompakte Listen (Allergene + Zusatzstoffe).</summary>
    [JsonIgnore] public string Codes => string.Join(", ", Allergens.Concat(Additives));
}
