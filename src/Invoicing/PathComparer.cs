/*
 * Treats two paths as the same place when their full forms match case-insensitively, so a\..\b.xml
 * equals b.xml; a null on either side gives false.
 */
namespace App.Invoicing
{
    using System;
    using System.IO;

    internal static class PathComparer
    {
        internal static Boolean IsSamePath(String first, String second)
        {
            return first != null && second != null &&
                String.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
        }
    }
}
