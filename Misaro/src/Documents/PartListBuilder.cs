/*
 * Builds a parts list (bill of materials) for a set of cooling cycles, either as a formatted WPF
 * FlowDocument for display or as a CsvDocument for export. Create and CreateCsv first store the
 * cycles and option flags in static fields. CreateEntries then reads those fields, walks each
 * cycle's outdoor unit branch, remote controls, accessories and pipes, and feeds every item into
 * the shared PartListItemData store. At the end it renders each product category in a fixed order
 * through the matching AppendParts overload. Because _cycles and Options are static and shared,
 * each call overwrites the state of the previous one, and two builds must not run at the same
 * time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Misaro.Core;
using Misaro.Data;
using Misaro.Documents;
using Misaro.Hvrf;
using Misaro.Plot;
using Misaro.Properties;
using Misaro.Tracing;

namespace Misaro.Documents
{
    /// <summary>
    /// All members are static, so the class keeps no per-instance state and every build goes
    /// through the static fields below.
    /// </summary>
    internal class PartListBuilder
    {
        /// <summary>
        /// Material number given to entries that have none. AppendParts greys these out in the
        /// table, and the OnlyItemWithSap filter drops them because it needs a six-character
        /// number.
        /// </summary>
        public const string NoSap = "";
        /// <summary>
        /// Set by Create and CreateCsv just before CreateEntries reads it. It stays pointing at the
        /// last cycles passed in after the build returns.
        /// </summary>
        private static CoolingCycle[] _cycles;
        /// <summary>
        /// Grey used both for the sub-headline note and for empty material-number cells in the
        /// tables.
        /// </summary>
        private static readonly Brush BrushDisabled = new SolidColorBrush(Color.FromRgb(150, 150, 150));
        private static readonly Brush BrushEnabled = Brushes.Black;
        private static readonly Brush BrushHeaderForeground = Brushes.White;
        /// <summary>
        /// Also used as the table background and the note border. With CellSpacing 1 around white
        /// cells, it shows as thin grid lines.
        /// </summary>
        private static readonly Brush BrushHeaderBackground = new SolidColorBrush
        {
            Color = Color.FromRgb(222, 218, 212)
        };

        /// <summary>
        /// Leaves out OnlyItemWithSap, so a default list also shows entries without a material
        /// number. The expression builds the flag combination again on every read.
        /// </summary>
        public static PartListCreateOptions DefaultOptions => PartListCreateOptions.Categories |
                                                              PartListCreateOptions.Headlines |
                                                              PartListCreateOptions.Units |
                                                              PartListCreateOptions.LongNames |
                                                              PartListCreateOptions.AdditionalLiquidAmount |
                                                              PartListCreateOptions.AdditionalMaterial |
                                                              PartListCreateOptions.Notes |
                                                              PartListCreateOptions.ColumnHeaders |
                                                              PartListCreateOptions.ScaleUnits |
                                                              PartListCreateOptions.Tpieces |
                                                              PartListCreateOptions.WaterAmount;

        /// <summary>
        /// Read by CreateEntries and both AppendParts overloads during a build. Each Create or
        /// CreateCsv call replaces it.
        /// </summary>
        public static PartListCreateOptions Options { get; set; }

        /// <summary>
        /// Same as the three-argument overload with createControls true, so an invalid plan gets
        /// the "show errors" button.
        /// </summary>
        public static FlowDocument Create(CoolingCycle[] cycles, PartListCreateOptions options)
        {
            return Create(cycles, options, true);
        }

        /// <summary>
        /// Validates every cycle while collecting their printable notes, then adds the headline,
        /// the notes or the "cannot be created" warning, and finally the parts list itself. Both
        /// branches call CreateEntries, so the list is built even when validation fails; only the
        /// text above it differs. Pass createControls false to leave out the Button, the only
        /// interactive element in the document.
        /// </summary>
        public static FlowDocument Create(CoolingCycle[] cycles, PartListCreateOptions options, bool createControls)
        {
            // Must be set before CreateEntries runs, because CreateEntries takes its cycles and
            // flags only from these static fields.
            _cycles = cycles;
            Options = options;

            var outputDoc = new FlowDocument
            {
                FontFamily = new FontFamily("Arial"),
                FontSize = 10
            };
            // Headline
            var headline = new Paragraph(new Run(cycles.Length == 1
                    ? string.Format(Resources.Note_PartListWithAllElementsOfCycle, cycles[0].Name)
                    : Resources.Note_PartListWithAllElements))
            {
                Padding = new Thickness(4, 3, 4, 0),
                Margin = new Thickness(),
                FontSize = 12,
                Foreground = Brushes.Black
            };
            // With exactly one cycle the headline includes that cycle's name. With zero or several
            // cycles it uses the general text.
            outputDoc.Blocks.Add(headline);

            // Note 
            var subHeadline = new Paragraph(new Run(Resources.Note_OnlyCorrectlyConnectedElements))
            {
                Padding = new Thickness(4, 3, 4, 0),
                Margin = new Thickness(),
                FontSize = 9,
                Foreground = BrushDisabled
            };
            outputDoc.Blocks.Add(subHeadline);

            // check all cycles and create part list
            var notes = new List<string>();
            // Starts true and is ANDed with each cycle's result. One invalid cycle makes the whole
            // plan invalid, and a null IsValidCycle counts as invalid. An empty cycle array leaves
            // it true.
            var valid = true;
            PlanValidator.SuspendValidation = true; // prevent from multiple validation and improve speed
            var oldTracingEnabled = Tracer.TracingEnabled;
            // Tracing is forced on so that messages raised during validation are recorded whatever
            // the user's setting. The previous setting is put back after the loop.
            Tracer.TracingEnabled = true;
            foreach (var cc in _cycles)
            {
                // Recomputes the cycle's validation state so that IsValidCycle, read on the next
                // line, reflects the current plan.
                cc.UpdateValidation();
                valid &= cc.IsValidCycle?.IsEasyValid ?? false;
                var cycle = Tracer.GetMessagesByCategory(TracingCategories.PrintableNote, true,
                    null); // messages can be created while validation, so collect after the creation
                // An empty string means the cycle produced no printable notes. Each non-empty
                // block is stored with a trailing newline so that blocks join line by line.
                if (cycle != string.Empty)
                {
                    notes.Add($"{cycle}\n");
                }
            }

            Tracer.TracingEnabled = oldTracingEnabled;
            // Set back to false without regard to its value before this method ran.
            PlanValidator.SuspendValidation = false;
            if (valid)
            {
                // Distinct drops note blocks that are exactly equal. For example, two cycles both
                // producing "N\n" and a third producing "M\n" join as "N\nM\n".
                var noteString = string.Concat(notes.Distinct().ToArray());
                if (noteString != string.Empty)
                {
                    // Removes the final newline left by the last block, so "N\nM\n" becomes "N\nM"
                    // and no empty line trails the red note.
                    noteString = noteString.Remove(noteString.Length - 1);
                    var subHeadline2 = new Paragraph(new Run(noteString))
                    {
                        Padding = new Thickness(4, 3, 4, 0),
                        Margin = new Thickness(),
                        FontSize = 10,
                        Foreground = Brushes.DarkRed
                    };
                    outputDoc.Blocks.Add(subHeadline2);
                }

                // Notes are shown only for a valid plan. An invalid plan shows the warning
                // instead.
                CreateEntries(outputDoc);
            }
            else
            {
                // not validate
                var cannotCreate = new Paragraph(new Run(Resources.Note_PartListCannotBeCreated))
                {
                    Padding = new Thickness(4, 8, 4, 0),
                    Margin = new Thickness(),
                    Foreground = Brushes.Maroon,
                    FontSize = 11
                };
                outputDoc.Blocks.Add(cannotCreate);

                // The button opens the validation dialog through btnValidation_Click.
                if (createControls)
                {
                    var button = new Button
                    {
                        Content = Resources.Button_ShowErrors,
                        Padding = new Thickness(5),
                        Margin = new Thickness(0, 10, 0, 0),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Height = 23
                    };
                    button.Click += btnValidation_Click;
                    outputDoc.Blocks.Add(new BlockUIContainer(button));
                }

                // The parts list is still appended below the warning, built from the same data as
                // in the valid case.
                CreateEntries(outputDoc);
            }

            return outputDoc;
        }

        /// <summary>
        /// Unlike Create, this runs no validation and adds no headline of its own. Any title rows
        /// come from CreateEntries when the Headlines flag is set.
        /// </summary>
        public static CsvDocument CreateCsv(CoolingCycle[] cycles, PartListCreateOptions options)
        {
            Options = options;
            _cycles = cycles;

            var outputDoc = new CsvDocument();
            CreateEntries(outputDoc);
            return outputDoc;
        }

        public static CsvDocument CreateCsvForCrmExport(CoolingCycle[] cycles)
        {
            _cycles = cycles;

            var outputDoc = new CsvDocument();
            return outputDoc;
        }

        /// <summary>
        /// Collects every part of all cycles in _cycles into PartListItemData, then writes the
        /// result into outputDocument. The concrete type picks the output: FlowDocument gets tables
        /// and note blocks, and CsvDocument gets rows. For any other type, items are collected but
        /// nothing is written. Joint-adapter and reducer counts, the pipe list and the pipe-length
        /// tables are rebuilt for each cycle. The additional refrigerant amount and the global
        /// control items are gathered across the whole build. GetParts returns a SortedList keyed
        /// by name, so each category holds one entry per name.
        /// </summary>
        private static void CreateEntries(object outputDocument)
        {
            // Called before any AddItem so that this build starts from the store's reset state
            // rather than adding to items from an earlier build.
            PartListItemData.Reset();
            // Summed over all cycles and shown once at the end. Cycles that return NaN are left
            // out of the sum.
            double additionalLiquidAmount = 0;
            var pm = PlanManager.Instance;
            foreach (var cycle in _cycles)
            {
                uint numberOfJointAdapters = 0;
                uint numberOfReducers = 0;
                var pipes = new List<IPipe>(); // list of pipes used in the cycle

                // outdoor units
                var outdoorElement = cycle.OutdoorUnit;
                // Without an outdoor unit whose output port is connected, the whole branch load is
                // skipped for this cycle. Its units, T-pieces and pipes are not listed, so no
                // pipe, insulation or bus cable entries follow. Remote controls, element
                // accessories and boosters of the cycle are still processed below.
                if (outdoorElement != null && outdoorElement.PortOut.HasConnection)
                {
                    // outdoor Unit
                    var outdoorUnit = outdoorElement.UnitProperties;
                    var name = outdoorUnit.FullName;
                    // With LongNames the names of the combined base units are appended. For
                    // example, a unit "OU" with base units "B1" and "B2" is listed as "OU ( B1, B2
                    // )".
                    if (Options.HasFlag(PartListCreateOptions.LongNames) && outdoorUnit.BaseUnits.Count > 0)
                    {
                        name += " ( ";
                        for (var i = 0; i < outdoorUnit.BaseUnits.Count; i++)
                        {
                            name += i == 0 ? outdoorUnit.BaseUnits[i].FullName : ", " + outdoorUnit.BaseUnits[i].FullName;
                        }

                        name += " )";
                    }

                    PartListItemData.AddItem(ProductCategories.OutdoorUnits, name, ((IExportable)outdoorUnit).Sap);
                    // The twinning kit is listed under outdoor units with no material number.
                    if (outdoorUnit.HasTwinningKit)
                    {
                        PartListItemData.AddItem(ProductCategories.OutdoorUnits,
                            $"{Resources.Translation_TwinningKit} {outdoorUnit.TwinningKit}", NoSap);
                    }

                    if (outdoorElement != null)
                    {
                        // Each unit accessory carries a list of product tuples, and each tuple
                        // adds one piece of its first item.
                        foreach (var list in from a in outdoorElement.UnitAccessories select a.Products)
                        {
                            foreach (var tuple in list)
                            {
                                PartListItemData.AddItem(ProductCategories.OutdoorUnitAccessories,
                                    tuple.Item1.ProductName, tuple.Item1.Sap, 1);
                            }
                        }
                    }

                    // load
                    var load = outdoorElement.GetBranchLoad();
                    // Walks every plot element of the outdoor unit's branch load. The type checks
                    // form one if/else chain, so each element is counted under the first type it
                    // matches.
                    foreach (var element in load.PlotElements)
                    {
                        // t-pieces
                        if (element is PlotElementExternalConnector connector)
                        {
                            // A connector whose output leads straight into a PlotElementTPiece is
                            // not turned into T-pieces here. That T-piece element is handled by
                            // the PlotElementTPiece branch below instead.
                            if (!(connector.PortOut.RemoteElement is PlotElementTPiece))
                            {
                                var tPieceSet = connector.GetAsTPieces();
                                if (!tPieceSet.IsEmpty)
                                {
                                    var conLoad = connector.GetBranchLoad();
                                    // The name comes either from the third-party text or from the
                                    // outdoor series together with the total capacity code of the
                                    // load behind this connector.
                                    var productName = TPieceSharedData.IsThirdParty
                                        ? Resources.Translation_ThirdPartyTPiece
                                        : TPieceSharedData.GetTPieceNameFromCapacityCode(outdoorElement.Series,
                                            conLoad.TotalCapacityCode);
                                    // With LongNames there are two distinct entries, liquid and
                                    // gas, each tagged with its ordered diameters and the floor of
                                    // the junction, but without a material number. Otherwise the
                                    // same name and material number are added twice, one for each
                                    // of the liquid and gas pieces.
                                    if (Options.HasFlag(PartListCreateOptions.LongNames))
                                    {
                                        PartListItemData.AddItem(ProductCategories.TPieces,
                                            $"{productName} ({tPieceSet.TPieceLiquid.DiametersToOrderedString()}), ({Resources.Translation_FloorJunction} {Resources.Translation_Floor} \"{element.ParentFloor.FloorName}\")",
                                            NoSap);
                                        PartListItemData.AddItem(ProductCategories.TPieces,
                                            $"{productName} ({tPieceSet.TPieceGas.DiametersToOrderedString()}), ({Resources.Translation_FloorJunction} {Resources.Translation_Floor} \"{element.ParentFloor.FloorName}\")",
                                            NoSap);
                                    }
                                    else
                                    {
                                        PartListItemData.AddItem(ProductCategories.TPieces, productName,
                                            tPieceSet.Data.Sap);
                                        PartListItemData.AddItem(ProductCategories.TPieces, productName,
                                            tPieceSet.Data.Sap);
                                    }
                                }
                            }
                        }

                        // indoor units
                        else if (element is PlotElementIndoorUnit iDunit)
                        {
                            // The indoor unit itself is listed first, followed by its adapted unit
                            // when one is set.
                            var indoorUnit = iDunit.UnitProperties;
                            PartListItemData.AddItem(ProductCategories.IndoorUnits, indoorUnit.FullName,
                                ((IExportable)indoorUnit).Sap);
                            if (iDunit.AdaptedUnit != null)
                            {
                                PartListItemData.AddItem(ProductCategories.IndoorUnits, iDunit.AdaptedUnit.FullName,
                                    ((IExportable)iDunit.AdaptedUnit).Sap);
                            }

                            // Only an indoor unit with its own remote control that has data adds
                            // that control under device remote controls.
                            if (iDunit.HasOwnRC() && iDunit.RC.HasData())
                            {
                                var item = iDunit.RC.RCData;

                                // add RC
                                PartListItemData.AddItem(ProductCategories.DeviceRCs, item.RCName,
                                    ((IExportable)iDunit.RC.RCData).Sap);

                                // add special RC
                                if (iDunit.AdaptedUnit != null && !item.Bus)
                                {
                                    // With an adapted unit and a remote control that is not a bus
                                    // type, the fixed interface "MAC-397IF-E" is added as well,
                                    // without a material number.
                                    PartListItemData.AddItem(ProductCategories.DeviceRCs, "MAC-397IF-E", NoSap);
                                }
                            }
                        }

                        // t-pieces
                        else if (element is PlotElementTPiece tPiece)
                        {
                            // Each T-piece element yields a liquid piece and a gas piece. A piece
                            // without UnitData is listed with the empty material number.
                            var tPieceSet = tPiece.GetTPieces();
                            if (!tPieceSet.IsEmpty)
                            {
                                var idLiq = tPieceSet.TPieceLiquid.UnitData != null
                                    ? tPieceSet.TPieceLiquid.UnitData.Sap
                                    : NoSap;
                                var idGas = tPieceSet.TPieceGas.UnitData != null
                                    ? tPieceSet.TPieceGas.UnitData.Sap
                                    : NoSap;
                                // LongNames appends the ordered diameters to each product name, so
                                // pieces that differ only by size get separate entries.
                                if (Options.HasFlag(PartListCreateOptions.LongNames))
                                {
                                    PartListItemData.AddItem(ProductCategories.TPieces,
                                        $"{tPieceSet.TPieceLiquid.ProductName} ({tPieceSet.TPieceLiquid.DiametersToOrderedString()})",
                                        idLiq);
                                    PartListItemData.AddItem(ProductCategories.TPieces,
                                        $"{tPieceSet.TPieceGas.ProductName} ({tPieceSet.TPieceGas.DiametersToOrderedString()})",
                                        idGas);
                                }
                                else
                                {
                                    PartListItemData.AddItem(ProductCategories.TPieces, tPieceSet.TPieceLiquid.ProductName,
                                        idLiq);
                                    PartListItemData.AddItem(ProductCategories.TPieces, tPieceSet.TPieceGas.ProductName,
                                        idGas);
                                }
                            }
                        }

                        // multi-t-pieces
                        else if (element is PlotElementMultiTPiece tPieceMulti)
                        {
                            // Multi T-pieces are listed by device name only, with no diameter
                            // detail.
                            PartListItemData.AddItem(ProductCategories.MultiTPieces,
                                tPieceMulti.MultiTPieceProperties.DeviceName,
                                ((IExportable)tPieceMulti.MultiTPieceProperties).Sap);
                        }

                        // BC-controller
                        else if (element is PlotElementBC bc)
                        {
                            // Besides the controller itself, each BC adds its joint adapters and
                            // reducers to this cycle's counters. These are listed as BC parts
                            // after the remote controls.
                            PartListItemData.AddItem(ProductCategories.BCs, bc.BCProperties.DeviceName,
                                ((IExportable)bc.BCProperties).Sap);
                            numberOfJointAdapters += bc.GetNumJoinAdapters();
                            numberOfReducers += bc.GetNumReducers();
                        }

                        // Branch box
                        else if (element is PlotElementBranchBox bb)
                        {
                            PartListItemData.AddItem(ProductCategories.BranchBoxes, bb.BranchBoxProperties.DeviceName,
                                ((IExportable)bb.BranchBoxProperties).Sap);
                        }
                    }

                    // pipes of the load, including dependant connections
                    foreach (var pipe in load.Pipes.Where(p => !pipes.Contains(p)))
                    {
                        // The Where filter is evaluated lazily on each step. A pipe already added
                        // as a dependant of an earlier connector is therefore skipped when
                        // load.Pipes reaches it, and every pipe enters the list once.
                        pipes.Add(pipe);
                        if (pipe is PlotConnector plotConnector)
                        {
                            // A dependant connection is a tuple whose third item is the dependent
                            // pipe. It is added only if not listed yet.
                            foreach (var dependant in plotConnector.DependantConnections.Where(p => !pipes.Contains(p.Item3)))
                            {
                                pipes.Add(dependant.Item3);
                            }
                        }
                    }
                }

                // remote controls of the cycle
                foreach (var rcElement in cycle.PlotElements.OfType<PlotElementRC>())
                {
                    // Remote controls placed in the cycle are listed as system remote controls.
                    // Their power unit is marked as optional in the name, and any expansion
                    // controllers go under miscellaneous options.
                    PartListItemData.AddItem(ProductCategories.SystemRCs, rcElement.RCProperties.RCName,
                        ((IExportable)rcElement.RCProperties).Sap);
                    var rcPowerUnit = rcElement.PowerUnit;
                    if (rcPowerUnit != null && rcPowerUnit.Data != null)
                    {
                        PartListItemData.AddItem(ProductCategories.OptionsMisc,
                            $"{rcPowerUnit.Data.ProductName} ({Resources.Translation_optional})", rcPowerUnit.Data.Sap);
                    }

                    foreach (var controllerData in rcElement.ExpansionControllers.Select(expansionController => expansionController.Data))
                    {
                        PartListItemData.AddItem(ProductCategories.OptionsMisc, controllerData.ProductName,
                            controllerData.Sap);
                    }
                }

                // further BC stuff      
                if (numberOfJointAdapters > 0)
                {
                    // The singular or plural label is chosen by the count, with the default
                    // adapter name in brackets. For example, 3 adapters give the plural label and
                    // a quantity of 3.
                    var name =
                        $"{(numberOfJointAdapters == 1 ? Resources.Translation_JointAdapter : Resources.Translation_JointAdapters)} ({UnitDataProvider.GetBCJointAdapterDefaultName()})";
                    PartListItemData.AddItem(ProductCategories.BCParts, name, NoSap,
                        Convert.ToDouble(numberOfJointAdapters));
                }

                if (numberOfReducers > 0)
                {
                    // Reducers follow the same rule: one gives the singular label, more give the
                    // plural, and the count is the quantity.
                    var name2 = numberOfReducers == 1
                        ? Resources.Translation_Reducer
                        : Resources.Translation_Reducers;
                    PartListItemData.AddItem(ProductCategories.BCParts, name2, NoSap,
                        Convert.ToDouble(numberOfReducers));
                }

                // pc / plc / eid / pin codes
                foreach (var element in cycle.PlotElements)
                {
                    // Covers every plot element of the cycle, not only those in the outdoor unit's
                    // load, and adds the accessories held in each element's data.
                    var data = element.Data;
                    if (data != null)
                    {
                        // Null for elements that are not indoor units. Those keep all their
                        // accessories.
                        var unit = element as PlotElementIndoorUnit;
                        foreach (var acc in data.AccessoryItems)
                        {
                            if (unit != null)
                            {
                                // An indoor unit whose own remote control needs a receiver drops
                                // "SLP-2FA" and "PLP-6EA". Every other indoor unit, including one
                                // without its own control, drops the "SLP-2FALM" and "PLP-6EALM"
                                // variants instead.
                                if (unit.HasOwnRC() && unit.RC.RequiresReceiver)
                                {
                                    // remove additional accessories which are needed (APP-110 system RC requires PLP-6EA / PLP-6EALM and SPLP-2FA if MAC-397IF-E)
                                    if (acc.ProductName == "SLP-2FA")
                                    {
                                        continue;
                                    }

                                    if (acc.ProductName == "PLP-6EA")
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    if (acc.ProductName == "SLP-2FALM" || acc.ProductName == "PLP-6EALM")
                                    {
                                        continue;
                                    }
                                }
                            }

                            // The category comes from the accessory data itself, so these items
                            // can land in any category, and each adds one piece.
                            PartListItemData.AddItem(acc.ProductCategory, acc.ProductName, acc.Sap, 1);
                        }

                        if (unit != null)
                        {
                            // Accessories attached to the indoor unit element are listed under
                            // indoor unit accessories, one piece per product tuple.
                            foreach (var list in from a in unit.UnitAccessories select a.Products)
                            {
                                foreach (var tuple in list)
                                {
                                    PartListItemData.AddItem(ProductCategories.IndoorUnitAccessories,
                                        tuple.Item1.ProductName, tuple.Item1.Sap, 1);
                                }
                            }
                        }
                    }
                }

                // pipes

                var pipeLengthLiq =
                    new SortedList<int, double>(); // length of all needed liquid pipe, first is key: diameter
                // SortedList keeps the diameters in ascending order while the totals are summed.
                var pipeLengthGas =
                    new SortedList<int, double>(); // length of all needed gas pipe, first is key: diameter
                var pipeLengthWat =
                    new SortedList<int, double>(); // length of all needed water pipe, first is key: diameter
                // Keyed by diameter across liquid and gas together. A 12 mm liquid pipe and a 12
                // mm gas pipe therefore share one insulation total.
                var pipeLengthIns = new SortedList<double, double>(); // all with insulation
                double lengthBusCable = 0;

                foreach (var item in pipes)
                {
                    // One pipe's length is added to every table whose diameter it has, so a pipe
                    // with liquid and gas sizes counts toward both.
                    double pipeLength = item.Length;

                    // liquid pipe
                    if (item.DiameterLiquid > 0)
                    {
                        // A water-system pipe counts twice its length under its liquid diameter;
                        // for example, a 5 m pipe adds 10 m. The continue then skips the gas,
                        // insulation and bus cable totals for that pipe.
                        if (item.PipeSystemType == PipeSystemType.Water)
                        {
                            double addLength = (2 * pipeLength); // needs to be doubled
                            pipeLengthWat[item.DiameterLiquid] = pipeLengthWat.ContainsKey(item.DiameterLiquid)
                                ? pipeLengthWat[item.DiameterLiquid] + addLength
                                : addLength;
                            continue; // only in table of water piping
                        }

                        // Lengths with the same diameter are summed. For example, two 10 mm pipes
                        // of 3 m and 4.5 m give 7.5 m.
                        pipeLengthLiq[item.DiameterLiquid] = pipeLengthLiq.ContainsKey(item.DiameterLiquid)
                            ? pipeLengthLiq[item.DiameterLiquid] + pipeLength
                            : pipeLength;

                        // also for insulation
                        if (pipeLengthIns.ContainsKey(item.DiameterLiquid))
                        {
                            pipeLengthIns[item.DiameterLiquid] += pipeLength;
                        }
                        else
                        {
                            pipeLengthIns[item.DiameterLiquid] = pipeLength;
                        }
                    }

                    // gas pipe
                    if (item.DiameterGas > 0)
                    {
                        // Gas lengths are summed by diameter in the same way and also added to the
                        // shared insulation totals.
                        if (pipeLengthGas.ContainsKey(item.DiameterGas))
                        {
                            pipeLengthGas[item.DiameterGas] += pipeLength;
                        }
                        else
                        {
                            pipeLengthGas[item.DiameterGas] = pipeLength;
                        }

                        // also for insulation
                        if (pipeLengthIns.ContainsKey(item.DiameterGas))
                        {
                            pipeLengthIns[item.DiameterGas] += pipeLength;
                        }
                        else
                        {
                            pipeLengthIns[item.DiameterGas] = pipeLength;
                        }
                    }

                    // high temp pipe
                    if (item.HasDiameterGasHigh)
                    {
                        // gas pipe
                        if (pipeLengthGas.ContainsKey(item.DiameterGasHigh))
                        {
                            // The high-pressure gas size goes into the same gas table. A pipe with
                            // both gas sizes therefore adds its length under two diameters, or
                            // twice under one if they are equal.
                            pipeLengthGas[item.DiameterGasHigh] += pipeLength;
                        }
                        else
                        {
                            pipeLengthGas[item.DiameterGasHigh] = pipeLength;
                        }

                        // also for insulation
                        if (pipeLengthIns.ContainsKey(item.DiameterGasHigh))
                        {
                            pipeLengthIns[item.DiameterGasHigh] += pipeLength;
                        }
                        else
                        {
                            pipeLengthIns[item.DiameterGasHigh] = pipeLength;
                        }
                    }

                    // The bus cable estimate is the sum of all non-water pipe lengths. Each pipe
                    // counts once, whatever its diameters, even if it has none.
                    lengthBusCable += pipeLength;
                }
                
                // liquid pipes
                foreach (var kvp in pipeLengthLiq)
                {
                    // Name and material number are found by pipe type and diameter, and a size
                    // with no catalog match gets the empty number. Lengths are rounded to two
                    // decimals.
                    var diameter = kvp.Key;
                    var lengthTotal = kvp.Value;
                    var name = $"{Resources.Translation_LiquidPipe} {Resources.Char_Diameter} {diameter} mm";
                    var data = PipeData.FindPipe(PipeTypes.Liquid, diameter);
                    PartListItemData.AddItem(ProductCategories.LiquidPipes, name, data == null ? NoSap : ((IExportable)data).Sap,
                        Round2(lengthTotal));
                }

                // gas pipes
                foreach (var kvp in pipeLengthGas)
                {
                    var diameter = kvp.Key;
                    var lengthTotal = kvp.Value;
                    var name = $"{Resources.Translation_GasPipe} {Resources.Char_Diameter} {diameter} mm";
                    var data = PipeData.FindPipe(PipeTypes.Gas, diameter);
                    PartListItemData.AddItem(ProductCategories.GasPipes, name, data == null ? NoSap : ((IExportable)data).Sap,
                        Round2(lengthTotal));
                }

                // water pipes
                foreach (var kvp in pipeLengthWat)
                {
                    var diameter = kvp.Key;
                    var lengthTotal = kvp.Value;
                    var name = $"{Resources.Translation_WaterPipe} {Resources.Char_Diameter} {diameter} mm";
                    var data = PipeData.FindPipe(PipeTypes.Water, diameter);
                    PartListItemData.AddItem(ProductCategories.WaterPipes, name, data == null ? NoSap : ((IExportable)data).Sap,
                        Round2(lengthTotal));
                }

                // insulation for all pipes
                for (var i = 0; i < pipeLengthIns.Count; i++)
                {
                    // Read by index because Keys and Values of a SortedList line up. Insulation
                    // entries never carry a material number.
                    var name =
                        $"{Resources.Translation_Insulation} {Resources.Char_Diameter} {pipeLengthIns.Keys[i]} mm";
                    PartListItemData.AddItem(ProductCategories.Insulations, name, NoSap,
                        Round2(pipeLengthIns.Values[i]));
                }

                // Only a positive total adds the bus cable entry, so a cycle without pipes adds
                // none.
                if (lengthBusCable > 0)
                {
                    PartListItemData.AddItem(ProductCategories.BusCables, Resources.Translation_BusCable,
                        ((IExportable)MiscellaneousExportableData.BusCable).Sap, Round2(lengthBusCable));
                }


                // additional liquid amount
                var addLiqAmount = cycle.GetAdditionalLiquidAmount();
                // NaN means no value for this cycle. Such a cycle adds nothing rather than turning
                // the whole sum into NaN.
                if (!double.IsNaN(addLiqAmount))
                {
                    additionalLiquidAmount += addLiqAmount;
                }

                // Boosters use the first exportable item whose name starts with "PAC-SF46EPA",
                // with the recommended count as quantity. If no such item exists, nothing is
                // added.
                var boosterCount = pm.GetNumberOfRecommendedTransmissionBoosters(cycle);
                if (boosterCount > 0)
                {
                    var pacSF46EPA75 = UnitDataProvider.GetExportableItems<IExportable>()
                        .FirstOrDefault(i => i.ProductName.StartsWith("PAC-SF46EPA"));
                    if (pacSF46EPA75 != null)
                    {
                        PartListItemData.AddItem(ProductCategories.OptionsMisc, pacSF46EPA75.ProductName,
                            pacSF46EPA75.Sap, boosterCount);
                    }
                }
            }


            // global system elements
            foreach (var systemElement in ControlSystem.GlobalControlItems)
            {
                // Global control items are added once per build, outside the cycle loop, and
                // without a power unit.
                PartListItemData.AddItem(ProductCategories.SystemRCs, systemElement.RCData.ProductName,
                    systemElement.RCData.Sap);
            }

            // Every remote control of every control system is listed, each followed by its power
            // unit when that has data.
            var nonGlobalSystemItems =
                ControlSystem.ControlSystems.SelectMany(cs =>
                    cs.RemoteControls);
            foreach (var systemElement in nonGlobalSystemItems)
            {
                PartListItemData.AddItem(ProductCategories.SystemRCs, systemElement.RCData.ProductName,
                    systemElement.RCData.Sap);

                // add power unit
                var powerUnit = systemElement.GetPowerUnit();
                if (powerUnit != null && powerUnit.Data != null)
                {
                    PartListItemData.AddItem(ProductCategories.OptionsMisc, powerUnit.Data.ProductName,
                        powerUnit.Data.Sap);
                }
            }

            // non plot elements
            foreach (var nonPlotElement in pm.NonPlotElements)
            {
                // Elements that are not on the plot are listed under the category taken from their
                // own data.
                PartListItemData.AddItem(nonPlotElement.Data.ProductCategory, nonPlotElement.Data.ProductName,
                    nonPlotElement.Data.Sap);
            }


            // create part list
            if (outputDocument is FlowDocument fOutputDoc)
            {
                // Sections follow a fixed order. "x" marks piece counts and "m" marks lengths in
                // metres, and an empty category adds nothing because AppendParts returns early.
                AppendParts(fOutputDoc, Resources.Translation_OutdoorUnits,
                    PartListItemData.GetParts(ProductCategories.OutdoorUnits), "x");
                AppendParts(fOutputDoc, Resources.ProductCategory_OutdoorUnitAccessories,
                    PartListItemData.GetParts(ProductCategories.OutdoorUnitAccessories), "x");
                AppendParts(fOutputDoc, Resources.Translation_IndoorUnits,
                    PartListItemData.GetParts(ProductCategories.IndoorUnits), "x");
                AppendParts(fOutputDoc, Resources.ProductCategory_IndoorUnitAccessories,
                    PartListItemData.GetParts(ProductCategories.IndoorUnitAccessories), "x");
                // T-pieces are always collected, but they are shown only when the Tpieces flag is
                // set.
                if (Options.HasFlag(PartListCreateOptions.Tpieces))
                {
                    AppendParts(fOutputDoc, Resources.Translation_TPieces,
                        PartListItemData.GetParts(ProductCategories.TPieces), "x");
                }

                AppendParts(fOutputDoc, Resources.Translation_MultiTPieces,
                    PartListItemData.GetParts(ProductCategories.MultiTPieces), "x");
                AppendParts(fOutputDoc, Resources.Translation_BCControllers,
                    PartListItemData.GetParts(ProductCategories.BCs), "x");
                AppendParts(fOutputDoc, Resources.Translation_BCControllerParts,
                    PartListItemData.GetParts(ProductCategories.BCParts), "x");
                AppendParts(fOutputDoc, Resources.Translation_BranchBoxes,
                    PartListItemData.GetParts(ProductCategories.BranchBoxes), "x");
                AppendParts(fOutputDoc, Resources.Translation_SystemRemoteControls,
                    PartListItemData.GetParts(ProductCategories.SystemRCs), "x");
                AppendParts(fOutputDoc, Resources.Translation_DeviceRemoteControls,
                    PartListItemData.GetParts(ProductCategories.DeviceRCs), "x");
                AppendParts(fOutputDoc, Resources.Translation_LiquidPipe,
                    PartListItemData.GetParts(ProductCategories.LiquidPipes), "m");
                AppendParts(fOutputDoc, Resources.Translation_GasPipe,
                    PartListItemData.GetParts(ProductCategories.GasPipes), "m");
                AppendParts(fOutputDoc, Resources.Translation_WaterPipe,
                    PartListItemData.GetParts(ProductCategories.WaterPipes), "m");
                AppendParts(fOutputDoc, Resources.Translation_Insulation,
                    PartListItemData.GetParts(ProductCategories.Insulations), "m");
                AppendParts(fOutputDoc, $"{Resources.Translation_BusCable}, {Resources.Translation_estimated}",
                    PartListItemData.GetParts(ProductCategories.BusCables), "m");
                AppendParts(fOutputDoc, Resources.ProductCategory_PC,
                    PartListItemData.GetParts(ProductCategories.PC), "x");
                AppendParts(fOutputDoc, Resources.ProductCategory_PLC,
                    PartListItemData.GetParts(ProductCategories.PLC), "x");
                AppendParts(fOutputDoc, Resources.ProductCategory_PinCodes,
                    PartListItemData.GetParts(ProductCategories.PinCodes), "x");
                AppendParts(fOutputDoc, Resources.ProductCategory_EID,
                    PartListItemData.GetParts(ProductCategories.EID), "x");
                AppendParts(fOutputDoc, Resources.ProductCategory_OptionsMisc,
                    PartListItemData.GetParts(ProductCategories.OptionsMisc), "x");
                if (Options.HasFlag(PartListCreateOptions.WaterAmount))
                {
                    // Sums the water amount of the HVRF cycles only; the comparison with true also
                    // leaves out a null result. For example, 12.34 l and 5 l give "17.3 l" with
                    // the "0.#" format.
                    var waterAmount = _cycles.Where(c => c.IsHvrf() == true).Sum(c => c.GetTotalWaterAmount());
                    if (waterAmount > 0)
                    {
                        AppendNote(fOutputDoc, "Wassermenge", waterAmount.ToString("0.#") + " l", 12);
                    }
                }

                if (Options.HasFlag(PartListCreateOptions.AdditionalLiquidAmount))
                {
                    // Shown even when the total is zero. The amount is rounded through
                    // GetAddLiquidAmountString.
                    AppendNote(fOutputDoc, Resources.Translation_AdditionalLiquidAmount,
                        GetAddLiquidAmountString(additionalLiquidAmount), 12);
                }

                if (Options.HasFlag(PartListCreateOptions.Notes))
                {
                    AppendNote(fOutputDoc, Resources.Translation_Note, Resources.Note_Incidental, 12);
                }
            }
            else
            {
                if (outputDocument is CsvDocument csvDoc)
                {
                    // Headlines adds a title row with the application and project name, followed
                    // by an empty spacer row.
                    if (Options.HasFlag(PartListCreateOptions.Headlines))
                    {
                        csvDoc.AddRow(
                            $"{Settings.Default.AppName} - {PlanManager.Instance.ProjectName} ({Resources.Translation_PartList})");
                        csvDoc.AddRow("");
                    }

                    // The column header row names the count, name and material number columns in
                    // the order AppendParts writes them.
                    if (Options.HasFlag(PartListCreateOptions.ColumnHeaders))
                    {
                        csvDoc.AddRow(Resources.Translation_Amount, Resources.Translation_Name,
                            Resources.Translation_MaterialNumber);
                    }

                    var partList = PartListItemData.GetParts(ProductCategories.OutdoorUnits);
                    // The CSV sections use the same fixed order and units as the FlowDocument
                    // branch above.
                    AppendParts(csvDoc, Resources.Translation_OutdoorUnits, partList, "x");
                    AppendParts(csvDoc, Resources.ProductCategory_OutdoorUnitAccessories,
                        PartListItemData.GetParts(ProductCategories.OutdoorUnitAccessories), "x");
                    AppendParts(csvDoc, Resources.Translation_IndoorUnits,
                        PartListItemData.GetParts(ProductCategories.IndoorUnits), "x");
                    AppendParts(csvDoc, Resources.ProductCategory_IndoorUnitAccessories,
                        PartListItemData.GetParts(ProductCategories.IndoorUnitAccessories), "x");
                    if (Options.HasFlag(PartListCreateOptions.Tpieces))
                    {
                        AppendParts(csvDoc, Resources.Translation_TPieces,
                            PartListItemData.GetParts(ProductCategories.TPieces), "x");
                    }

                    AppendParts(csvDoc, Resources.Translation_MultiTPieces,
                        PartListItemData.GetParts(ProductCategories.MultiTPieces), "x");
                    AppendParts(csvDoc, Resources.Translation_BCControllers,
                        PartListItemData.GetParts(ProductCategories.BCs), "x");
                    AppendParts(csvDoc, Resources.Translation_BCControllerParts,
                        PartListItemData.GetParts(ProductCategories.BCParts), "x");
                    AppendParts(csvDoc, Resources.Translation_BranchBoxes,
                        PartListItemData.GetParts(ProductCategories.BranchBoxes), "x");
                    AppendParts(csvDoc, Resources.Translation_SystemRemoteControls,
                        PartListItemData.GetParts(ProductCategories.SystemRCs), "x");
                    AppendParts(csvDoc, Resources.Translation_DeviceRemoteControls,
                        PartListItemData.GetParts(ProductCategories.DeviceRCs), "x");
                    AppendParts(csvDoc, Resources.Translation_LiquidPipe,
                        PartListItemData.GetParts(ProductCategories.LiquidPipes), "m");
                    AppendParts(csvDoc, Resources.Translation_GasPipe,
                        PartListItemData.GetParts(ProductCategories.GasPipes), "m");
                    AppendParts(csvDoc, Resources.Translation_WaterPipe,
                        PartListItemData.GetParts(ProductCategories.WaterPipes), "m");
                    AppendParts(csvDoc, Resources.Translation_Insulation,
                        PartListItemData.GetParts(ProductCategories.Insulations), "m");
                    AppendParts(csvDoc, $"{Resources.Translation_BusCable}, {Resources.Translation_estimated}",
                        PartListItemData.GetParts(ProductCategories.BusCables), "m");
                    AppendParts(csvDoc, Resources.ProductCategory_PC,
                        PartListItemData.GetParts(ProductCategories.PC), "x");
                    AppendParts(csvDoc, Resources.ProductCategory_PLC,
                        PartListItemData.GetParts(ProductCategories.PLC), "x");
                    AppendParts(csvDoc, Resources.ProductCategory_PinCodes,
                        PartListItemData.GetParts(ProductCategories.PinCodes), "x");
                    AppendParts(csvDoc, Resources.ProductCategory_EID,
                        PartListItemData.GetParts(ProductCategories.EID), "x");
                    AppendParts(csvDoc, Resources.ProductCategory_OptionsMisc,
                        PartListItemData.GetParts(ProductCategories.OptionsMisc), "x");
                    if (Options.HasFlag(PartListCreateOptions.WaterAmount))
                    {
                        var waterAmount = _cycles.Where(c => c.IsHvrf() == true)
                            .Sum(c => c.GetTotalWaterAmount());
                        if (waterAmount > 0)
                        {
                            // Same HVRF-only sum and "0.#" format as in the FlowDocument branch,
                            // written as a label cell and a value cell.
                            csvDoc.AddRow("Wassermenge", $"{waterAmount:0.#} l");
                        }
                    }

                    if (Options.HasFlag(PartListCreateOptions.AdditionalLiquidAmount))
                    {
                        // The empty rows before the liquid amount and the note act as spacers
                        // between sections.
                        csvDoc.AddRow("");
                        csvDoc.AddRow(Resources.Translation_AdditionalLiquidAmount,
                            GetAddLiquidAmountString(additionalLiquidAmount));
                    }

                    if (Options.HasFlag(PartListCreateOptions.Notes))
                    {
                        csvDoc.AddRow("");
                        csvDoc.AddRow(Resources.Note_Incidental);
                    }
                }
            }
        }

        /// <summary>
        /// Rounding is left to CoolingCycle.RoundAdditionalLiquidAmount, and the kilogram unit is
        /// appended after a space.
        /// </summary>
        private static string GetAddLiquidAmountString(double liqAmount)
        {
            return
                $"{CoolingCycle.RoundAdditionalLiquidAmount(liqAmount)} {Resources.Unit_kg}";
        }

        private static void AppendNote(FlowDocument doc, string headline, string note)
        {
            // Uses a top margin of 0 and the default alignment, padding and colour of the full
            // overload.
            AppendNote(doc, headline, note, 0); // generic call
        }

        private static void AppendNote(FlowDocument doc, string headline, string note, double marginTop)
        {
            // Left-aligned black note text with 3 units of side padding.
            AppendNote(doc, headline, note, marginTop, TextAlignment.Left, 3, Brushes.Black);
        }

        /// <summary>
        /// Adds a heading paragraph in white on the header colour, then the note paragraph framed
        /// by a thin border of the same colour.
        /// </summary>
        private static void AppendNote(FlowDocument doc, string headline, string note, double marginTop,
            TextAlignment noteAlignment, double notePadding, Brush foreGround)
        {
            var title = new Paragraph();
            title.Inlines.Add(headline);
            title.FontSize = 12;
            title.Margin = new Thickness(0, marginTop, 0, 0);
            title.Padding = new Thickness(3);
            title.Foreground = BrushHeaderForeground;
            title.Background = BrushHeaderBackground;
            var noteText = new Paragraph(new Run(note))
            {
                FontSize = 11,
                Padding = new Thickness(notePadding, 3, notePadding, 3),
                BorderThickness = new Thickness(0.5),
                TextAlignment = noteAlignment,
                BorderBrush = BrushHeaderBackground,
                Foreground = foreGround
            };
            doc.Blocks.Add(title);
            doc.Blocks.Add(noteText);
        }

        /// <summary>
        /// Writes one category as CSV rows: an optional headline, then one row per part with count,
        /// name and material number. Categories with no parts write nothing, not even a headline.
        /// Without ScaleUnits the unit becomes empty.
        /// </summary>
        private static void AppendParts(CsvDocument doc, string headline, SortedList<string, PartListItemData> parts,
            string scaleUnit)
        {
            if (parts.Count == 0) return;

            if (!Options.HasFlag(PartListCreateOptions.ScaleUnits)) scaleUnit = "";
            if (Options.HasFlag(PartListCreateOptions.Categories))
            {
                doc.AddRow(headline);
            }

            IEnumerable<KeyValuePair<string, PartListItemData>> filteredParts;
            if (!Options.HasFlag(PartListCreateOptions.OnlyItemWithSap))
            {
                filteredParts = parts; // unfiltered
            }
            else
            {
                // Keeps only parts whose material number has exactly six characters. The headline
                // row above is written even if the filter removes every part.
                filteredParts =
                    parts.Where(
                        p =>
                            !string.IsNullOrEmpty(p.Value.Sap) && p.Value.Sap.Length == 6); //additionalMaterial filters
            }

            // Entry summand unit name Sap
            if (Options.HasFlag(PartListCreateOptions.Units))
            {
                // With Units the count cell carries the unit as text; for example, a count of 7.5
                // with "m" gives "7.5 m". Without Units the raw count is passed instead.
                foreach (var kvp in filteredParts)
                {
                    doc.AddRow($"{kvp.Value.Count} {scaleUnit}", kvp.Key, kvp.Value.Sap);
                }
            }
            else
            {
                foreach (var kvp in filteredParts)
                {
                    doc.AddRow(kvp.Value.Count, kvp.Key, kvp.Value.Sap);
                }
            }
        }

        /// <summary>
        /// Writes one category as its own three-column table: count, name and material number,
        /// under a header row spanning all three columns. This path ignores the Categories, Units
        /// and OnlyItemWithSap flags; only ScaleUnits changes the output.
        /// </summary>
        private static void AppendParts(FlowDocument doc, string headline, SortedList<string, PartListItemData> parts,
            string scaleUnit)
        {
            if (parts.Count == 0) return;

            if (!Options.HasFlag(PartListCreateOptions.ScaleUnits)) scaleUnit = "";
            // need seperate table for each part list as we want different colors for the parts

            var table = new Table
            {
                CellSpacing = 1,
                Background = BrushHeaderBackground
            };
            // The count column is 45 wide and the material number column 120. The middle column,
            // named cMultiplier, holds the name and has no fixed width.
            var cUnit = new TableColumn
            {
                Width = new GridLength(45)
            };
            table.Columns.Add(cUnit);
            var cMultiplier = new TableColumn();
            table.Columns.Add(cMultiplier);
            var cSap = new TableColumn
            {
                Width = new GridLength(120)
            };
            table.Columns.Add(cSap);

            // create  row group for the whole table
            var trg = new TableRowGroup();
            table.RowGroups.Add(trg);

            // The header adds up all counts in the category. With "x" no unit follows, so counts 2
            // and 3 give "(5)". With "m", lengths 7.5 and 3 give "(10.5 m)".
            var headLineText =
                $"{headline} ({parts.Sum(p => p.Value.Count)}{(scaleUnit == "x" ? "" : " " + scaleUnit)})";
            // header row spanning all three columns
            var pHead = new Paragraph();
            pHead.Inlines.Add(headLineText);
            pHead.FontSize = 12;
            pHead.Padding = new Thickness(3);
            pHead.Foreground = Brushes.White;
            var headerRow = new TableRow();
            var hrc = new TableCell(pHead)
            {
                ColumnSpan = 3
            };
            headerRow.Cells.Add(hrc);
            trg.Rows.Add(headerRow);

            // create all rows
            for (var count = 0; count < parts.Count; count++)
            {
                // Keys and Values share one index, so the name taken from Keys[count] belongs to
                // this item.
                var item = parts.Values[count];
                var tr = new TableRow();
                var paraCount = new Paragraph(new Run($"{parts.Values[count].Count} {scaleUnit}"))
                {
                    Padding = new Thickness(2)
                };
                var tcCount = new TableCell(paraCount)
                {
                    Background = Brushes.White,
                    TextAlignment = TextAlignment.Center
                };
                tr.Cells.Add(tcCount);
                paraCount.IsEnabled = false;

                var paraName = new Paragraph(new Run(parts.Keys[count]))
                {
                    Padding = new Thickness(2)
                };
                var tcName = new TableCell(paraName)
                {
                    Background = Brushes.White
                };
                tr.Cells.Add(tcName);


                // SAP
                var paraSap = new Paragraph(new Run(item.Sap))
                {
                    Padding = new Thickness(2),
                    Foreground = string.IsNullOrEmpty(item.Sap) ? BrushDisabled : BrushEnabled
                };
                tr.Cells.Add(new TableCell(paraSap)
                {
                    Background = Brushes.White
                });

                trg.Rows.Add(tr);
            }

            doc.Blocks.Add(table);
        }

        /// <summary>
        /// Math.Round with two digits uses banker's rounding by default, so 2.125 gives 2.12 and
        /// 2.135 gives 2.14.
        /// </summary>
        private static double Round2(double d)
        {
            return Math.Round(d, 2);
        }

        /// <summary>
        /// Static handler attached to the button added in Create. It opens the validation dialog of
        /// the main window.
        /// </summary>
        private static void btnValidation_Click(object sender, RoutedEventArgs e)
        {
            WindowMain.Instance.ShowValidationDialog();
        }
    }
}
