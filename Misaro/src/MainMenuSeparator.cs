/*
 * Menu separator that adds nothing to the shared base.
 */
using Misaro.Core;

namespace Misaro
{
    public class MainMenuSeparator : MainMenuItemViewModelBase
    {
        #region  Constructor

        #endregion Constructor
    }
}
