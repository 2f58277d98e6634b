/*
 * Draws a branching pipe element with one inbound port on top and a variable number of outbound
 * segment ports toward indoor units. Assigning MultiTPieceProperties calls DrawSegments, which
 * adds or removes segments until their count matches NumPorts. Each segment's control and port are
 * kept in the same order in four places: the segment StackPanel, PortPanel, _portsToIndoorUnits
 * and _portSegments. After layout, AlignPorts positions the ports for either the collapsed or the
 * expanded shape. Connecting or disconnecting a descendant port recalculates that pipe's diameters
 * and notifies the parent through PortIn. IsValidBranch and GetBranchLoadOverride check the
 * capacity of connected indoor units and find the longest pipe path below the element.
 */
namespace Misaro.Plot
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    using Misaro.Controls;
    using Misaro.Core;
    using Misaro.Data;
    using Misaro.Data.Helpers;
    using Misaro.Properties;
    using Misaro.Tracing;

    using BelmeVan.Utils;

    /// <summary>
    /// Represents an element of power supply between outdoor unit and indoor units.
    /// </summary>
    public class PlotElementMultiTPiece : PlotElement, IMultiBranch
    {
        #region Fields

        /// <summary>
        /// Backing field for MultiTPieceProperties; the setter only ever replaces it with a
        /// non-null value.
        /// </summary>
        private MultiTPieceData _multiTPieceProperties;
        /// <summary>
        /// Each entry pairs a descendant ConnectionPort (Key) with its segment Control (Value), in
        /// segment order. EraseSegmentAt removes by the same index here, in the StackPanel and in
        /// _portsToIndoorUnits, so all three must stay in step.
        /// </summary>
        private List<System.Collections.DictionaryEntry> _portSegments;
        /* locally cached label element */
        private TextBlock                  _tbLabel;
        private const uint NUM_MAX_ALLOWED_INDOOR_UNITS = 10;

        #endregion Fields

        #region Properties

        /// <summary>
        /// Gets or sets the properties for the MultiTPiece.
        /// </summary>
        public MultiTPieceData MultiTPieceProperties
        {
            get { return _multiTPieceProperties; }
            set
            {
                // A null value keeps the current data and segments, but the change notification
                // below is still raised.
                if (value != null)
                {
                    this._multiTPieceProperties = value;
                    // If the segment panel is not yet found in the template, DrawSegments returns
                    // without drawing, and OnApplyTemplate draws the segments later.
                    this.DrawSegments();
                }

                RaiseUnitPropertiesChanged(this);
            }
        }

        public override bool IsLogicalElement
        {
            get { return true; }
        }

        public override ElementSharedData Data {
            get { return _multiTPieceProperties; }
        }

        #region ConnectionPorts

        public ConnectionPort PortIn { get; private set; }

        public override OutdoorUnitSeries Series
        {
            // The element accepts both the S and the Y series.
            get { return (OutdoorUnitSeries)OutdoorUnitSeries.S.Union((OutdoorUnitSeries.Y)); }
        }

        #endregion ConnectionPorts

        #region Method Properties

        public double SegmentWidth
        {
            get { return 10; }
        }

        public double SegmentHeight
        {
            get { return 14; }
        }

        #region Overrides from base class PlotElement

        public override bool CanHaveInstallationHeight
        {
            get { return true; }
        }

        public override double InstallationHeight
        {
            get
            {
                // NaN means no manual height was entered, so the height falls back to the data
                // default. MultiTPieceProperties must therefore be set.
                if (double.IsNaN(ManualInstallationHeight))
                {
                    return MultiTPieceProperties.DefaultInstallationHeight;
                }

                return ManualInstallationHeight;
            }
        }

        #endregion Overrides from base class PlotElement

        #region IMultiBranch

        public List<ConnectionPort> PortsToIndoorUnits
        {
            get { return _portsToIndoorUnits; }
        }

        /// <summary>
        /// Index i in this list is the port of the i-th segment, so it matches the StackPanel child
        /// order.
        /// </summary>
        protected List<ConnectionPort> _portsToIndoorUnits = new List<ConnectionPort>();

        public string LabelText {
            get { return Misaro.Properties.Resources.Abbreviation_MultiTPiece; }
        }

        public string CollapsedLabelText {
            get { return LabelText; }
        }

        #endregion IMultiBranch

        #endregion Method Properties

        #endregion Properties

        #region Constructors

        public PlotElementMultiTPiece(MultiTPieceData data)
        { this.MultiTPieceProperties = data; }

        public PlotElementMultiTPiece(MultiTPieceData data, CoolingCycle cycle)
            : base(cycle, true)
        { this.MultiTPieceProperties = data; }

        public PlotElementMultiTPiece(uint uid, MultiTPieceData data, CoolingCycle cycle)
            : base(uid, cycle, true)
        { this.MultiTPieceProperties = data; }

        #endregion Constructors

        #region Methods

        protected override void InitElementProperties()
        {
            HasEditableProperties = true;
            IsRotatable = true;
        }

        public override void InitElementComponents()
        {
            base.InitElementComponents();

            // The segment StackPanel that DrawSegments and AlignPorts look up is expected inside
            // this template.
            AddTemplate("PlotShapeMulti");

            // Ports
            this.PortIn = new ConnectionPort(++this._currentPortId, this, ConnectionType.ToAncestors)
            {
                Direction = Misaro.Media.Direction.Top
            };
            // PortIn is the only ToAncestors port; every segment port added later is
            // ToDescendants.
            this.RegisterPort(this.PortIn);
            // DrawSegment appends to this list, so it must exist before any segment is drawn.
            _portSegments = new List<System.Collections.DictionaryEntry>();
        }

        private void DrawSegments()
        {
            var iPortExistingNumber = _portsToIndoorUnits.Count;
            // The existing port count is compared with the required count to decide whether to
            // build, grow or shrink.
            var dPortNeededNumber = MultiTPieceProperties.NumPorts;

            var stackPanelSegments = Template.FindName("tplStackPanelSegments", this) as StackPanel;
            if (stackPanelSegments == null)
            {
                return;
            }

            // With no ports yet, every segment is built from index 0. The method then returns
            // before the forced layout and AlignPorts below, so alignment happens later in OnLoad.
            if (iPortExistingNumber == 0)
            {
                /* In Loaded state of ProjectFileData.FromFile(), the template is not
                 * available. So we recreate all ports. */
                for (int i = 0; i < MultiTPieceProperties.NumPorts; i++)
                {
                    DrawSegment(stackPanelSegments, i);
                }
                return;
            }
            else if (iPortExistingNumber != dPortNeededNumber)
            {
                if (dPortNeededNumber > iPortExistingNumber)
                {
                    // Growing appends only the missing indices. For example, 3 existing and 5
                    // needed draws indices 3 and 4.
                    for (var index = iPortExistingNumber; index < dPortNeededNumber; index++)
                    {
                        DrawSegment(stackPanelSegments, index);
                    }
                }
                else
                {
                    // Shrinking erases from the last index downward so that the indices still to
                    // be removed stay valid. For example, going from 5 to 3 erases index 4, then
                    // index 3.
                    for (var index = iPortExistingNumber - 1; index >= dPortNeededNumber; index--)
                    {
                        EraseSegmentAt(stackPanelSegments, index);
                    }
                }
            }

            /* Force measurements to immediately align the ports. Fixes alignment lag when
             * changing properties of MultiTPieces. */
            this.Measure(new Size(350, 50));
            // A fixed 350 × 50 layout pass makes ActualWidth and TranslatePoint current before
            // AlignPorts reads them.
            this.Arrange(new Rect(0, 0, 350, 50));
            this.UpdateLayout();
            AlignPorts();
        }

        private void DrawSegment(Panel panel, int pos)
        {
            // If the segment template resource is missing, nothing is added, and the port count
            // stays below NumPorts.
            var controlTemplate = Application.Current.Resources["PlotShapeMultiTPieceSegment"] as ControlTemplate;

            if (controlTemplate != null)
            {
                var control = new Control { Template = controlTemplate };
                panel.Children.Add(control);
                // Port ids come from the same counter used for PortIn, so each new port gets the
                // next id.
                var port = new ConnectionPort(++_currentPortId, this, ConnectionType.ToDescendants)
                {
                    PositionCanFloat = false,
                    Direction = Misaro.Media.Direction.Bottom,
                    InnerPosition = new System.Windows.Point(pos * 20, PortPanel.ActualHeight / 2)
                };
                this.RegisterPort(port);
                _portsToIndoorUnits.Add(port);
                PortPanel.Children.Add(port);
                _portSegments.Add(new System.Collections.DictionaryEntry(port, control));
            }
        }

        private void EraseSegmentAt(Panel panel, int pos)
        {
            // Out-of-range indices are ignored, so a mismatch between the lists never throws here.
            if (panel == null || _portsToIndoorUnits.Count <= pos || panel.Children.Count <= pos)
            {
                return;
            }

            // This relies on the StackPanel child at pos being the control of the port at the same
            // index.
            panel.Children.RemoveAt(pos);
            if (_portSegments.Count > pos)
            {
                _portSegments.RemoveAt(pos);
            }

            ConnectionPort port = _portsToIndoorUnits[pos];
            _portsToIndoorUnits.RemoveAt(pos);
            // The port is unregistered before it leaves PortPanel.
            UnregisterPort(port);
            if (PortPanel.Children.Contains(port))
            {
                PortPanel.Children.Remove(port);
            }
        }

        protected override void AlignPorts()
        {

            // PortPanel is only available once the template has been applied.
            if (PortPanel == null)
            {
                return;
            }

            var stackPanelSegments = Template.FindName("tplStackPanelSegments", this) as StackPanel;
            if (stackPanelSegments == null)
            {
                return;
            }

            bool useConnectionLoads = false;
            double dEstimatedSegmentsWidth;

            if (IsCollapsed)
            {
                // aligning HOT and indoor units in collapsed state
                double assemblyWidth = stackPanelSegments.ActualWidth;
                // Before layout the width is 0, and nothing is positioned.
                if (assemblyWidth == 0) {
                    return;
                }

                // PortIn is centred horizontally over the whole segment assembly.
                PortIn.InnerPosition = new System.Windows.Point(0.5 * assemblyWidth, 10);

                if (CollapsedWidth == 0) {
                    return;
                }

                // NOTE: We are aligning the ports around the collapsed width of the icon/shape, but the assembly
                // has a slightly larger width.
                // align indoor unit's ports (round the position value)
                int iSmoothingConnectionLoad = 0;
                int iNumberIndoorUnits = this.PortsToIndoorUnits.Count;
                double dAssemblyBorderOffset = 0.5 * (assemblyWidth - CollapsedWidth);
                // Worked example: an assembly width of 100, a CollapsedWidth of 80 and 3 ports
                // give an offset of 10 and a slice of 80/4 = 20, so the ports sit at x = 30, 50
                // and 70. The +1 leaves equal gaps at both ends.
                double dCollapsedWidthSlice = (CollapsedWidth) / (double)(iNumberIndoorUnits + 1); // we need +1 for the outdoor unit pipe

                for (int i = 0; i < this.PortsToIndoorUnits.Count; i++)
                {
                    ConnectionPort port = this.PortsToIndoorUnits[i];
                    port.InnerPosition = new System.Windows.Point(System.Math.Round(dAssemblyBorderOffset + ((i + 1) * dCollapsedWidthSlice)), 11);

                    // smooth for better readability
                    if (port.HasConnection)
                    {
                        // Only connected ports are staggered, getting 0, 4, 8, … in the order they
                        // appear; unconnected ports do not advance the counter.
                        port.AdditionalDistance = (4 * iSmoothingConnectionLoad);
                        ++iSmoothingConnectionLoad;
                    }
                }

                // for rearranging port's positions
                useConnectionLoads = true;

                // estimate width
                dEstimatedSegmentsWidth = this.CollapsedWidth;
            }
            else
            {
                // aligning HOT and indoor units in non-collapsed state
                double offset = 10;
                this.PortIn.InnerPosition = new System.Windows.Point(offset, 0);

                foreach (System.Collections.DictionaryEntry entry in this._portSegments)
                {
                    // Each port is placed under the horizontal centre of its segment, converted
                    // into PortPanel coordinates, at the bottom edge of PortPanel.
                    var control = (Control)entry.Value;
                    ((ConnectionPort)entry.Key).InnerPosition =
                        new System.Windows.Point(control.TranslatePoint(new Point(control.ActualWidth / 2, 0), PortPanel).X, PortPanel.ActualHeight);
                }

                // estimate width
                dEstimatedSegmentsWidth = 20 * this._portSegments.Count;
            }

            /* Gives invisible margin size to the panel to align connections based
             * on panel size. In the horizontal case we want to set the panel size according
             * to indoor units because the root connection will be combined with them */
            PortPanel.Measure(new Size(dEstimatedSegmentsWidth, 20));
            // The PortPanel size set here is what UpdateConnections uses to route the connections.
            PortPanel.Arrange(new Rect(new Size(dEstimatedSegmentsWidth, 20)));
            /* Aligns the connections based on panel size. */
            this.UpdateConnections(useConnectionLoads, false);
        }

        /// <summary>
        /// Screen label: transparent background, abbreviation only.
        /// </summary>
        private void DrawLabel()
        {
            if (_tbLabel != null)
            {
                _tbLabel.Background = Brushes.Transparent;
                _tbLabel.FontSize = 8;
                _tbLabel.Margin = new System.Windows.Thickness(1, 5, 0, 0);
                _tbLabel.Text = Misaro.Properties.Resources.Abbreviation_MultiTPiece;
            }
        }

        /// <summary>
        /// Print label: a white background and a smaller font, showing the abbreviation followed by
        /// the device name in parentheses.
        /// </summary>
        private void DrawLabelForPrint()
        {
            if (_tbLabel != null)
            {
                _tbLabel.Background = Brushes.White;
                _tbLabel.FontSize = 5;
                _tbLabel.Margin = new System.Windows.Thickness(1, 6.5, 0, 0);
                _tbLabel.Text = string.Format(" {0} ({1}) ",
                    Misaro.Properties.Resources.Abbreviation_MultiTPiece, this.MultiTPieceProperties.DeviceName);
            }
        }

        /// <seealso cref="Misaro.Plot.PlotElement.GetChildren"/>
        public override IEnumerable<PlotChild> GetChildren()
        {
            // Only descendant ports with a remote element are yielded; PortIn is never reported as
            // a child.
            foreach (ConnectionPort port in this._portsToIndoorUnits)
            {
                PlotElement child = port.RemoteElement;

                if (child != null)
                {
                    yield return new PlotChild(child, port.Connection);
                }
            }
        }

        /// <seealso cref="Misaro.Plot.PlotElement.OnRemoteElementChanged"/>
        public override void OnRemoteElementChanged(PlotElement pElmChanged)
        {
            /* Handle child changes. */
            base.OnRemoteElementChanged(pElmChanged);

            // The port found may be null, which UpdateDescendantsDataPanels ignores; the parent is
            // notified either way.
            this.OnBranchChanged(FindLocalPortForElement(pElmChanged));
        }

        /// <summary>
        /// Recalculates the changed branch and then passes the change up through PortIn, so every
        /// ancestor receives OnRemoteElementChanged in turn.
        /// </summary>
        private void OnBranchChanged(ConnectionPort port)
        {
            UpdateDescendantsDataPanels(port);
            /* inform parent that port's child branch has changed as well */
            if (this.PortIn.RemoteElement != null)
            {
                this.PortIn.RemoteElement.OnRemoteElementChanged(this);
            }
        }

        /// <summary>
        /// Recursively update all data panels of all descendant branches of this plot element.
        /// </summary>
        public override void UpdateDescendantsDataPanels()
        {
            // Iterates every registered port, including PortIn, but the overload only changes
            // pipes whose remote element is an indoor unit.
            foreach(ConnectionPort port in this.Ports)
                UpdateDescendantsDataPanels(port);
        }

        private void UpdateDescendantsDataPanels(ConnectionPort port)
        {
            // Ports that do not belong to this element are ignored.
            if (port == null || !this.Ports.Contains(port))
                return; // invalid port

            if (port.RemoteElement is PlotElementIndoorUnit)
            {
                // Pipe diameters for the connection are computed from the port by DiameterHelper.
                port.Connection.SetPipeValues(DiameterHelper.CalculateDiameters(port));
            }
        }

        #region Event Handlers

        public override void Rotate(double angle)
        {
            base.Rotate(angle);

            var unitDesc = Template.FindName("tplTextBlockLabel", this) as System.Windows.Controls.TextBlock;
            if (unitDesc != null)
            {
                // At 180 degrees the label gets a 180-degree turn about its centre; every other
                // angle resets its turn to 0.
                System.Windows.Media.RotateTransform rt = new System.Windows.Media.RotateTransform(RotationAngle == 180 ? 180 : 0, unitDesc.ActualWidth / 2, unitDesc.ActualHeight / 2);
                unitDesc.LayoutTransform = rt;
            }
        }

        /// <summary>
        /// The referring HOT must be connected to a PlotElementIndoorUnit.
        /// </summary>
        public override bool CanConnect(ConnectionPort portLocal, ConnectionPort portRemote)
        {
            // For the inbound port, external connectors, outdoor units and T-pieces decide for
            // themselves through their own CanConnect. Any other element is refused without a
            // message.
            if (portLocal == this.PortIn)
            {
                var elem = portRemote.ParentElement;

                if (elem is PlotElementExternalConnector)
                {
                    return portRemote.ParentElement.CanConnect(portRemote, portLocal);
                }
                else if (elem is PlotElementOutdoorUnit)
                {
                    return portRemote.ParentElement.CanConnect(portRemote, portLocal);
                }
                else if (elem is PlotElementTPiece)
                {
                    return portRemote.ParentElement.CanConnect(portRemote, portLocal);
                }
                else if (elem is PlotElementExternalSubConnector subConnector)
                {
                    // For a sub-connector, the check is repeated against the port it links to; if
                    // it has no linked port, the connection is refused.
                    return subConnector.RemotePortOnRemoteSubConnectorElement != null &&
                        CanConnect(portLocal, subConnector.RemotePortOnRemoteSubConnectorElement);
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // Descendant ports accept only indoor units, and the indoor unit decides. Anything
                // else shows a pointer warning and is refused.
                PlotElementIndoorUnit indoorUnitHotRef = portRemote.ParentElement as PlotElementIndoorUnit;
                if (indoorUnitHotRef != null)
                {
                    return indoorUnitHotRef.CanGenerallyConnectTo(this);
                }
                else
                {
                    PointerMessage.SetMessage(Misaro.Properties.Resources.Warning_OnlyIndoorUnitsCanConnectToMultiBranch, Misaro.Properties.Resources.Title_CannotConnectPipe);
                    return false;
                }
            }
        }

        public override PlotElement GetParentElement(List<PlotElement> initiatorElements)
        {
            // The parent is whatever is connected to PortIn, or null if PortIn is missing or
            // unconnected.
            return PortIn?.RemoteElement;
        }

        public IEnumerable<ConnectionPort> GetPortsToDescendants()
        {
            return PortsToIndoorUnits;
        }

        public ConnectionPort GetPortToParent()
        {
            return PortIn;
        }
        #endregion

        public override bool IsValidBranch()
        {
            /* The MultiTPiece needs to be connected to at least one IndoorUnit. */
            uint numConnections = 0;
            uint sumCapacityCodeConnections = 0;
            foreach (ConnectionPort port in this.Ports)
            {
                // Only descendant ports connected to indoor units count. For example, units with
                // capacity codes 25, 25 and 40 sum to 90, which is then compared with MaxCapacity.
                if (port.PortType == ConnectionType.ToDescendants  && port.HasConnection && port.RemoteElement is PlotElementIndoorUnit)
                {
                    numConnections++;
                    sumCapacityCodeConnections = sumCapacityCodeConnections + port.RemoteElement.GetBranchLoad().TotalCapacityCode;
                }
            }
            // A branch with no connected indoor unit is traced as an error and is invalid.
            if (numConnections == 0)
            {
                Tracer.AddMessage(Misaro.Properties.Resources.Error_MultiTPieceWithoutIndoorUnit, TracingCategories.Error);
                return false;
            }

            var multiTPieceData = MultiTPieceProperties;
            if (multiTPieceData == null)
            {
                // Missing data makes the branch invalid without a traced message.
                return false;
            }

            if (sumCapacityCodeConnections > multiTPieceData.MaxCapacity)
            {
                // The error names the floor so the offending element can be located.
                Tracer.AddMessage($"{Misaro.Properties.Resources.Error_MultiTPieceMaxCapacityIndoorUnits} ({Misaro.Properties.Resources.Translation_Floor} \"{this.ParentFloor.FloorName}\")", TracingCategories.Error);
                return false;
            }

            return true;
        }

        protected override void GetBranchLoadOverride(CalculationData totalLoad)
        {
            // add base element
            if (totalLoad.PlotElements.Contains(this))
                return;

            totalLoad.PlotElements.Add(this);

            // get the longest way over indoor units
            List<IPipe> longestBranch = new List<IPipe>();
            totalLoad.LongestBranch.Clear();
            foreach (ConnectionPort item in this.Ports)
            {
                if (item.PortType == ConnectionType.ToDescendants && item.HasConnection)
                {
                    // The shared LongestBranch is cleared before each child, so after the child's
                    // load it holds only that child's path.
                    totalLoad.LongestBranch.Clear();

                    PlotElement child = item.RemoteElement;

                    if (child is PlotElementIndoorUnit)
                    {
                        // Only indoor units add their loads, but the pipe of any connected port is
                        // still added below.
                        child.GetBranchLoad(totalLoad);
                    }

                    if (item.Connection != null)
                    {
                        totalLoad.AddPipe(item.Connection);

                        // is it the longest branch so far?
                        if ((totalLoad.LongestBranchPipeLength + item.Connection.Length) > longestBranch.Sum(pipe => pipe.Length))
                        {
                            // ToList takes a snapshot, because the shared LongestBranch is cleared
                            // on the next iteration.
                            longestBranch = totalLoad.LongestBranch.ToList();
                            longestBranch.Add(item.Connection);
                        }
                    }
                }
            }
            totalLoad.LongestBranch.Clear();
            // The winning path is written back; with no connected descendant ports, LongestBranch
            // ends up empty.
            foreach (var item in longestBranch) totalLoad.AddToLongestBranch(item);
        }

        protected override void UpdatePrintStyle()
        {
            base.UpdatePrintStyle();

            /* Show print style for port segments. */
            if (_portSegments != null)
            {
                foreach(System.Collections.DictionaryEntry entry in _portSegments)
                {
                    Control control = entry.Value as Control;
                    if (control != null)
                    {
                        Canvas canvasDefault = control.Template.FindName("tplDefault", control) as Canvas;
                        Canvas canvasPrint = control.Template.FindName("tplPrint", control) as Canvas;

                        if (canvasDefault != null && canvasPrint != null)
                        {
                            /* In print mode show print style. Else normal style. */
                            if (this._printStyleEnabled)
                            {
                                // In print mode the default canvas is hidden; in screen mode the
                                // print canvas is collapsed.
                                canvasDefault.Visibility = Visibility.Hidden;
                                canvasPrint.Visibility = Visibility.Visible;
                            } else {
                                canvasDefault.Visibility = Visibility.Visible;
                                canvasPrint.Visibility = System.Windows.Visibility.Collapsed;
                            }
                        }
                    }
                }
            }

            /* Show print style for main shape */
            if (this.Template != null)
            {
                var rectTopBorder = Template.FindName("tplRectangleTopBorder", this) as System.Windows.Shapes.Rectangle;
                if (rectTopBorder != null) {
                    // The top border and the default top line are hidden in print, and the print
                    // top line is shown instead.
                    rectTopBorder.Visibility = this._printStyleEnabled ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
                }

                var shapeTopLineDefault = Template.FindName("tplShapeTopLineDefault", this) as System.Windows.Shapes.Shape;
                if (shapeTopLineDefault != null) {
                    shapeTopLineDefault.Visibility = this._printStyleEnabled ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
                }

                var shapeTopLinePrint = Template.FindName("tplShapeTopLinePrint", this) as System.Windows.Shapes.Shape;
                if (shapeTopLinePrint != null) {
                    shapeTopLinePrint.Visibility = this._printStyleEnabled ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                }

                if (this._printStyleEnabled)
                {
                    /* We can't use different templates because of lost ConnectionPort,
                       so visibility of labels in template is toggled. */
                    DrawLabelForPrint();
                }
                else
                {
                    DrawLabel();
                }
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (PortPanel != null)
            {
                // PortIn joins PortPanel here; segments are then built now that the segment panel
                // exists.
                PortPanel.Children.Add(PortIn);
                DrawSegments();
            }
            // The label is cached in _tbLabel for later use by DrawLabel and DrawLabelForPrint.
            if ((_tbLabel = (Template.FindName("tplTextBlockLabel", this) as System.Windows.Controls.TextBlock)) != null) {
                DrawLabel();
            }
        }

        protected override void OnLoad()
        {
            base.OnLoad();
            if (PortPanel != null)
            {
                // Uses the same placement as the expanded branch of AlignPorts, then AlignPorts
                // applies the mode-specific layout.
                PortIn.InnerPosition = new System.Windows.Point(10, 0);
                if (Template.FindName("tplStackPanelSegments", this) is StackPanel)
                {
                    foreach (System.Collections.DictionaryEntry entry in this._portSegments)
                    {
                        var control = (Control)entry.Value;
                        ((ConnectionPort)entry.Key).InnerPosition =
                            new System.Windows.Point(control.TranslatePoint(new Point(control.ActualWidth / 2, 0), PortPanel).X, PortPanel.ActualHeight);
                    }
                }
                AlignPorts();
            }
        }

        protected override void OnToolTip()
        {
            KPToolTip toolTip = new KPToolTip();
            // The branch load is recomputed every time the tooltip is built.
            CalculationData loads = this.GetBranchLoad();

            toolTip.Headline = Misaro.Properties.Resources.Translation_MultiTPiece;

            // Optional rows appear only when the value is not NaN. The format "0.##" shows at most
            // two decimals, so 12.345 becomes "12.35".
            string totalCoolingCapacityCorrectedRow = !double.IsNaN(loads.TotalCoolingCapacityCorrected) ?
                $"\n{Misaro.Properties.Resources.Translation_CoolingCapacityCorrected}:\t{loads.TotalCoolingCapacityCorrected.ToString("0.##")} {Misaro.Properties.Resources.Unit_KW}" : "";

            string totalCoolingSensibleCapacityRow = !double.IsNaN(loads.TotalCoolingSensibleCapacity) ?
                $"\n{Misaro.Properties.Resources.Translation_CoolingSensibleCapacity}:\t{loads.TotalCoolingSensibleCapacity.ToString("0.##")} {Misaro.Properties.Resources.Unit_KW}" : "";

            string totalHeatingCapacityCorrectedRow = !double.IsNaN(loads.TotalHeatingCapacityCorrected) ?
                $"\n{Misaro.Properties.Resources.Translation_HeatingCapacityCorrected}:\t{loads.TotalHeatingCapacityCorrected.ToString("0.##")} {Misaro.Properties.Resources.Unit_KW}" : "";

            string body =
                $"{Misaro.Properties.Resources.Translation_Model}:\t\t{MultiTPieceProperties.DeviceName} \n" +
                $"{Misaro.Properties.Resources.Translation_Ports}:\t\t{_portSegments.Count} \n" +
                $"\n" +
                $"{Misaro.Properties.Resources.Translation_AggregateCapacity}: \n" +
                $"{Misaro.Properties.Resources.Translation_CapacityCode}: \t\tP {loads.TotalCapacityCode} \n" +
                $"{Misaro.Properties.Resources.Translation_Capacity}: \t\t{loads.TotalCoolingCapacity.ToString("0.##")} {Misaro.Properties.Resources.Unit_KW}{totalCoolingCapacityCorrectedRow}{totalCoolingSensibleCapacityRow}\n" +
                $"{Misaro.Properties.Resources.Translation_HeatingCapacity}: \t\t{loads.TotalHeatingCapacity.ToString("0.##")} {Misaro.Properties.Resources.Unit_KW}{totalHeatingCapacityCorrectedRow}";

            toolTip.Body = body;
            this.ToolTip = toolTip;
        }

        public override PlotElement CloneAtPoint(System.Windows.Point p)
        {
            // The copy is built from this element's data and cycle at this element's X and Y, then
            // given the same rotation.
            PlotElementMultiTPiece copy = new PlotElementMultiTPiece(this.MultiTPieceProperties, this.Cycle) { X = this.X, Y = this.Y };
            copy.Rotate(this.RotationAngle);
            return copy;
        }

        protected override void PortDisconnected(object sender, ConnectionPortEventArgs e)
        {
            base.PortDisconnected(sender, e);
            // Only descendant port changes trigger a branch update; disconnecting PortIn does not.
            if (e.Port.PortType == ConnectionType.ToDescendants)
                this.OnBranchChanged(e.Port);
        }

        protected override void PortConnected(object sender, ConnectionPortEventArgs e)
        {
            base.PortConnected(sender, e);
            if (e.Port.PortType == ConnectionType.ToDescendants)
                this.OnBranchChanged(e.Port);
        }

        #endregion Methods

    }
}
