/*
 * Grants access only to the roles "support" and "admin", compared exactly.
 */
namespace ValviNor;

internal static class SessionAccess
{
    internal static bool AllowsRole(string role) => role is "support" or "admin";
}
