/*
 * Data classes that the login and me replies deserialize into: the staff user, the business
 * details and the server settings. The initializers supply defaults for fields missing from a
 * reply.
 */
using System.Text.Json.Serialization;

namespace CalsaRix.Core;

/// <summary>
/// The signed-in staff user. A kitchen account (<see cref="IsKitchen"/>) only gets the kitchen display.
/// </summary>
public sealed class User
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Role { get; set; } = "staff";            // staff | kitchen

    /// <summary>
    /// Only the exact string "kitchen" counts. Any other role, including an unexpected one, is
    /// treated as staff.
    /// </summary>
    [JsonIgnore] public bool IsKitchen => Role == "kitchen";
    [JsonIgnore] public string RoleLabel => IsKitchen ? "Küche" : "Mitarbeiter";
}

public sealed class Business
{
    public string Name { get; set; } = "Lindenhof Bistro";
    public string Street { get; set; } = "";
    public string ZipCity { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string VatId { get; set; } = "";
    public string Website { get; set; } = "";
}

public sealed class Features
{
    public bool Print { get; set; }
}

public sealed class ServerConfig
{
    public int ApiVersion { get; set; }
    public bool Maintenance { get; set; }
    public string ServerTime { get; set; } = "";
    public Features Features { get; set; } = new();
    public Business Business { get; set; } = new();
    public bool NotifySound { get; set; } = true;
}

public sealed class LoginResult
{
    /// <summary>
    /// ApiClient.LoginAsync copies this into its Token. An empty value counts as no token there, so
    /// no header is sent.
    /// </summary>
    public string Token { get; set; } = "";
    public User User { get; set; } = new();
    public ServerConfig Config { get; set; } = new();
}

public sealed class MeResult
{
    public User User { get; set; } = new();
    public ServerConfig Config { get; set; } = new();
}
