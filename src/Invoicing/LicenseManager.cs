/*
 * Checks LicenseValidator.Current: EnsureLicensed throws when no licence is set, and IsLicensed is
 * false without a licence or for a folder it does not cover.
 */
using System;
using App.Invoicing;

internal static class LicenseManager
{
    internal static void EnsureLicensed()
    {
        if (LicenseValidator.Current == null) throw new InvalidOperationException("Bu işlem için geçerli bir DradeVio lisansı gerekiyor.");
    }

    internal static bool IsLicensed(string folder) => LicenseValidator.Current?.AllowsTemplate(folder) == true;
}
