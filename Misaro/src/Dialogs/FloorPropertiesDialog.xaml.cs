/*
 * Edits a floor's name, description, distance to the lower floor and, for the top floor only, its
 * height. These edits are written back to the Floor by UpdateFloor, which runs on OK and after a
 * background image is loaded; closing through the command or Escape does not call it. The opacity
 * slider is bound directly to the floor, so its changes apply at once. The measure and fit tools
 * hide the dialog and receive it as PreviousDialog.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Misaro.Annotations;
using Misaro.Core;
using Misaro.Tools;

namespace Misaro.Dialogs
{
    public partial class FloorPropertiesDialog : INotifyPropertyChanged
    {
        private Floor _floor = null;
        

       public FloorPropertiesDialog(Floor floor)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            DataContext = this;
            Floor = floor;
            InitFloor();
            UpdateControls();
        }

        public Floor Floor
        {
            get { return _floor; }
            set
            {
                _floor = value;
                OnPropertyChanged(nameof(Floor));
            }
        }

        private void InitFloor()
        {
            textBoxShortTerm.Text = Floor.FloorName;
            textBoxDescription.Text = Floor.FloorDescription;
            textBoxDistanceToLowerFloor.Value = Floor.DistanceToLowerFloor;
            // The first floor has nothing below it, so its distance field is disabled.
            textBoxDistanceToLowerFloor.IsEnabled = !PlanManager.Instance.IsFirstFloor(Floor);
            // binding zu transparency slider
            var bindingSlider = new Binding { Source = Floor, Path = new PropertyPath("BackgroundImageOpacity") };
            // This binding writes opacity straight to the Floor, so slider changes are not undone
            // by closing without OK.
            slider1.SetBinding(System.Windows.Controls.Primitives.RangeBase.ValueProperty, bindingSlider);
            // Only the top floor's height can be edited; UpdateFloor writes TopFloorHeight under
            // the same condition.
            textBoxFloorHeight.IsEnabled = Floor.IsTopFloor;
            textBoxFloorHeight.Value = Floor.FloorHeight;
        }

        private void UpdateFloor()
        {
            Floor.FloorName = textBoxShortTerm.Text;
            Floor.FloorDescription = textBoxDescription.Text;
            Floor.DistanceToLowerFloor = textBoxDistanceToLowerFloor.Value;
            if (Floor.IsTopFloor)
            {
                Floor.TopFloorHeight = textBoxFloorHeight.Value;
                    
            }
            PlanManager.Instance.IsChangedPlan = true;
        }

        private void UpdateControls()
        {
            slider1.IsEnabled = Floor.HasBackgroundImage;
        }
        
        private void buttonBGImage_Click(object sender, RoutedEventArgs e)
        {
            string fileName = Floor.LoadBgImage();

            // An empty or blank name, for example from a cancelled file choice, leaves the
            // existing background image in place.
            if (!string.IsNullOrEmpty(fileName) && !string.IsNullOrWhiteSpace(fileName))
            {
                Floor.BackgroundImageSourceString = fileName;
            }
            
            UpdateControls();
            // Committing here also saves any pending text edits and marks the plan as changed,
            // even if the dialog is later closed without OK.
            UpdateFloor();
            
            
            // The measure tool starts only when no floor other than this one has a background
            // image.
            if (Floor.HasBackgroundImage && 
                // erst dann starten, wenn der aktuelle Floor und die anderen nicht mit ImageSource geladen werden
                PlanManager.Instance.Floors.All(f => f == Floor || !f.HasBackgroundImage))
            {
                RunMeasureTool();
            }
        }

        

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            UpdateFloor();
            Close();
        }

       
        private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Close();
        }
        
        private void Delete_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Floor.RemoveBgImage();
            UpdateControls();
        }

        private void Delete_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Deleting is offered only when a floor is set and it has a background image.
            e.CanExecute = Floor != null && Floor.HasBackgroundImage;
        }

        
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
        
        // REGION : INotifyPropertyChanged  ----
        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        
        // FitPlanToBgimage
        
        private void FitBgImage_Click(object sender, RoutedEventArgs e)
        {
            ToolFitBackgroundImage tool = PlanManager.Instance.SetCurrentTool<ToolFitBackgroundImage>();
            if (tool != null)
            {
                tool.PreviousDialog = this;
            }

            // The dialog is hidden rather than closed, even when SetCurrentTool returned null and
            // no tool received it.
            Visibility = Visibility.Collapsed;
        }

        private void FitPlanToBgImag()
        {
            System.Windows.Controls.Image img = Floor?.BackgroundImage;
            if (img != null)
            {
                var pixelPerMeter = PlanManager.Instance.PixelPerMeter;
                // The image's pixel size is converted to meters for every floor area; a 2000 by
                // 1000 pixel image at 50 pixels per meter gives a 40 by 20 meter area.
                PlanManager.Instance.SetAllFloorAreasMeter(new Size(img.Width/pixelPerMeter, img.Height/pixelPerMeter), true);
            }
        }
            
        private void RunMeasureTool()
        {
            
            var toMeasureTool = PlanManager.Instance.SetCurrentTool<ToolMeasure>();
            if (toMeasureTool != null)
            {
                // The plan is sized to the image only while it has no plot elements.
                if (!PlanManager.Instance.PlotElementsAll.Any())
                {
                    FitPlanToBgImag();
                }
                toMeasureTool.PreviousDialog = this;
            }
            Visibility = Visibility.Collapsed;
        }

        private void OnFitPlanAreaClick(object sender, RoutedEventArgs e)
        {
            RunMeasureTool();
        }
    }
}
