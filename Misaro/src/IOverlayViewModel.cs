using System;

namespace Misaro
{
    /// <summary>
    /// Contract for an overlay view model that can ask to close and report being closed.
    /// </summary>
    public interface IOverlayViewModel
    {
        event EventHandler<EventArgs> CloseRequested;
        event EventHandler<EventArgs> Closed;
        string OverlayTypeName { get; }
    }
}
