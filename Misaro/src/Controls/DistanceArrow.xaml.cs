/*
 * User control that shows a text in its distance label, applying it when the text is set and again
 * when the template is applied.
 */
using System.Windows.Controls;
namespace Misaro.Controls
{
    public partial class DistanceArrow : UserControl
    {
        private string _text;
        public string Text
        {
            get { return _text; }
            set { _text = value; UpdateLabel(); }
        }

        public DistanceArrow(string text)
        {
            InitializeComponent();
            Text = text;
        }

        public DistanceArrow() : this("")
        {
        }

        private void UpdateLabel()
        {
            // The label field is null until InitializeComponent has run, so the text is kept in
            // _text.
            if (labelDistance != null)
                labelDistance.Content = _text;
        }

        public override void OnApplyTemplate()
        {
            UpdateLabel();
        }
    }
}
