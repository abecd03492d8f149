namespace App.Invoicing
{
    using System.Drawing;

    internal static class AppInfo
    {
        /// <summary>
        ///   Uygulamaya özel simge dağıtılmadığından sistemin uygulama simgesi kullanılır.
        /// </summary>
        internal static Icon GetIcon()
        {
            return SystemIcons.Application;
        }
    }
}
