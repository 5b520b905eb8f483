/*
 * Session result: an authenticated flag and a user name that defaults to empty.
 */
namespace GaldaDex.Models;

public sealed class SessionResponse
{
    public bool Authenticated { get; set; }
    public string UserName { get; set; } = "";
}
