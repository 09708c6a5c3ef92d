namespace WpfLib.Controls
{
    /// <summary>
    /// When FilteredEditBox shows its up/down buttons.
    /// </summary>
    public enum UpDownVisibility
    {
        Visible,
        Hide,
        OnMouseOver
    }
}
