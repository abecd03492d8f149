using System;
using App.Invoicing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DradeVio.Tests
{
    /// <summary>Sets the licence as a test's own call; the program never creates one.</summary>
    internal static class TestLicense
    {
        internal static License Grant(params string[] folders)
        {
            var license = new License("Test Müşterisi", new DateTime(2030, 1, 31), "TEST-KURULUM",
                folders.Length == 0 ? new[] { "standart", "gib" } : folders);
            LicenseValidator.Current = license;
            return license;
        }

        internal static void Revoke() { LicenseValidator.Current = null; }
    }
}
