namespace Privotro.Win32;

/// <summary>
/// A device as returned by the API, bound to the device combo box.
/// </summary>
sealed class VpnDevice
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string? Status { get; set; }

    public bool Revoked { get; set; }

    /// <summary>
    /// A device is ready only when Status is exactly "ready" and it is not revoked, so the Revoked
    /// flag overrides the status.
    /// </summary>
    public bool IsReady => !Revoked && Status == "ready";

    /// <summary>
    /// A revoked device shows as disconnected whatever its status; any unknown or null status
    /// shows as still being set up.
    /// </summary>
    public string StatusLabel => Revoked ? "отключено" : Status switch
    {
        "ready" => "готово",
        "expired" => "подписка закончилась",
        "revoked" => "отключено",
        _ => "настраивается"
    };

    public string DisplayName => $"{Name} — {StatusLabel}";
}
