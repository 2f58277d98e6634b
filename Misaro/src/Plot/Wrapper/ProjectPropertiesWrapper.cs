/*
 * An empty view model: only a parameterless constructor, no state or behavior.
 */
using System.Windows.Controls;
using Misaro.Data;
using Misaro.Dialogs;

namespace Misaro.Plot.Wrapper
{
    public class ProjectPropertiesWrapper : BaseViewModel
    {

        public ProjectPropertiesWrapper()
        {

        }
    }
}
