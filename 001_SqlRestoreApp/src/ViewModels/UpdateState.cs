/*
 * Names the seven states of an update, Hidden through Error.
 */
namespace SqlRestore.App.ViewModels;

public enum UpdateState
{
    Hidden,
    Checking,
    Available,
    Downloading,
    ReadyToRestart,
    UpToDate,
    Error,
}
