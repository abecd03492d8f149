/*
 * Builds the per-user local application data folder under which the editor keeps its own files,
 * such as logs.
 */
namespace App.Invoicing
{
    using System;
    using System.IO;

    internal static class AppPaths
    {
        internal static readonly String EditorDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norremex", "DradeVio");
    }
}
