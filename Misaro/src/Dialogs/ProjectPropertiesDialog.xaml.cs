/*
 * Shows and edits project-wide settings taken from the shared PlanManager instance: name and
 * description, creation and modification dates, common floor-area size, smallest-room dimensions,
 * and two piping options. The constructor fills every control once from the current plan, and the
 * Apply handler writes them back, refreshes the plan, flags it as changed and closes the dialog.
 * The measure button hides the dialog rather than closing it and hands control to a measuring
 * tool. When the dialog becomes visible again, only the floor-area fields are reloaded, so other
 * edits typed before measuring are kept.
 */
using Misaro.Controls;
using Misaro.Core;
using Misaro.Data;
using Misaro.Data.Helpers;
using Misaro.Properties;
using Misaro.Tools;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Misaro.Dialogs
{
    public partial class ProjectPropertiesDialog : Window
    {
        #region Constructors

        public ProjectPropertiesDialog()
        {
            InitializeComponent();
            DataContext = PlanManager.Instance;

            InitProperties();
            IsVisibleChanged += ProjectPropertiesDialog_IsVisibleChanged;
        }

        #endregion

        #region Methodes

        private void InitProperties()
        {
            textBoxProjectName.Text = PlanManager.Instance.ProjectName;
            textBoxProjectDescription.Text = PlanManager.Instance.ProjectDescription;
            //Datum
            textBlockCreated.Text = $"{PlanManager.Instance.CreationDate.ToLongDateString()}, {PlanManager.Instance.CreationDate.ToShortTimeString()}";
            //Nur wenn es sich vom Erstelldatum her unterscheidet, anzeigen
            if (PlanManager.Instance.ModificationDate.Equals(PlanManager.Instance.CreationDate))
            {
                labelModified.Visibility = Visibility.Collapsed;
                textBlockModified.Visibility = Visibility.Collapsed;
            }
            else
            {
                labelModified.Visibility = Visibility.Visible;
                textBlockModified.Visibility = Visibility.Visible;
                // Only reached when the modification date differs from the creation date;
                // otherwise both modified controls stay collapsed.
                textBlockModified.Text = $"{PlanManager.Instance.ModificationDate.ToLongDateString()}, {PlanManager.Instance.ModificationDate.ToShortTimeString()}";
            }

            //FloorArea Maße
            var size = PlanManager.Instance.GetCommonFloorAreaMeter();
            textBoxDrawingAreaWidth.Value = size.Width;
            textBoxDrawingAreaHeight.Value = size.Height;

            //Raumgröße
            textBoxRoomLength.Value = PlanManager.Instance.SmallestRoom.Length;
            textBoxRoomWidth.Value = PlanManager.Instance.SmallestRoom.Width;
            textBoxRoomHeight.Value = PlanManager.Instance.SmallestRoom.Height;

            checkBoxThirdPartyTPieces.IsChecked = TPieceSharedData.IsThirdParty;
            checkBoxAutoPipeLength.IsChecked = PlanManager.Instance.AutoPipeLength;
        }

        private void buttonApply_Click(object sender, RoutedEventArgs e)
        {
            //PlanManager
            var pm = PlanManager.Instance;
            pm.ProjectName = textBoxProjectName.Text;
            pm.ProjectDescription = textBoxProjectDescription.Text;
            //Raumgröße
            if (double.TryParse(textBoxDrawingAreaWidth.Text, out double width) &&
                double.TryParse(textBoxDrawingAreaHeight.Text, out double height))
            {
                // The floor areas are only reset when a dimension differs by more than 0.1 from
                // the current value. For example, 10.05 against 10 keeps the existing areas.
                var actualFloorArea = pm.GetCommonFloorAreaMeter();
                if (Math.Abs(actualFloorArea.Width - width) > 0.1 || Math.Abs(actualFloorArea.Height - height) > 0.1)
                {
                    pm.SetAllFloorAreasMeter(new Size(width, height), true);
                }
            }

            // The room is cleared before parsing, so if any of the three values fails to parse,
            // the smallest room stays empty.
            pm.SmallestRoom.Clear();
            if (double.TryParse(textBoxRoomLength.Text, out double length) &&
                double.TryParse(textBoxRoomWidth.Text, out double w) &&
                double.TryParse(textBoxRoomHeight.Text, out double hight))
            {
                pm.SmallestRoom.Length = length;
                pm.SmallestRoom.Width = w;
                pm.SmallestRoom.Height = hight;
            }

            TPieceSharedData.IsThirdParty = checkBoxThirdPartyTPieces.IsChecked == true;
            pm.AutoPipeLength = checkBoxAutoPipeLength.IsChecked == true;

            // The plan is refreshed with the new settings before it is flagged as changed and the
            // dialog closes.
            MisaroCommandHandlers.RefreshPlan_Executed(null, null);

            pm.IsChangedPlan = true;
            Close();
        }

        private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Close();
        }

        private void OnNumberInput(object sender, TextCompositionEventArgs e)
        {
            var input = Convert.ToChar(e.Text);
            // Only digit characters and the minus sign get through; anything else, including a
            // decimal separator, is marked handled and dropped.
            e.Handled = !(char.IsNumber(input) || input == '-');
        }

        private void OnCoolingIndoorWetBulbTemperatureLostFocus(object sender, RoutedEventArgs e)
        {
            if (!(sender is TextBox textBox))
                return;
            // Values are clamped to 15–24 when focus leaves the box, and unparsable text is
            // replaced by 19.
            if (double.TryParse(textBox.Text, out double val))
            {
                if (val < 15)
                {
                    textBox.Text = 15.ToString();
                }
                else if (val > 24)
                {
                    textBox.Text = 24.ToString();
                }
            }
            else
            {
                textBox.Text = 19.ToString();
            }
        }

        private void OnHeatingOutdoorWetBulbTemperatureLostFocus(object sender, RoutedEventArgs e)
        {
            if (!(sender is TextBox textBox))
                return;
            // Values below -25 become -25 and values above 15.6 become 15.6; unparsable text is
            // replaced by 6.
            if (double.TryParse(textBox.Text, out double val))
            {
                if (val < -25 && val <= 15.6)
                {
                    textBox.Text = (-25).ToString();
                }
                else if (val > 15.6)
                {
                    textBox.Text = 15.6.ToString();
                }
            }
            else
            {
                textBox.Text = 6.ToString();
            }
        }

        private void ButtonMeasureClick(object sender, RoutedEventArgs e)
        {
            // An existing measure tool from the plan's tool list is reused if there is one.
            // PreviousDialog gives the tool this hidden dialog so it can be shown again
            // afterwards.
            var measure = PlanManager.Instance.Tools.OfType<ToolMeasure>().SingleOrDefault() ?? new ToolMeasure();
            measure.PreviousDialog = this;
            Visibility = Visibility.Hidden;
            PlanManager.Instance.CurrentTool = measure;
        }

        private void ProjectPropertiesDialog_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Reloads only the floor-area size, which the measure tool may have changed while the
            // dialog was hidden.
            if (Visibility == Visibility.Visible)
            {
                //FloorArea Maße
                var size = PlanManager.Instance.GetCommonFloorAreaMeter();
                textBoxDrawingAreaWidth.Value = size.Width;
                textBoxDrawingAreaHeight.Value = size.Height;
            }
        }
        #endregion
    }
}
