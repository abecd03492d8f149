/*
 * Ranks severity from Unknown, the zero default, up to Critical.
 */
namespace App.Invoicing
{
    internal enum Severity
    {
        Unknown = 0,
        Minor = 1,
        Moderate = 2,
        Major = 3,
        Critical = 4
    }
}
