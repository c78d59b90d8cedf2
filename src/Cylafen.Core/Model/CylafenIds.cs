/*
 * Generates new ids as 32-character hexadecimal GUID strings without hyphens.
 */
namespace Cylafen.Core.Model;

public static class CylafenIds
{
    public static string New() => Guid.NewGuid().ToString("N");
}
