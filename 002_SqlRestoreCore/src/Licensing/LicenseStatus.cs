/*
 * Lists license states, including Unverified and Unreadable alongside Licensed, Expired and
 * Deactivated.
 */
namespace SqlRestore.Core.Licensing;

public enum LicenseStatus
{
    NotLicensed,
    Licensed,
    Expired,
    Deactivated,
    Invalid,
    Unverified,
    Unreadable,
}
