/*
 * Tool tip with a bold blue headline stacked above a plain body text. It has a light blue
 * background and a thick steel-blue border.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Misaro.Controls
{
    internal class KPToolTip : ToolTip
    {
        private StackPanel _stackPanel;
        private Label _labelHeadline;
        private Label _labelBody;

        public string Headline
        {
            // Both properties read and write the labels' Content directly.
            get { return _labelHeadline.Content.ToString(); }
            set { _labelHeadline.Content = value; }
        }

        public string Body
        {
            get { return _labelBody.Content.ToString(); }
            set { _labelBody.Content = value; }
        }

        public KPToolTip()
        {
            // Builds the labels first, because the Headline and Body accessors dereference them.
            InitializePanel();

            Background = Brushes.AliceBlue;
            BorderBrush = Brushes.SteelBlue;
            BorderThickness = new Thickness(3);
        }

        private void InitializePanel()
        {
            _stackPanel = new StackPanel();
            _stackPanel.Orientation = Orientation.Vertical;
            // The panel becomes the tool tip's whole content, headline first, then body.
            Content = _stackPanel;

            _labelHeadline = new Label();
            _labelHeadline.FontSize = 12;
            _labelHeadline.FontWeight = FontWeights.Bold;
            _labelHeadline.Foreground = new SolidColorBrush(Color.FromRgb(2, 59, 175));
            _stackPanel.Children.Add(_labelHeadline);

            _labelBody = new Label();
            _labelBody.FontSize = 11;
            _labelBody.FontWeight = FontWeights.Normal;

            _stackPanel.Children.Add(_labelBody);
        }
    }
}
