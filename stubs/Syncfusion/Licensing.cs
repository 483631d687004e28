// Stands in for Syncfusion's licensing library (Syncfusion.Licensing): keeps the registered key; the stand-in needs no licence of its own.
namespace Syncfusion.Licensing
{
    public static partial class SyncfusionLicenseProvider
    {
        internal static string Key;
        public static void RegisterLicense(string licenseKey) { Key = licenseKey; }
    }

    public enum Platform { FileFormats }

    public static partial class FusionLicenseProvider
    {
        /// <summary>Null (no message) once a key has been registered.</summary>
        public static string GetLicenseType(Platform platform) => SyncfusionLicenseProvider.Key != null ? null : "No licence key has been registered.";
    }
}
