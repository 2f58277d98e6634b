/*
 * Plain data holder that pairs an ExportOptions value with its display text and a selection flag.
 * The constructor sets all three, and each stays writable afterwards.
 */
using System.Windows;
using System.Windows.Forms;
using Misaro.Documents;
using Misaro.Plot;
using Misaro.Core;
using Misaro.Properties;
using System.Windows.Controls;

namespace Misaro.Dialogs
{
    public class ExportDialogOptionItem
    {
        public ExportDialogOptionItem(bool isSelected, ExportOptions option, string text)
        {
            IsSelected = isSelected;
            Option = option;
            Text = text;
        }

        public ExportOptions Option { get; set; }

        public string Text { get; set; }

        public bool IsSelected { get; set; }
    }
}
