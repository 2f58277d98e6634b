/*
 * Defines the application's WPF commands and connects them to their handlers. MisaroCommands
 * creates routed UI commands, each with a localized text, a name and one key gesture, plus a few
 * RelayCommand instances whose actions are static methods of MisaroCommandHandlers.
 * MisaroCommandBindings.GetCommandBinding takes a routed command and returns a CommandBinding with
 * the matching Executed and CanExecute handlers attached, found by comparing the command's Name.
 * The handlers take their target element, floor or cooling cycle from the command parameter,
 * usually falling back to the current one, and act through shared singletons such as
 * PlanManager.Instance and WindowMain.Instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Misaro.Dialogs;
using BelmeVan.Forms;
using Misaro.Plot;
using Misaro.Plot3D;
using Misaro.Data;
using Misaro.Tools;
using Misaro.Properties;

namespace Misaro.Core
{
    /// <summary>
    /// Builds one CommandBinding per command, wiring the matching handlers from
    /// MisaroCommandHandlers or PlanClipboard.
    /// </summary>
    public class MisaroCommandBindings
    {
        /// <summary>
        /// Returns a new binding for the given command and attaches handlers by comparing
        /// command.Name with known command names, not by comparing command instances. Any routed
        /// command whose Name equals one of these gets the same handlers. A command whose name
        /// matches no branch gets a binding with no handlers attached.
        /// </summary>
        public static CommandBinding GetCommandBinding(RoutedUICommand command)
        {
            CommandBinding binding = new CommandBinding(command);
            if (command.Name == MisaroCommands.Manual.Name)
            {
                binding.Executed += MisaroCommandHandlers.Manual_Executed;
                binding.CanExecute += MisaroCommandHandlers.Manual_CanExecute;
            }
            else if (command.Name == MisaroCommands.HiResImage.Name)
            {
                binding.Executed += MisaroCommandHandlers.HiResImage_Executed;
                binding.CanExecute += MisaroCommandHandlers.HiResImage_CanExecute;
            }
            else if (command.Name == ApplicationCommands.Copy.Name)
            {
                binding.Executed += PlanClipboard.Copy_Executed;
                binding.CanExecute += PlanClipboard.Copy_CanExecute;
            }
            else if (command.Name == ApplicationCommands.Delete.Name)
            {
                binding.Executed += MisaroCommandHandlers.Delete_Executed;
                binding.CanExecute += MisaroCommandHandlers.Delete_CanExecute;
            }
            else if (command.Name == MisaroCommands.RotateLeft.Name)
            {
                binding.Executed += MisaroCommandHandlers.Rotate_Executed;

            }
            else if (command.Name == MisaroCommands.RotateRight.Name)
            {
                binding.Executed += MisaroCommandHandlers.Rotate_Executed;
            }
            else if (command.Name == MisaroCommands.Rotate180.Name)
            {
                binding.Executed += MisaroCommandHandlers.Rotate_Executed;
            }
            else if (command.Name == MisaroCommands.ElementProperties.Name)
            {
                binding.Executed += MisaroCommandHandlers.ElementProperties_Executed;
            }
            else if (command.Name == MisaroCommands.G50Export.Name)
            {
                binding.Executed += MisaroCommandHandlers.G50Export_Executed;
                binding.CanExecute += MisaroCommandHandlers.G50Export_CanExecute;
            }
            else if (command.Name == MisaroCommands.PriceListImport.Name)
            {
                binding.Executed += MisaroCommandHandlers.PriceListImport_Executed;
            }
            else if (command.Name == MisaroCommands.CmdPlan3D.Name)
            {
                binding.Executed += MisaroCommandHandlers.Plan3D_Executed;
            }
            else if (command.Name == MisaroCommands.DelFloor.Name)
            {
                binding.Executed += MisaroCommandHandlers.DeleteFloor_Executed;
                binding.CanExecute += MisaroCommandHandlers.DeleteFloor_CanExecute;
            }
            else if (command.Name == MisaroCommands.FloorProperties.Name)
            {
                binding.Executed += MisaroCommandHandlers.FloorProperties_Executed;
            }
            else if (command.Name == MisaroCommands.CreateStickyNote.Name)
            {
                binding.Executed += MisaroCommandHandlers.CreateStickyNote_Executed;
                binding.CanExecute += MisaroCommandHandlers.CreateStickyNote_CanExecute;
            }
            
            return binding;
        }
    }

    /// <summary>
    /// Static handlers for the commands above. The routed ones follow WPF's
    /// ExecutedRoutedEventHandler and CanExecuteRoutedEventHandler signatures; the ones taking a
    /// single object are passed to RelayCommand. No instance state is used; the only state is the
    /// static 3D window reference.
    /// </summary>
    public class MisaroCommandHandlers
    {
        private static ManualDialog _manDlg;
        /// <summary>
        /// Holds the one open 3D window, or null when none is open. Plan3D_Executed sets it and
        /// _plan3D_Closed clears it.
        /// </summary>
        private static Plan3D _plan3D;

        #region Manual
        /// <summary>
        /// Opens the element's manual. The path is ApplicationBaseDir and PathToManual joined by
        /// plain string concatenation, so any separator between them must come from the settings;
        /// Path.Combine then adds ManualDocument. A parameter that is not a PlotElement is ignored.
        /// </summary>
        public static void Manual_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            PlotElement el = e.Parameter as PlotElement;
            if (el == null)
            {
                return;
            }
            String manDoc = Path.Combine(KlimaConfig.ApplicationBaseDir + KlimaConfig.Settings.PathToManual, el.ManualDocument);
            // The extension test is case-insensitive because of ToLower, so "Unit.PDF" passes;
            // files with other extensions and paths that do not exist are silently skipped.
            if (manDoc.ToLower().EndsWith(".pdf") && File.Exists(manDoc))
            {
                Process.Start(manDoc);
            }
        }
        public static void Manual_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            PlotElement el = e.Parameter as PlotElement;
            // Builds the same path as Manual_Executed; the && short-circuits so el.ManualDocument
            // is only read when el is not null.
            e.CanExecute = el != null && File.Exists(Path.Combine(KlimaConfig.ApplicationBaseDir + KlimaConfig.Settings.PathToManual, el.ManualDocument));
        }
        #endregion
        #region HiRes Image
        /// <summary>
        /// Shows a high-resolution picture of an indoor unit in a modal ImageViewerDialog. The
        /// image path comes from UnitDataProvider using the unit and model names, and the title
        /// joins them as "UnitName - ModelName".
        /// </summary>
        public static void HiResImage_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            PlotElementIndoorUnit unit = e.Parameter as PlotElementIndoorUnit;
            if (unit == null)
            {
                return;
            }
            string unitName = unit.UnitProperties.UnitName;
            string modelName = unit.UnitProperties.ModelName;
            // Both names must be non-empty before the provider is asked for a path; a name that is
            // null rather than empty passes this test.
            if (unitName != String.Empty && modelName != String.Empty)
            {
                string imageSource = UnitDataProvider.GetHiResImageSourceFromUnitName(unitName, modelName);
                string title = String.Format("{0} - {1}", unitName, modelName);
                if (File.Exists(imageSource))
                {
                    ImageViewerDialog imgDlg = new ImageViewerDialog();
                    imgDlg.LoadImage(imageSource, title);
                    imgDlg.ShowDialog();
                }
            }
        }
        /// <summary>
        /// Mirrors the checks in HiResImage_Executed so the command is enabled only when that
        /// handler would actually show an image.
        /// </summary>
        public static void HiResImage_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            PlotElementIndoorUnit unit = e.Parameter as PlotElementIndoorUnit;
            if (unit == null)
            {
                // Returning without setting CanExecute leaves it at its default false, so the
                // command is disabled for parameters that are not indoor units.
                return;
            }
            string unitName = unit.UnitProperties.UnitName;
            string modelName = unit.UnitProperties.ModelName;
            e.CanExecute = unitName != String.Empty && modelName != String.Empty &&
                File.Exists(UnitDataProvider.GetHiResImageSourceFromUnitName(unitName, modelName));
        } 
        #endregion
        #region Clipboard
        // Clipboard functionality is in PlanClipboard class
        #endregion
        #region Delete
        public static void Delete_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The decision to enable Delete rests entirely with PlanManager.
            e.CanExecute = PlanManager.Instance.CanExecuteDeleteCommand();
        }
        public static void Delete_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // PlanManager does the deletion itself, using the original sender and event arguments.
            PlanManager.Instance.HandleDeleteCommand(sender, e);
            // Handled is reset to false after PlanManager runs, so the routed event keeps
            // travelling and bindings further up the element tree can still see it.
            e.Handled = false;
        }
        #endregion
        #region Rotation
        /// <summary>
        /// Rotates the parameter element by an angle chosen from the command's name: RotateLeft
        /// passes 270, RotateRight 90, and every other name, including Rotate180, passes 180.
        /// Elements that are null or not rotatable are left untouched.
        /// </summary>
        public static void Rotate_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            PlotElement element = e.Parameter as PlotElement;
            if (element == null || !element.IsRotatable)
            {
                return;
            }
            // The cast assumes the command is a RoutedCommand; that holds for every command
            // GetCommandBinding wires to this handler.
            String cmdName = ((RoutedCommand)e.Command).Name;
            if (cmdName == MisaroCommands.RotateLeft.Name)
            {
                element.Rotate(270);
            }
            else if (cmdName == MisaroCommands.RotateRight.Name)
            {
                element.Rotate(90);
            }
            else
            {
                element.Rotate(180);
            }
            // Connections are updated only after the rotation has been applied, so they are
            // computed against the element's new orientation.
            element.UpdateConnections(true, false);
        } 
        #endregion

        #region ElementProperties
        /// <summary>
        /// Opens a modal properties dialog owned by the main window, chosen by the element's
        /// runtime type. The type tests run in order and each returns after its dialog closes, so
        /// if an element matched more than one test, only the first dialog would open. Elements
        /// without editable properties, and types not listed, get no dialog.
        /// </summary>
        public static void ElementProperties_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            PlotElement element = e.Parameter as PlotElement;
            if (element == null || !element.HasEditableProperties)
            {
                return;
            }
            if (element is PlotElementOutdoorUnit)
            {
                new OutdoorUnitDialog((PlotElementOutdoorUnit)element) { Owner = WindowMain.Instance }.ShowDialog();
                return;
            }
            if (element is PlotElementBC)
            {
                new BCDialog((PlotElementBC)element) { Owner = WindowMain.Instance }.ShowDialog();
                return;
            }
            if (element is PlotElementMultiTPiece)
            {
                new MTPDialg((PlotElementMultiTPiece)element) { Owner = WindowMain.Instance }.ShowDialog();
                return;
            }
            if (element is PlotElementBranchBox)
            {
                new BranchBoxDialog((PlotElementBranchBox)element) { Owner = WindowMain.Instance }.ShowDialog();
                return;
            }
        }
        #endregion
        #region G50Export
        public static void G50Export_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
        }
        public static void G50Export_Executed(object sender, ExecutedRoutedEventArgs e)
        {
        } 
        #endregion

        #region PriceListImport
        /// <summary>
        /// Opens the price list import dialog modally; no parameter or enabling condition is
        /// involved.
        /// </summary>
        public static void PriceListImport_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            PriceListImportDialog dlg = new PriceListImportDialog();
            dlg.ShowDialog();
        }
        #endregion

        #region 3D Drawing
        /// <summary>
        /// Opens the 3D view as a modeless window only when none is open; a second execute while it
        /// is open does nothing. The Closed subscription is what clears _plan3D, so a later execute
        /// can create a new window.
        /// </summary>
        public static void Plan3D_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (_plan3D == null)
            {
                _plan3D = new Plan3D(false);
                _plan3D.Closed += _plan3D_Closed;
                _plan3D.Show();
            }
        }

        /// <summary>
        /// Unsubscribes before clearing the field so the static handler keeps no link to the closed
        /// window; the next Plan3D_Executed then sees null and creates a fresh Plan3D.
        /// </summary>
        static void _plan3D_Closed(object sender, EventArgs e)
        {
            _plan3D.Closed -= _plan3D_Closed;
            _plan3D = null;
        }
        #endregion

        #region Floor Management
        /// <summary>
        /// Hands the floor to the current tool rather than opening a dialog here, so what "floor
        /// properties" does depends on the active tool. A parameter that is not a Floor falls back
        /// to the current floor.
        /// </summary>
        public static void FloorProperties_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Floor floor = e.Parameter as Floor;
            PlanManager.Instance.CurrentTool.OnFloorProperties(floor ?? PlanManager.Instance.CurrentFloor);
        }

        public static void DeleteFloor_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Requires at least two floors, so the last remaining floor cannot be deleted: with
            // Count 1 the command is disabled, with Count 2 it is enabled.
            e.CanExecute = PlanManager.Instance.Floors.Count > 1;
        }

        /// <summary>
        /// Removes the parameter floor, or the current floor when the parameter is not a Floor; the
        /// prompt and the removal itself are handled by PlanManager.RemoveFloorAndPrompt.
        /// </summary>
        public static void DeleteFloor_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Floor floor = e.Parameter as Floor;
            PlanManager.Instance.RemoveFloorAndPrompt(floor ?? PlanManager.Instance.CurrentFloor);

        }

        public static void DuplicateFloor_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Duplicates the given floor, or the current floor when no Floor is passed, through the
        /// main window.
        /// </summary>
        public static void DuplicateFloor_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Floor floor = e.Parameter as Floor;
            WindowMain.Instance.DuplicateFloor(floor??PlanManager.Instance.CurrentFloor);
        }
        #endregion

        #region ControlSystem/CoolingCycle Management
        public static void AddCoolingCycle_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Creates a new cooling cycle in the control system passed as parameter, or in
        /// ControlSystem.Current otherwise, and selects the new cycle at once.
        /// </summary>
        public static void AddCoolingCycle_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ControlSystem controlSystem = e.Parameter as ControlSystem;
            if (controlSystem != null)
            {
                CoolingCycle.CreateCycle(controlSystem, CreationContext.Default).IsSelected = true;
            }
            else
            {
                CoolingCycle.CreateCycle(ControlSystem.Current, CreationContext.Default).IsSelected = true;
            }
        }

        /// <summary>
        /// Predicate for the DelCoolingCycle relay command: deletion is allowed only while more
        /// than one cooling cycle exists, so with one cycle left the command is disabled.
        /// </summary>
        public static bool DelCoolingCycle_CanExecute(object sender)
        {
            return CoolingCycle.CoolingCycles.Count > 1;
        }

        /// <summary>
        /// Deletes the cycle handed over as the argument, or the current cycle when the argument is
        /// not a CoolingCycle, but only after the user answers Yes to the confirmation question.
        /// </summary>
        public static void DelCoolingCycle_Executed(object sender)
        {
            CoolingCycle cycle = sender as CoolingCycle;
            if (MsgBox.ShowQuestion(Resources.Question_DeleteCoolingCycle, Resources.Translation_delete) == MsgBoxResult.Yes)
            {
                // The previous SuspendValidation value is saved and restored rather than reset to
                // false, so a caller that had already suspended validation stays suspended after
                // this removal.
                bool suspendValidation = PlanValidator.SuspendValidation;
                PlanValidator.SuspendValidation = true;
                CoolingCycle.RemoveCycle(cycle ?? CoolingCycle.CurrentCycle, true);
                PlanValidator.SuspendValidation = suspendValidation;
                // The plan is refreshed once, after validation has been restored, instead of
                // reacting to each intermediate change made during the removal.
                PlanManager.Instance.RefreshPlan();
            }
        }

        /// <summary>
        /// Opens a modal dialog bound to the cycle handed over as the argument, or to the current
        /// cycle, through DataContext; it does nothing if neither exists.
        /// </summary>
        public static void CoolingCycleProperties_Executed(object sender)
        {
            CoolingCycle cycle = sender as CoolingCycle ?? CoolingCycle.CurrentCycle;
            if (cycle == null)
            {
                return;
            }
            CoolingCycleDialog dlg = new CoolingCycleDialog();
            dlg.DataContext = cycle;
            dlg.ShowDialog();
        }

        #endregion
        #region ControlSystem

        /// <summary>
        /// Passed to the AddControlSystem relay command as its execute action: it creates a new
        /// control system, creates a first cooling cycle in it and selects that cycle.
        /// </summary>
        public static void AddConstrolSystem_CanExecute(object sender)
        {
            CoolingCycle.CreateCycle(ControlSystem.CreateControlSystem(), CreationContext.Default).IsSelected = true;
        }

        /// <summary>
        /// Passed to AddControlSystem as its predicate, so that command is always enabled.
        /// </summary>
        public static bool AddConstrolSystem_Executed(object sender)
        {
            return true;
        }

        public static void DelConstrolSystem_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
        }

        public static void DelConstrolSystem_Executed(object sender, ExecutedRoutedEventArgs e)
        {
        }
        #endregion
        #region Sticky Notes
        public static void CreateStickyNote_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The null-conditional makes the result false when there is no current floor, because
            // null never equals FloorDisplayMode.EditPlot.
            e.CanExecute = PlanManager.Instance.CurrentFloor?.DisplayMode == FloorDisplayMode.EditPlot;
        }

        /// <summary>
        /// The note is always created on the current floor. A Floor parameter only supplies the
        /// reference element for the mouse position; without one the overload without a position is
        /// used.
        /// </summary>
        public static void CreateStickyNote_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Floor floor = e.Parameter as Floor;
            if (floor != null)
            {
                PlanManager.Instance.CurrentFloor.CreateStickyNote(Mouse.GetPosition(floor));
            }
            else
            {
                PlanManager.Instance.CurrentFloor.CreateStickyNote();
            }
        }
        #endregion

        #region Plan Measure
        public static void CopyCurrentFloor_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        public static void CopyCurrentFloor_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Floor floor = e.Parameter as Floor;
            if (floor != null)
            {
                PlanManager.Instance.CurrentFloor.CreateStickyNote(Mouse.GetPosition(floor));
            }
            else
            {
                PlanManager.Instance.CurrentFloor.CreateStickyNote();
            }
        }
        public static void ToolMeasure_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Measuring is offered only on a current floor that has a background image; with no
            // current floor the && short-circuits to false.
            e.CanExecute = PlanManager.Instance.CurrentFloor != null && PlanManager.Instance.CurrentFloor.HasBackgroundImage;
        }
        public static void ToolMeasure_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Switches the plan's active tool to the measure tool; what happens next is up to
            // ToolMeasure and PlanManager.
            PlanManager.Instance.SetCurrentTool<ToolMeasure>();
        }
        #endregion
        #region Wiring Panel
        /// <summary>
        /// Uses the plain RoutedEventHandler signature, so it can be attached to ordinary routed
        /// events as well as used for commands; it ignores both arguments and redraws the plan.
        /// </summary>
        public static void RefreshPlan_Executed(object sender, RoutedEventArgs routedEventArgs)
        {
            PlanManager.Instance.RefreshPlan();
        } 
        #endregion
    }

    /// <summary>
    /// Static registry of the application's commands. Routed commands are created once by static
    /// initializers through CreateCommand, with texts from the localized resources, and are exposed
    /// through read-only properties. The relay commands run handlers from MisaroCommandHandlers
    /// directly.
    /// </summary>
    public class MisaroCommands
    {
        #region(File Menu Commands)

        /// <summary>
        /// Alt+V; the text comes from the resources and "PlanValid" is the Name used when commands
        /// are compared by name.
        /// </summary>
        public static System.Windows.Input.RoutedUICommand PlanValid { get; } = CreateCommand(Properties.Resources.Command_PlanValid, "PlanValid", Key.V, ModifierKeys.Alt);
        


        #endregion
        #region(Floor Management)
        private static RoutedUICommand _addFloor = CreateCommand(Properties.Resources.Command_AddFloor, "AddFloor", Key.N, ModifierKeys.Alt);
        private static RoutedUICommand _delFloor = CreateCommand(Properties.Resources.Command_DelFloor, "DelFloor", Key.D, ModifierKeys.Alt);
        private static RoutedUICommand _duplicateFloor = CreateCommand(Properties.Resources.Command_DuplicateFloor, "DuplicateFloor");
        private static RoutedUICommand _floorProperties = CreateCommand(Properties.Resources.Translation_Properties, "FloorProperties", Key.F, ModifierKeys.Alt);
        private static RoutedUICommand _projectProperties = CreateCommand(Properties.Resources.Command_ProjectProperties, "ProjectProperties", Key.P, ModifierKeys.Alt);
        /// <summary>
        /// Key.Prior is WPF's alias of Key.PageUp and Key.Next of Key.PageDown, so NextFloor is on
        /// PageUp and PrevFloor on PageDown, both without modifiers.
        /// </summary>
        private static RoutedUICommand _nextFloor = CreateCommand(Properties.Resources.Command_NextFloor, "NextFloor", Key.Prior, ModifierKeys.None);
        private static RoutedUICommand _prevFloor = CreateCommand(Properties.Resources.Command_PrevFloor, "PrevFloor", Key.Next, ModifierKeys.None);
        private static RoutedUICommand _firstFloor = CreateCommand(Properties.Resources.Command_FirstFloor, "FirstFloor", Key.Home, ModifierKeys.None);
        private static RoutedUICommand _lastFloor = CreateCommand(Properties.Resources.Command_LastFloor, "LastFloor", Key.End, ModifierKeys.None);
        public static RoutedUICommand AddFloor { get { return _addFloor; } }
        public static RoutedUICommand DelFloor { get { return _delFloor; } }
        public static RoutedUICommand DuplicateFloor { get { return _duplicateFloor; } }
        public static RoutedUICommand FloorProperties { get { return _floorProperties; } }
        public static RoutedUICommand ProjectProperties { get { return _projectProperties; } }
        public static RoutedUICommand NextFloor { get { return _nextFloor; } }
        public static RoutedUICommand PrevFloor { get { return _prevFloor; } }
        public static RoutedUICommand FirstFloor { get { return _firstFloor; } }
        public static RoutedUICommand LastFloor { get { return _lastFloor; } }
        #endregion
        #region(Show Floor Plan Elements)
        private static RoutedUICommand _editFloorPlan = CreateCommand(Properties.Resources.Command_EditFloorPlan, "EditFloorPlan", Key.R, ModifierKeys.Alt);
        private static RoutedUICommand _hiResImage = CreateCommand(Properties.Resources.Button_HiResImage, "HiResImage");
        public static RoutedUICommand EditFloorPlan { get { return _editFloorPlan; } }
        public static RoutedUICommand HiResImage { get { return _hiResImage; } }
        #endregion
        #region(Element Context Menu)
        private static RoutedUICommand _manual = CreateCommand(Properties.Resources.Command_Manual, "Manual", Key.M, ModifierKeys.Alt);
        /// <summary>
        /// Shares its display text with FloorProperties but has its own name, so GetCommandBinding
        /// still tells the two apart.
        /// </summary>
        private static RoutedUICommand _elementProperties = CreateCommand(Properties.Resources.Translation_Properties, "ElementProperties");
        private static RoutedUICommand _rotateRight = CreateCommand(Properties.Resources.Translation_rotateR, "RotateRight");
        private static RoutedUICommand _rotateLeft = CreateCommand(Properties.Resources.Translation_rotateL, "RotateLeft");
        private static RoutedUICommand _rotate180 = CreateCommand(Properties.Resources.Translation_rotate180, "Rotate180");
        public static RoutedUICommand Manual { get { return _manual; } }
        public static RoutedUICommand ElementProperties { get { return _elementProperties; } }
        public static RoutedUICommand RotateRight { get { return _rotateRight; } }
        public static RoutedUICommand RotateLeft { get { return _rotateLeft; } }
        public static RoutedUICommand Rotate180 { get { return _rotate180; } }
        #endregion
        #region(Output Formats)

        private static RoutedUICommand _electroPlan = CreateCommand(Properties.Resources.Translation_ShowEPlan, "ElectroPlan", Key.E, ModifierKeys.Alt);
        private static RoutedUICommand _g50Export = CreateCommand(Properties.Resources.Translation_exportToG50, "G50Export");
        private static RoutedUICommand _priceListImport = CreateCommand(Properties.Resources.Translation_importPriceList, "PriceListImport");
        /// <summary>
        /// Key.D3 is the digit 3 key of the main keyboard, giving Alt+3.
        /// </summary>
        private static RoutedUICommand _cmdPlan3D = CreateCommand(Properties.Resources.Translation_Plan3D, "CmdPlan3D", Key.D3, ModifierKeys.Alt);
        public static RoutedUICommand ElectroPlan { get { return _electroPlan; } }
        public static RoutedUICommand PartList { get; } = CreateCommand(Properties.Resources.Translation_ShowPartList, "PartList", Key.L, ModifierKeys.Alt);
        public static RoutedUICommand TreeView { get; } = CreateCommand("Schema-Ansicht", "TreeView");
        public static RoutedUICommand G50Export { get { return _g50Export; } }
        public static RoutedUICommand PriceListImport { get { return _priceListImport; } }
        public static RoutedUICommand CmdPlan3D { get { return _cmdPlan3D; } }
        #endregion
        #region(Control System)

        private static RoutedUICommand _addCoolingCycle = CreateCommand(Properties.Resources.Command_AddCoolingCycle, "AddCoolingCycle");

        public static RoutedUICommand AddCoolingCycle { get { return _addCoolingCycle; } }

        /// <summary>
        /// The method named AddConstrolSystem_CanExecute is passed as the execute action and
        /// AddConstrolSystem_Executed as the predicate. The static initializers run in textual
        /// order, which is fine here because they only refer to static methods.
        /// </summary>
        public static RelayCommand AddControlSystem { get; } = CreateRelayCommand(
            MisaroCommandHandlers.AddConstrolSystem_CanExecute, MisaroCommandHandlers.AddConstrolSystem_Executed);

        /// <summary>
        /// Execute and predicate are passed in the order CreateRelayCommand expects, so deleting a
        /// cycle is blocked while only one cycle exists.
        /// </summary>
        public static RelayCommand DelCoolingCycle { get; } = CreateRelayCommand(
            MisaroCommandHandlers.DelCoolingCycle_Executed, MisaroCommandHandlers.DelCoolingCycle_CanExecute);

        /// <summary>
        /// No predicate is given, so CreateRelayCommand passes null for it.
        /// </summary>
        public static RelayCommand CoolingCycleProperties { get; } = CreateRelayCommand(
            MisaroCommandHandlers.CoolingCycleProperties_Executed);
        #endregion
        #region(Sticky Notes)

        private static RoutedUICommand _createStickyNote = CreateCommand(Properties.Resources.Command_CreateStickyNote, "CreateStickyNote");
        private static RoutedUICommand _delStickyNote = CreateCommand(Properties.Resources.Command_DelStickyNote, "DelStickyNote");

        public static RoutedUICommand CreateStickyNote { get { return _createStickyNote; } }
        public static RoutedUICommand DelStickyNote { get { return _delStickyNote; } }
        #endregion
        #region(Plan Measure)
        private static RoutedUICommand _copyCurrentFloor = CreateCommand(Properties.Resources.Command_CopyCurrentFloor, "CopyCurrentFloor");
        private static RoutedUICommand _toolMeasure = CreateCommand(Properties.Resources.Command_ToolMeasure, "ToolMeasure");
        public static RoutedUICommand CopyCurrentFloor { get { return _copyCurrentFloor; } }
        public static RoutedUICommand ToolMeasure { get { return _toolMeasure; } }
        #endregion
        #region(Wiring Panel)
        private static RoutedUICommand _cmdRemoteControlPanel = CreateCommand(Properties.Resources.Translation_ShowRCPanel, "RemoteControlPanel");
        private static RoutedUICommand _cmdShowFloorPlan = CreateCommand(Properties.Resources.Translation_ShowFloorPlanPanel, "CmdFloorPlan");
        private static RoutedUICommand _cmdShowTreeView = CreateCommand(Properties.Resources.Translation_ShowFloorPlanPanel, "CmdShowTreeView");
        private static RoutedUICommand _cmdShowRemoteControlPanel = CreateCommand(Properties.Resources.Translation_ShowFloorPlanPanel, "CmdShowRemoteControlPanel");
        private static RoutedUICommand _cmdShowWiringPanel = CreateCommand(Properties.Resources.Translation_ShowFloorPlanPanel, "CmdShowWiringPanel");

        public static RoutedUICommand CmdRemoteControlPanel { get { return _cmdRemoteControlPanel; } }
        public static RoutedUICommand CmdShowFloorPlan { get { return _cmdShowFloorPlan; } }
        public static RoutedUICommand CmdShowTreeView { get { return _cmdShowTreeView; } }
        public static RoutedUICommand CmdShowRemoteControlPanel { get { return _cmdShowRemoteControlPanel; } }
        public static RoutedUICommand CmdShowWiringPanel { get { return _cmdShowWiringPanel; } }
        #endregion
        #region(Black Box)
        private static RoutedUICommand _cmdOpenBackup = CreateCommand(Properties.Resources.Translation_OpenBackup, "OpenBackup");
        private static RoutedUICommand _cmdDT = CreateCommand(Properties.Resources.Translation_ValidateWithDT, "Send to DT");

        public static object OpenBackup { get { return _cmdOpenBackup; } }
        public static RoutedUICommand SendToBlackBox { get { return _cmdDT; } }
        #endregion
        #region(Mode Switching)
        private static RoutedUICommand _cmdExitExpertMode = CreateCommand(Properties.Resources.Translation_Exit, "ExitExpertMode");
        private static RoutedUICommand _cmdSetFreeConnectorMode = CreateCommand(Properties.Resources.Command_FreeConnectorMode, "FreeConnectorMode");
        private static RoutedUICommand _cmdSetOrthogonalConnectorMode = CreateCommand(Properties.Resources.Command_OrthogonalConnectorMode, "OrthogonalConnectorMode");

        public static object ExitExpertMode { get { return _cmdExitExpertMode; } }
        public static object SetFreeConnectorMode { get { return _cmdSetFreeConnectorMode; } }
        public static object SetOrthogonalConnectorMode { get { return _cmdSetOrthogonalConnectorMode; } }
        #endregion

        /// <summary>
        /// Public static field, not a property, holding a relay command that rescales plan items.
        /// It has no predicate.
        /// </summary>
        public static ICommand SetItemScale = new RelayCommand(OnItemScaleExecuted);
        /// <summary>
        /// Acts only when the parameter is a string that double.TryParse reads under the current
        /// culture; for example "0.5" under en-US scales items to 0.5. A boxed double, null or
        /// unparsable text is ignored without any message.
        /// </summary>
        private static void OnItemScaleExecuted(object scale)
        {
            if (scale is string s && double.TryParse(s, out double res))
            {
                PlanManager.Instance.ScaleItemsTo(res);
            }
        }

        /// <summary>
        /// Shortcut for commands without a keyboard shortcut; it forwards Key.None and
        /// ModifierKeys.None to the four-argument overload.
        /// </summary>
        internal static RoutedUICommand CreateCommand(string text, string name)
        {
            return CreateCommand(text, name, Key.None, ModifierKeys.None);
        }
        internal static RoutedUICommand CreateCommand(string text, string name, Key key, ModifierKeys modifiers)
        {
            // Every command gets MisaroCommands as its owner type and exactly one KeyGesture built
            // from the given key and modifiers.
            return new RoutedUICommand(text, name, typeof(MisaroCommands), new InputGestureCollection { new KeyGesture(key, modifiers) });
        }

        /// <summary>
        /// Wraps RelayCommand creation. The predicate is optional and stays null when omitted, as
        /// for CoolingCycleProperties.
        /// </summary>
        private static RelayCommand CreateRelayCommand(Action<object> executedHandler, Predicate<object> canExecuteHandler = null) 
        {
            return new RelayCommand(executedHandler, canExecuteHandler);
        }
    }
}
