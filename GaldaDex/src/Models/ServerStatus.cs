/*
 * Settable status fields; CheckedAt stays a raw string and is not parsed into a time.
 */
namespace GaldaDex.Models;

public sealed class ServerStatus
{
    public bool ServerOnline { get; set; }
    public bool Maintenance { get; set; }
    public int OnlineNow { get; set; }
    public int Online24h { get; set; }
    public string CheckedAt { get; set; } = "";
}
