namespace Demigod;

/// The launcher's own settings, saved as launcher.json. Passwords are never kept here.
internal sealed class Config
{
    public string? LastUsername { get; set; }
    public string? UoPath { get; set; }
    public bool ShortcutCreated { get; set; }
}
