/*
 * Holds a fixed table of named game servers and finds one either by exact address and port or by
 * case-insensitive name, returning null when nothing matches.
 */
namespace ValviNor;

internal static class GameServers
{
    internal static readonly Server[] All =
    [
        new("RED", "80.66.82.192"),
        new("YELLOW", "80.66.82.193"),
        new("GREEN", "80.66.82.194"),
        new("AZURE", "80.66.82.195"),
        new("SILVER", "80.66.82.196"),
        new("ROSE", "80.66.71.6"),
        new("BLACK", "80.66.82.40"),
        new("SKY", "80.66.82.41"),
        new("TITAN", "80.66.82.165"),
        new("X", "80.66.82.185"),
        new("FIRE", "80.66.82.163"),
        new("LIME", "80.66.82.189"),
        new("NIGHT", "80.66.82.143")
    ];

    /// <summary>
    /// Address is compared as an exact ordinal string and the addresses in All are distinct, so at
    /// most one entry can match and SingleOrDefault does not throw.
    /// </summary>
    internal static Server FromEndpoint(string address, int port) =>
        All.SingleOrDefault(x => x.Address == address && x.Port == port);

    internal static Server FromName(string name) =>
        All.SingleOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Port falls back to 7777 when omitted, as it does for every entry in All, and Endpoint then
    /// reads "address:7777".
    /// </summary>
    internal sealed record Server(string Name, string Address, int Port = 7777)
    {
        internal string Endpoint => $"{Address}:{Port}";
    }
}
