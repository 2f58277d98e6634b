namespace BelmeVan.Controls
{
    /// <summary>
    /// The state a ValidationPanel shows. The panel draws Ok, Warning and Undetermined; every
    /// other state is shown as undetermined.
    /// </summary>
    public enum ValidationPanelIcon
    {
        Undetermined,
        Ok,
        Warning,
        Accept,
        Error,
        Info,
        Invalid
    }
}
