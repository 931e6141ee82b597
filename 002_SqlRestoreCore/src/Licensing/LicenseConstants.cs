/*
 * Holds shared licensing constants: the product name, the default service and purchase addresses,
 * and three day counts for offline grace, unverified grace and expiry warnings.
 */
namespace SqlRestore.Core.Licensing;

public static class LicenseConstants
{
    public const string ProductName = "SqlRestore";
    public const string DefaultServiceUrl = "https://license.vendor.example/api";
    public const string PurchaseUrl = "https://vendor.example/sqlrestore";
    public const int OfflineGraceDays = 30;
    public const int UnverifiedGraceDays = 3;
    public const int ExpiryWarningDays = 7;
}
