/*
 * Describes how to reach a SQL Server instance and turns that description into a SqlClient
 * connection string. Computed flags decide which credentials the chosen authentication mode needs.
 * The model is serialized to settings JSON, but the plain password and every computed property are
 * kept out of it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.SqlClient;

namespace SqlRestore.App.Models;

/// <summary>
/// Everything needed to reach a SQL Server instance.
/// </summary>
public sealed class ConnectionInfo
{
    public string Server { get; set; } = "";
    public string Database { get; set; } = "";      // optional
    public AuthenticationMode Authentication { get; set; } = AuthenticationMode.Windows;
    public string UserName { get; set; } = "";

    /// <summary>
    /// Store the password in the local settings file, encrypted. Off by default:
    /// with it off the password lives only in memory for the current session.
    /// </summary>
    public bool SavePassword { get; set; }

    /// <summary>Encrypted password bytes, base64.</summary>
    public string? ProtectedPassword { get; set; }

    /// <summary>
    /// Kept out of JSON so the plain password is never written to the settings file; only
    /// ProtectedPassword can carry it there.
    /// </summary>
    [JsonIgnore]
    public string? Password { get; set; }           // session-only

    public bool Encrypt { get; set; } = true;
    public bool TrustServerCertificate { get; set; } = true; // dev/scratch instances rarely have a valid cert
    public int ConnectTimeout { get; set; } = 15;

    /// <summary>
    /// True only for the two modes that send a password along with the user name.
    /// </summary>
    [JsonIgnore]
    public bool RequiresCredentials => Authentication is AuthenticationMode.SqlServer or AuthenticationMode.EntraPassword;

    /// <summary>
    /// Interactive Entra sign-in also needs a user name, though no password, so this covers one
    /// more mode than RequiresCredentials.
    /// </summary>
    [JsonIgnore]
    public bool RequiresUserName => Authentication is AuthenticationMode.SqlServer or AuthenticationMode.EntraInteractive or AuthenticationMode.EntraPassword;

    /// <summary>
    /// A server is always required and a user name only when the mode needs one, so Windows
    /// authentication with just a server counts as configured.
    /// </summary>
    [JsonIgnore]
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Server)
                                && (!RequiresUserName || !string.IsNullOrWhiteSpace(UserName));

    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Server)
        ? "(not configured)"
        : string.IsNullOrWhiteSpace(Database) ? Server : $"{Server}  ·  {Database}";

    /// <summary>
    /// The default arm covers EntraDefault and any other value.
    /// </summary>
    [JsonIgnore]
    public string AuthenticationDisplay => Authentication switch
    {
        AuthenticationMode.Windows => "Windows authentication",
        AuthenticationMode.SqlServer => $"SQL Server authentication ({UserName})",
        AuthenticationMode.EntraInteractive => $"Microsoft Entra ID - interactive ({UserName})",
        AuthenticationMode.EntraPassword => $"Microsoft Entra ID - password ({UserName})",
        AuthenticationMode.EntraIntegrated => "Microsoft Entra ID - integrated",
        _ => "Microsoft Entra ID - default",
    };

    /// <summary>Build a SqlClient connection string from the model, leaving the database out if not set.</summary>
    public string BuildConnectionString(bool includeDatabase = true)
    {
        // A timeout of zero or below falls back to 15 seconds, and Encrypt maps to Mandatory or
        // Optional rather than to a plain on/off flag.
        var b = new SqlConnectionStringBuilder
        {
            DataSource = Server.Trim(),
            Encrypt = Encrypt ? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional,
            TrustServerCertificate = TrustServerCertificate,
            ConnectTimeout = ConnectTimeout <= 0 ? 15 : ConnectTimeout,
            ApplicationName = "SqlRestore",
            Pooling = true,
        };

        // Passing false leaves InitialCatalog unset, so the login lands in its default database
        // even when Database is filled in.
        if (includeDatabase && !string.IsNullOrWhiteSpace(Database))
            b.InitialCatalog = Database.Trim();

        switch (Authentication)
        {
            case AuthenticationMode.Windows:
                b.IntegratedSecurity = true;
                break;
            case AuthenticationMode.SqlServer:
                b.UserID = UserName;
                // A missing session password becomes an empty string rather than leaving the
                // keyword out.
                b.Password = Password ?? "";
                break;
            case AuthenticationMode.EntraInteractive:
                b.Authentication = SqlAuthenticationMethod.ActiveDirectoryInteractive;
                b.UserID = UserName;
                break;
            case AuthenticationMode.EntraPassword:
                b.Authentication = SqlAuthenticationMethod.ActiveDirectoryPassword;
                b.UserID = UserName;
                b.Password = Password ?? "";
                break;
            // The integrated and default Entra modes send no user name at all.
            case AuthenticationMode.EntraIntegrated:
                b.Authentication = SqlAuthenticationMethod.ActiveDirectoryIntegrated;
                break;
            case AuthenticationMode.EntraDefault:
                b.Authentication = SqlAuthenticationMethod.ActiveDirectoryDefault;
                break;
        }

        return b.ConnectionString;
    }

    /// <summary>
    /// A shallow copy, but every member is a string, enum or value type, so the result is
    /// independent and also carries the session-only Password.
    /// </summary>
    public ConnectionInfo Clone() => (ConnectionInfo)MemberwiseClone();
}
