namespace VPNTray
{
    /// <summary>
    /// The result of a check, shown as the colour of its row.
    /// </summary>
    public enum CheckStatus
    {
        Pending,
        Success,
        Warning,
        Error,
        Info
    }
}
