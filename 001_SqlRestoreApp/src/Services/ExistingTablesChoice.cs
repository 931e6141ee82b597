namespace SqlRestore.App.Services;

/// <summary>What to do when the target already holds tables that are about to be copied.</summary>
public enum ExistingTablesChoice
{
    /// <summary>
    /// Cancel comes first, so its value is 0, the default for this enum.
    /// </summary>
    Cancel,
    Replace,
    Append,
}
