namespace Corkboard.Services;

/// <summary>
/// A stand-in for the settings' "Check for updates": there is no update service to ask, so the
/// check answers that on the dialog's status line.
/// </summary>
public static class UpdateCheck
{
    public static Task<string> RunAsync() => Task.FromResult("There is no update service to check with.");
}
