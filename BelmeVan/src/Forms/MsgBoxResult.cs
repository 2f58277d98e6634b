namespace BelmeVan.Forms
{
    /// <summary>
    /// The answer of a MsgBox; None when the box was closed without a button.
    /// </summary>
    public enum MsgBoxResult
    {
        None,
        OK,
        Cancel,
        Abort,
        Retry,
        Ignore,
        Yes,
        No
    }
}
