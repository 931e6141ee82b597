namespace SqlRestore.App.Models;

/// <summary>How a connection signs in to SQL Server.</summary>
public enum AuthenticationMode
{
    /// <summary>
    /// Windows and the Entra modes other than EntraPassword need no stored password; the saved
    /// password is kept only when ConnectionInfo.RequiresCredentials says so.
    /// </summary>
    Windows,
    SqlServer,
    EntraInteractive,
    EntraPassword,
    EntraIntegrated,
    EntraDefault,
}
