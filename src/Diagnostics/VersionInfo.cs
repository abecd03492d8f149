/*
 * Holds product and minimum version strings as compile-time constants.
 */
namespace App.Diagnostics
{
    internal class VersionInfo
    {
        internal const string ProductVersion = "6.9.2.0";

        internal const string MinimumVersion = "6.0.0";
    }
}
