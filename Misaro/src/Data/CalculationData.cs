/*
 * Accumulates the capacity totals, pipes and plot elements gathered for one calculation, and
 * merges such accumulations together. Callers feed it through AddValues and the Add methods, or
 * fold another instance in with Append. Nominal capacities and the capacity code are plain sums.
 * The corrected and sensible capacities stay NaN until a real value arrives, and the private Add
 * helpers keep that rule. Pipe lengths are not stored; they are summed from the pipe lists on
 * every read. GetMaxDiameters and GetSectionBetweenBranches then query the collected pipes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Misaro.Data;
using Misaro.Data.Helpers;
using Misaro.Plot;
using BelmeVan.Core;
using BelmeVan.Utils;

namespace Misaro.Data
{
    /// <summary> Collecting all needed properties and plot items which are required for a calculation. </summary>
    public class CalculationData
    {
        /// <summary>
        /// Nominal totals start at zero and only ever grow by addition in AddValues and Append.
        /// </summary>
        public double TotalCoolingCapacity;
        public double TotalHeatingCapacity;
        public uint TotalCapacityCode;

        /// <summary>
        /// Corrected and sensible totals use NaN to mean that no value has been supplied yet, which
        /// HasCorrectedValues relies on.
        /// </summary>
        public double TotalCoolingCapacityCorrected;
        public double TotalCoolingSensibleCapacity;
        public double TotalHeatingCapacityCorrected;
        public CalculationDataConstrains Constrains;
        /// <summary>
        /// Recomputed on every access by summing the lengths in the lists, so these values always
        /// match the current list contents.
        /// </summary>
        public double TotalPipeLength => Pipes.Sum(pipe => pipe.Length);
        public double LongestBranchPipeLength => LongestBranch.Sum(pipe => pipe.Length);
        public double DistanceBetweenOutdoorUnitAndFirstBranch => SectionBetweenOutdoorUnitAndFirstBranch.Sum(pipe => pipe.Length);
        /// <summary>
        /// Longest run from the outdoor unit, for example a branch of 10 and 5 plus a first section
        /// of 20 gives 35.
        /// </summary>
        public double LongestPipeLength => LongestBranchPipeLength + DistanceBetweenOutdoorUnitAndFirstBranch;
        public List<IPipe> Pipes { get; private set; }
        public List<IPipe> LongestBranch { get; set; }
        public List<IPipe> SectionBetweenOutdoorUnitAndFirstBranch { get; set; }
        public List<PlotElement> PlotElements { get; private set; }
        public static CalculationData Empty => new CalculationData();
        /// <summary>
        /// True as soon as any one of the three corrected or sensible totals holds a real number.
        /// </summary>
        public bool HasCorrectedValues => !double.IsNaN(TotalCoolingCapacityCorrected) || !double.IsNaN(TotalHeatingCapacityCorrected) || !double.IsNaN(TotalCoolingSensibleCapacity);
        public List<IPipe> DependantPipes { get; set; }

        /// <summary> Initialize an empty CalculationData instance.</summary>
        public CalculationData()
        {
            TotalCoolingCapacity = 0;
            TotalHeatingCapacity = 0;
            TotalCapacityCode = 0;

            // NaN marks these as unset, so the first real value replaces it instead of being added
            // to it.
            TotalCoolingCapacityCorrected = double.NaN;
            TotalCoolingSensibleCapacity = double.NaN;
            TotalHeatingCapacityCorrected = double.NaN;

            Pipes = new List<IPipe>();
            DependantPipes = new List<IPipe>();
            PlotElements = new List<PlotElement>();
            LongestBranch = new List<IPipe>();
            SectionBetweenOutdoorUnitAndFirstBranch = new List<IPipe>();
            Constrains = CalculationDataConstrains.None;
        }

        /// <summary> Add IPipe to Pipes. </summary>
        /// <param name="pipe"> Item to add. </param>
        /// <remarks> Checks for null and duplicates. </remarks>
        public void AddPipe(IPipe pipe)
        {
            // A null pipe or one already listed is ignored, so each pipe appears at most once.
            if (pipe == null || Pipes.Contains(pipe)) return;
            
            Pipes.Add(pipe);

            // Only a PlotConnector with at least one dependant connection adds anything beyond the
            // pipe itself.
            if (!(pipe is PlotConnector connector) || !connector.DependantConnections.Any()) return;

            // Third item of each dependant connection is collected into DependantPipes, skipping
            // entries that are already there.
            foreach (var dependantPipe in connector.DependantConnections.Select(d => d.Item3))
            {
                if (!DependantPipes.Contains(dependantPipe))
                {
                    DependantPipes.Add(dependantPipe);
                }
            }
        }

        /// <summary> Add CoolingPipe to LongestBranch. </summary>
        /// <param name="pipe"> Item to add. </param>
        /// <remarks> Checks for null and duplicates. </remarks>
        public void AddToLongestBranch(IPipe pipe)
        {
            // Null and already listed pipes are skipped, so each pipe is counted once in
            // LongestBranchPipeLength.
            if (pipe == null || LongestBranch.Contains(pipe)) return;
            
            LongestBranch.Add(pipe);
        }
        
        /// <summary> Add CoolingPipe to SectionBetweenOutdoorUnitAndFirstBranch. </summary>
        /// <param name="pipe"> Item to add. </param>
        /// <remarks> Checks for null and duplicates. </remarks>
        public void AddToSectionBetweenOutdoorUnitAndFirstBranch(IPipe pipe)
        {
            // Null and already listed pipes are skipped, so each pipe is counted once in
            // DistanceBetweenOutdoorUnitAndFirstBranch.
            if (pipe == null || SectionBetweenOutdoorUnitAndFirstBranch.Contains(pipe)) return;
            
            SectionBetweenOutdoorUnitAndFirstBranch.Add(pipe);
        }

        /// <summary> Add PlotElement to PlotElements.</summary>
        /// <param name="pElm"> Item to add. </param>
        /// <remarks> Checks for null and duplicates. </remarks>
        public void AddPlotElement(PlotElement pElm)
        {
            // Null and already present elements are skipped.
            if (pElm == null || PlotElements.Contains(pElm)) return;
            PlotElements.Add(pElm);
        }

        /// <summary> Append data from another instance of <see cref="CalculationData"/> to this one.</summary>
        /// <param name="cd"> The data to append.</param>
        public void Append(CalculationData cd)
        {
            // Nominal totals and code are summed directly, and corrected values go through the
            // NaN-aware helpers.
            TotalCoolingCapacity += cd.TotalCoolingCapacity;
            TotalHeatingCapacity += cd.TotalHeatingCapacity;
            TotalCapacityCode += cd.TotalCapacityCode;
            AddCoolingCapacityCorrected(cd.TotalCoolingCapacityCorrected);
            AddCoolingSensibleCapacity(cd.TotalCoolingSensibleCapacity);
            AddHeatingCapacityCorrected(cd.TotalHeatingCapacityCorrected);
            
            // The longer branch wins and is copied into a new list; on equal length this instance
            // keeps its own branch.
            if (LongestBranchPipeLength < cd.LongestBranchPipeLength)
            {
                LongestBranch = cd.LongestBranch.ToList();
            }
            
            // The same longest-wins rule applies to the section before the first branch, again
            // taking a copy.
            if (DistanceBetweenOutdoorUnitAndFirstBranch < cd.DistanceBetweenOutdoorUnitAndFirstBranch)
            {
                SectionBetweenOutdoorUnitAndFirstBranch = cd.SectionBetweenOutdoorUnitAndFirstBranch.ToList();
            }
            
            // Both lists are appended as they stand, without AddPipe's null and duplicate checks
            // and without collecting dependant pipes.
            Pipes.AddRange(cd.Pipes);
            PlotElements.AddRange(cd.PlotElements);
            // Constraint flags of both instances are combined with CSet.Union and cast back to the
            // enum.
            Constrains = (CalculationDataConstrains)CSet.Union(Constrains, cd.Constrains);
        }

        /// <summary> Returns a shallow clone of this <see cref="CalculationData"/> instance. </summary>
        public CalculationData Clone()
        {
            // Copies the totals and Constrains; Pipes and PlotElements are new empty lists, and
            // LongestBranch, SectionBetweenOutdoorUnitAndFirstBranch and DependantPipes keep the
            // empty lists made by the constructor.
            return new CalculationData
            {
                TotalCoolingCapacity = TotalCoolingCapacity,
                TotalHeatingCapacity = TotalHeatingCapacity,
                TotalCapacityCode = TotalCapacityCode,
                TotalCoolingCapacityCorrected = TotalCoolingCapacityCorrected,
                TotalHeatingCapacityCorrected = TotalHeatingCapacityCorrected,
                TotalCoolingSensibleCapacity = TotalCoolingSensibleCapacity,
                Pipes = new List<IPipe>(),
                PlotElements = new List<PlotElement>(),
                Constrains = Constrains
            };
        }

        /// <summary>
        /// NaN input leaves the total unchanged; otherwise it replaces a NaN total or adds to a
        /// real one, so NaN, then 3, then 2 gives 5.
        /// </summary>
        private void AddCoolingCapacityCorrected(double coolingCorrected)
        {
            if (double.IsNaN(coolingCorrected)) return;
            
            if (double.IsNaN(TotalCoolingCapacityCorrected))
            {
                TotalCoolingCapacityCorrected = coolingCorrected;
            }
            else
            {
                TotalCoolingCapacityCorrected += coolingCorrected;
            }
        }

        /// <summary>
        /// Same NaN rule as the cooling corrected total, applied to the sensible cooling total.
        /// </summary>
        private void AddCoolingSensibleCapacity(double coolingSensible)
        {
            if (double.IsNaN(coolingSensible)) return;
            
            if (double.IsNaN(TotalCoolingSensibleCapacity))
            {
                TotalCoolingSensibleCapacity = coolingSensible;
            }
            else
            {
                TotalCoolingSensibleCapacity += coolingSensible;
            }
        }

        /// <summary>
        /// Same NaN rule as the cooling corrected total, applied to the heating corrected total.
        /// </summary>
        private void AddHeatingCapacityCorrected(double heatingCorrected)
        {
            if (double.IsNaN(heatingCorrected)) return;
            
            if (double.IsNaN(TotalHeatingCapacityCorrected))
            {
                TotalHeatingCapacityCorrected = heatingCorrected;
            }
            else
            {
                TotalHeatingCapacityCorrected += heatingCorrected;
            }
        }
        
        /// <summary>
        /// Adds the values of one contribution in the same way Append merges a whole instance, so
        /// NaN corrected values leave those totals untouched.
        /// </summary>
        public void AddValues(double cooling, double coolingCorrected, double coolingSensible, double heating, double heatingCorrected, uint code)
        {
            TotalCoolingCapacity += cooling;
            TotalHeatingCapacity += heating;
            TotalCapacityCode += code;

            AddCoolingCapacityCorrected(coolingCorrected);
            AddCoolingSensibleCapacity(coolingSensible);
            AddHeatingCapacityCorrected(heatingCorrected);
        }

        public DiameterSet GetMaxDiameters(PipeSystemType? pipeSystemType)
        {
            // With no pipe system type or no pipes there is nothing to measure, so
            // DiameterSet.Empty is returned.
            if (pipeSystemType == null || !Pipes.Any()) return DiameterSet.Empty;
            
            var maxDiameters = Pipes.Where(p => p.PipeSystemType == pipeSystemType).ToList();
            if (!maxDiameters.Any()) return DiameterSet.Empty;
            
            // Each diameter is maximised on its own, so the result can combine values taken from
            // different pipes of that system type.
            return new DiameterSet(maxDiameters.Max(p => p.DiameterLiquid),
                                   maxDiameters.Max(p => p.DiameterGas),
                                   maxDiameters.Max(p => p.DiameterGasHigh));
        }

        public IList<IPipe> GetSectionBetweenBranches()
        {
            // Only PlotConnector pipes that touch no indoor unit are taken; pipes of other types
            // never appear in the result.
            var firstVrfPipes = Pipes.OfType<PlotConnector>().Where(p => !p.GetConnectedElements().OfType<PlotElementIndoorUnit>().Any());
            var firstBranchPipes = SectionBetweenOutdoorUnitAndFirstBranch;
            // Pipes in the section up to the first branch are removed, leaving the connectors
            // between branches.
            return firstVrfPipes.Where(p => !firstBranchPipes.Contains(p)).ToList<IPipe>();
        }
    }
}
