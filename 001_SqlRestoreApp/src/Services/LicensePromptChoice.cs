/*
 * Lists the three answers IAppDialogs.LicensePromptAsync can return.
 */
namespace SqlRestore.App.Services;

public enum LicensePromptChoice
{
    Close,
    Buy,
    EnterKey,
}
