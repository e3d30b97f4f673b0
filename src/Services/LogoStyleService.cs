namespace Corkboard.Services;

/// <summary>
/// The mark's style, decided once at startup and changed only by a
/// restart — so the mark never switches style beneath someone while
/// they are in the middle of something.
/// </summary>
public static class LogoStyleService
{
    /// <summary>
    /// Set only through Apply, so every change also raises Changed; the default is the non-flat
    /// style until Apply runs.
    /// </summary>
    public static bool IsFlat { get; private set; }

    public static void Apply(bool flat)
    {
        IsFlat = flat;
        Changed?.Invoke();
    }

    public static event Action? Changed;
}
