/*
 * Keeps a static registry of cooling cycles with one selected current cycle, and derives each
 * cycle's series, refrigerant and additional refrigerant charge from the plan elements assigned to
 * it. Every creation path registers the new cycle in CoolingCycles, subscribes it to static
 * plot-element and floor events and raises CycleCreated. Removal paths detach the control system,
 * reselect or recreate a current cycle and call Cleanup to drop those subscriptions. Reading
 * CurrentCycle lazily creates and selects a default cycle when none is selected. The additional
 * charge comes from the DesignTools response when one is present, otherwise from per-series
 * pipe-length formulas capped by the outdoor unit's allowed maximum.
 */
using Misaro.BlackBoxCommunication;
using Misaro.Data;
using Misaro.Plot;
using Misaro.Properties;
using Misaro.Tracing;
using Misaro.Utils;
using BelmeVan.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace Misaro.Core
{
    /// <summary>
    /// Kältekreis mit den zugehörigen Planelementen
    /// </summary>
    public class CoolingCycle : DependencyObject, IUniqueId, INotifyPropertyChanged
    {
        #region Fields & Events

        /// <summary>
        /// Wird gefeuert, wenn ein neuer Kältekreis erstellt wird.
        /// </summary>
        public static event EventHandler<CycleCreatedEventArgs> CycleCreated;

        /// <summary>
        /// Wird gefeuert, wenn ein Kältekreis gelöscht wurde.
        /// </summary>
        public static event EventHandler<EventArgs> CycleRemoved;

        /// <summary>
        /// Wird gefeuert, wenn die Auswahl bzw. der aktuelle Kältekreis geändert wird.
        /// </summary>
        public static event EventHandler<EventArgs> CurrentCycleChanged;

        /// <summary>
        /// Wird gefeuert, wenn der Wert von CurrentCycle.SeriesOfAllElements sich ändert
        /// </summary>
        public static event EventHandler<EventArgs> CurrentCycleSeriesChanged;

        /// <summary>
        /// Wird gefeuert, wenn der Wert von CurrentCycle.PreferredRefrigerant sich ändert
        /// </summary>
        public static event EventHandler<EventArgs> CurrentCycleRefrigerantChanged;

        /// <summary>
        /// Wenn IsValidCycle geändert wird, dann wird CycleEvaluated ausgelöst.
        /// </summary>
        public static event EventHandler<EventArgs> CycleEvaluated;

        /// <summary>
        /// Wird gefeuert, wenn der Wert von CurrentCycle.ControlSystem sich ändert
        /// </summary>
        public static event EventHandler<EventArgs> ControlSystemChanged;

        /// <summary>
        /// Backing list, created lazily by CoolingCycles; the list position gives each cycle its
        /// Number, and index 0 is the cycle picked by AutoSetCurrentCycle and SelectFirst.
        /// </summary>
        private static List<CoolingCycle> _coolingCycles; //The Collection for all Cooling Cycles
        /// <summary>
        /// Alle Kältekreise
        /// </summary>
        public static List<CoolingCycle> CoolingCycles {
            // Lazy creation means callers going through this property never see null.
            get { return _coolingCycles ?? (_coolingCycles = new List<CoolingCycle>()); }
        }

        /// <summary>
        /// Null means no selection yet; only the CurrentCycle getter and AutoSetCurrentCycle fill
        /// it back in on demand.
        /// </summary>
        private static CoolingCycle _currentCycle;
        /// <summary>
        /// Aktueller Kältekreis
        /// </summary>
        public static CoolingCycle CurrentCycle
        {
            // Reading has a side effect: with nothing selected it selects the first cycle,
            // creating one with ControlSystem.Current if the list is empty, so the result is a
            // registered cycle.
            get { AutoSetCurrentCycle(); return _currentCycle; }
        }

        /// <summary>
        /// Null means the generated default name is used; an empty string counts as no custom name
        /// in HasCustomName but is still returned by Name.
        /// </summary>
        private string _name = null;
        public bool CountElementsSinceLastCheckSeriesChange;
        private OutdoorUnitSeries _seriesOfAllElements;
        private CycleValidationResult _isValidCycle;
        private ControlSystem _controlSystem;
        private OutdoorUnitSeries _series;
        private RefrigerantType? _preferredRefrigerant;

        #endregion Fields & Events

        /// <summary>
        /// Erzeugt ein neus CoolingCycle-Objekt
        /// </summary>
        /// <param name="controlSystem"></param>
        public CoolingCycle(ControlSystem controlSystem)
        : this(controlSystem, GetNextFreeUId(), true)
        {
        }

        /// <summary>
        /// Erzeugt ein neus CoolingCycle-Objekt, dass ggf. nicht automatisch registriert wird. 
        /// </summary>
        /// <param name="controlSystem"></param>
        /// <param name="uId"></param>
        /// <param name="register"></param>
        private CoolingCycle(ControlSystem controlSystem, uint uId, bool register)
        {
            // ControlSystem is assigned before UId, so ControlSystemChanged handlers fired from
            // here still see UId 0. Because the previous value is null, OnControlSystemChanged
            // only raises events and does not touch addresses.
            ControlSystem = controlSystem;
            UId = uId;

            // Unregistered cycles still subscribe to the events below, so Cleanup is needed for
            // them as well.
            if (register)
            {
                CoolingCycles.Add(this);
            }

            // Register to relevant events
            PlotElement.AddedToCycle += PlotElement_AddedToCycle;
            // These are static events: they keep a reference to this instance until Cleanup
            // unsubscribes, so every discarded cycle must go through Cleanup or it keeps reacting
            // to plan changes.
            PlotElement.RemovedFromCycle += PlotElement_RemovedFromCycle;
            Floor.PlotElementAdded += Floor_PlotElementAdded;
        }

        /// <summary>
        /// Entfernt alle Kältekreise und setzt den aktuellen Kältekreis auf null.
        /// </summary>
        public static void Reset()
        {
            // Unsubscribes every cycle before clearing the list, then the final call creates and
            // selects a fresh default cycle, so the registry holds exactly one cycle afterwards.
            _coolingCycles.ForEach(c => c.Cleanup());
            _coolingCycles.Clear();
            _currentCycle = null;
            AutoSetCurrentCycle();
        }

        uint IUniqueId.GetUid()
        {
            return UId;
        }

        /// <summary>
        /// Die eindeutige ID dieses Kältekreises
        /// </summary>
        public uint UId { get; private set; }

        /// <summary>
        /// Gibt an, ob der Kältekreis ausgewählt ist oder wählt diesen als den aktuellen Kältekreis aus.
        /// </summary>
        public bool IsSelected
        {
            // Goes through CurrentCycle, so merely reading this can create and select a default
            // cycle.
            get { return CurrentCycle == this; }
            set
            {
                // Unregistered cycles ignore the setter entirely and raise nothing.
                if (CoolingCycles.Contains(this))
                {
                    // Assigning false does not clear the selection; it only raises the change
                    // notifications below.
                    if (value)
                    {
                        // The previous cycle is told it is no longer selected, which raises
                        // CurrentCycleChanged and PropertyChanged a second time, from the previous
                        // cycle, so its bindings refresh too.
                        var prev = _currentCycle;
                        _currentCycle = this;
                        if (prev != null && prev != _currentCycle)
                        {
                            prev.IsSelected = false;
                        }
                    }
                    CurrentCycleChanged?.Invoke(this, new EventArgs());
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        /// <summary>
        /// Legt das Steuersystems dieses Kältekreises fest.
        /// </summary>
        public ControlSystem ControlSystem
        {
            // The equality check skips reassignment, so setting the same control system raises no
            // events and touches no addresses.
            get { return _controlSystem; }
            set
            {
                //Ungültige Werte abfangen
                if (_controlSystem == value) { return; }

                // The old value is captured before overwriting so OnControlSystemChanged can
                // notify it of the lost cycle.
                var oldValue = _controlSystem;
                _controlSystem = value;
                OnControlSystemChanged(oldValue, value);
            }
        }

        /// <summary>
        /// Alle planelements, die zu diesem Kältekreis gehören
        /// </summary>
        public List<PlotElement> PlotElements
        {
            // Filters the global element list on every access and returns a new list each time, so
            // properties built on it (OutdoorUnit, Series, BCs, IsEmpty) rescan all plot elements
            // each time they are read.
            get
            {
                return PlotElement.PlotElements.Where(pe => pe.IsInCycle(this)).ToList();
            }
        }

        /// <summary>
        /// Der Name des Kältekreises
        /// </summary>
        public string Name
        {
            get
            {
                // Without a custom name this yields the resource abbreviation followed by the UId,
                // for example uid 3 gives "<abbreviation> 3".
                return _name ?? $"{Resources.Abbreviation_CoolingCycle} {UId}";
            }
            set
            {
                // Assigning null returns the cycle to its generated default name.
                _name = value;
                OnPropertyChanged("Name");
                // NameWithSystem is derived from Name, so its binding must be refreshed as well.
                OnPropertyChanged("NameWithSystem");
            }
        }

        /// <summary>
        /// Name mit Serie, falls vorhanden
        /// z.B. "KKS 1 (S)"
        /// </summary>
        public string NameWithSystem
        {
            get
            {
                // With no known series the plain name is returned without a suffix.
                if (Series == OutdoorUnitSeries.Undefined)
                {
                    return Name;
                }
                else if (string.IsNullOrEmpty(Name))
                {
                    // Reached when a custom name of "" was set: the result is only the series,
                    // e.g. "(S)".
                    return $"({Series})";
                }
                else
                {
                    // The series suffix is appended only to the generated name; a non-empty custom
                    // name is returned as it stands.
                    return _name ?? $"{Resources.Abbreviation_CoolingCycle} {UId} ({Series})";
                }

            }
        }

        /// <summary>
        /// Hat dieser Kältekreis einen eigenen Namen?
        /// </summary>
        public bool HasCustomName
        {
            get
            {
                return !string.IsNullOrEmpty(_name);
            }
        }

        /// <summary>
        /// Erläuterung für diese Kältekreis
        /// </summary>
        public string Description { get; set; }

        #region Compatibility Series + Refrigerant

        /// <summary>
        /// Stored choice only; the effective value in Refrigerant falls back when the outdoor unit
        /// does not support it.
        /// </summary>
        public RefrigerantType? PreferredRefrigerant
        {
            get
            {
                return _preferredRefrigerant;
            }
            set
            {
                _preferredRefrigerant = value;
                // Refrigerant and SeriesPreset both depend on the preferred value, so their
                // bindings are refreshed here.
                OnPropertyChanged("Refrigerant");
                OnPropertyChanged("SeriesPreset");
                // Raised for whichever cycle was changed, not just for the current cycle.
                CurrentCycleRefrigerantChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Effectively the preferred refrigerant if supported by the selected outdoor unit, otherwise the outdoor unit's default refrigerant.
        /// </summary>
        public RefrigerantType Refrigerant
        {
            get
            {
                // Null when no outdoor unit is in the cycle or it has no unit data, which yields
                // Undefined below.
                var possibleRefrigerants = OutdoorUnit?.UnitProperties?.Refrigerants;
                if (possibleRefrigerants != null && possibleRefrigerants.Any())
                {
                    if (PreferredRefrigerant.HasValue)
                    {
                        if (possibleRefrigerants.Contains(PreferredRefrigerant.Value))
                        {
                            return PreferredRefrigerant.Value;
                        }
                    }
                    // Fallback to the first listed refrigerant: with possible [R32, R410A] and
                    // preferred null or unsupported, the result is R32; with preferred R410A it is
                    // R410A.
                    return possibleRefrigerants[0];
                }
                return RefrigerantType.Undefined;
            }
        }

        public CoolingCycleSeriesPreset? SeriesPreset
        {
            get
            {
                // Series comes from the outdoor unit if one is present, otherwise from the stored
                // value.
                var series = Series;
                switch (series)
                {
                    case OutdoorUnitSeries.S:
                        return CoolingCycleSeriesPreset.S;

                    case OutdoorUnitSeries.Y:
                        return CoolingCycleSeriesPreset.Y;

                    case OutdoorUnitSeries.R2:
                        // The preferred refrigerant wins for R2 even if the outdoor unit does not
                        // support it; any non-R410A preference maps to R2R32.
                        if (PreferredRefrigerant != null)
                        {
                            return PreferredRefrigerant == RefrigerantType.R410A
                                ? CoolingCycleSeriesPreset.R2R410A
                                : CoolingCycleSeriesPreset.R2R32;
                        }
                        // Without a preference the effective refrigerant decides, so Undefined (no
                        // outdoor unit) also maps to R2R32.
                        return Refrigerant == RefrigerantType.R410A
                            ? CoolingCycleSeriesPreset.R2R410A
                            : CoolingCycleSeriesPreset.R2R32;
                    default:
                        // Undefined and any other series have no preset.
                        return null;
                }
            }
        }

        #endregion Compatibility Series + Refrigerant

        private static uint GetNextFreeUId()
        {
            // Passes the currently registered cycles to UidHelper, so unregistered cycles are not
            // considered when choosing the id.
            return UidHelper.GetNextFreeUid(CoolingCycles.Cast<IUniqueId>().ToList());
        }

        private void OnControlSystemChanged(ControlSystem oldValue, ControlSystem newValue)
        {
            // Both notifications are raised on every real change, including the first assignment
            // from the constructor and clearing to null on removal.
            OnPropertyChanged("ControlSystem");
            ControlSystemChanged?.Invoke(this, EventArgs.Empty);

            // Covers the constructor path, where there is no previous system to release and no
            // address reassignment takes place.
            if (oldValue == null)
            {
                //Wir kennen den alten Systemwert nicht, wir ignorieren die Änderung
                return;
            }

            // Ursprüngliches ControlSytem ist weg
            oldValue.NotifyCycleLost(this);

            // Neues Control System eine Adresse vergeben, falls es nicht null ist
            if (newValue != null)
            {
                // Moves the addresses of all elements in this cycle to the new control system's
                // UId; clearing to null during removal only releases the old system.
                UnitAddress.ChangeControlSystem(newValue.UId, FindAddresses());
            }
        }

        private static void AutoSetCurrentCycle()
        {
            // Does nothing while a cycle is selected, even if that cycle has since left the list.
            if (_currentCycle == null)
            {
                if (CoolingCycles.Count == 0)
                {
                    // Creating registers the cycle, so index 0 exists on the next line.
                    CreateCycle(ControlSystem.Current, CreationContext.Auto);
                }
                // Selecting through IsSelected sets _currentCycle and raises CurrentCycleChanged.
                CoolingCycles[0].IsSelected = true;
            }
        }

        /// <summary>
        /// Erstellt einen neuen Kältekreis
        /// </summary>
        /// <param name="controlSystem"></param>
        /// <returns></returns>
        public static CoolingCycle CreateCycle(ControlSystem controlSystem, CreationContext context = CreationContext.Default)
        {
            // The public constructor assigns the next free UId and registers the cycle before
            // CycleCreated is raised, so handlers already find it in CoolingCycles.
            var result = new CoolingCycle(controlSystem);
            CycleCreated?.Invoke(result, new CycleCreatedEventArgs() { Context = context });
            return result;
        }

        /// <summary>
        /// Erstellt einen neuen Kältekreis und setzt dabei die Uid-Nummer (diese darf nicht bereits in Benutzung sein)
        /// </summary>
        /// <param name="controlSystem"></param>
        /// <returns></returns>
        public static CoolingCycle CreateCycle(ControlSystem controlSystem, uint uId, CreationContext context = CreationContext.Default)
        {
            // The caller supplies the uid; no check for an existing cycle with the same uid is
            // made here.
            var result = new CoolingCycle(controlSystem, uId, true);
            CycleCreated?.Invoke(result, new CycleCreatedEventArgs() { Context = context });
            return result;
        }

        /// <summary>
        /// Instanziert alle angegebenen Kältekreise,
        /// die zu den entsprechenden ControlSystems assoziiert werden sollen.
        /// </summary>
        /// <param name="cycles"></param>
        public static void CreateCycles(Dictionary<ControlSystem, List<uint>> cycles, bool removeAll, CreationContext context)
        {
            // RemoveAllCycles(true) leaves one freshly created default cycle selected at index 0.
            if (removeAll)
            {
                //Lösche alle Kältekreise
                RemoveAllCycles(true);
            }

            // Each control system key receives all cycle ids listed for it, in list order.
            foreach (KeyValuePair<ControlSystem, List<uint>> item in cycles)
            {
                foreach (uint cycleUId in item.Value)
                {
                    // Kältekreis-Nr 0 überspringen
                    if (cycleUId != 0)
                    {
                        // Created directly with the given uid, bypassing CreateCycle but raising
                        // the same CycleCreated event with the caller's context.
                        var cycle = new CoolingCycle(item.Key, cycleUId, true);
                        CycleCreated?.Invoke(cycle, new CycleCreatedEventArgs() { Context = context });
                    }
                }
            }

            // Only the default cycle from RemoveAllCycles sits at index 0 here, so it is dropped
            // once at least one real cycle was created. Example: ids {1, 2} give [default, 1, 2],
            // then [1, 2] with cycle 1 selected. If every id was 0 or the dictionary was empty,
            // the default cycle stays.
            if (removeAll && CoolingCycles.Count > 1)
            {
                // Standardkältekreis wieder entfernen, falls dieser noch vorhanden ist
                RemoveCycle(CoolingCycles[0]);
            }
        }

        /// <summary>
        /// Entfernt einen CoolingCycle
        /// </summary>
        public static void RemoveCycle(CoolingCycle cycle, bool createDefaultCycle = true)
        {
            // Null is ignored without raising anything.
            if (cycle == null)
            {
                return;
            }

            if (CoolingCycles.Contains(cycle))
            {
                // Clearing the selection first lets AutoSetCurrentCycle pick the new first cycle,
                // or create one if the list is now empty.
                if (cycle == CurrentCycle)
                {
                    _currentCycle = null;
                }
                CoolingCycles.Remove(cycle);
                // Clearing the control system calls NotifyCycleLost on the old system, after the
                // cycle has already left the list.
                cycle.ControlSystem = null;

                // With false and the removed cycle selected, _currentCycle stays null until the
                // next read of CurrentCycle.
                if (createDefaultCycle)
                {
                    AutoSetCurrentCycle();
                }

                // Raised after the new current cycle is chosen, so handlers see the updated
                // selection.
                CycleRemoved?.Invoke(cycle, new EventArgs());
            }

            // Runs even for a cycle that was not registered, so its event subscriptions are
            // dropped in either case.
            cycle.Cleanup();
        }

        /// <summary>
        /// Entfernt alle CoolingCycles
        /// </summary>
        public static void RemoveAllCycles(bool createDefaultCycle = true)
        {
            // Removes from the end so the list never becomes empty inside RemoveCycle; reselection
            // there keeps index 0 as the current cycle.
            while (CoolingCycles.Count > 1)
            {
                RemoveCycle(CoolingCycles.Last(), createDefaultCycle);
            }

            // The last cycle is removed by hand instead of through RemoveCycle, so no default
            // cycle is created before the list is empty; the order of selection reset, list
            // removal, control-system reset, event and Cleanup matches RemoveCycle.
            var coolingCycle = CoolingCycles[0];
            _currentCycle = null;
            _coolingCycles.RemoveAt(0);
            coolingCycle.ControlSystem = null;
            CycleRemoved?.Invoke(coolingCycle, new EventArgs());
            coolingCycle.Cleanup();
            if (createDefaultCycle)
            {
                // With false the registry ends up empty and nothing is selected until CurrentCycle
                // is next read.
                AutoSetCurrentCycle();
            }
        }

        /// <summary>
        /// ermittelt anhand einer uid einen cooling cycle
        /// </summary>
        /// <param name="cycleUid">uid</param>
        public static CoolingCycle GetCycleByUid(uint cycleUid)
        {
            // Returns null when no registered cycle has this uid.
            return CoolingCycles.FirstOrDefault(cycle => cycle.UId == cycleUid);
        }

        /// <summary>
        /// Setzt den ersten Kältekreis als aktuellen Kältekreis.
        /// </summary>
        public static void SelectFirst()
        {
            if (CoolingCycles.Count > 0)
            {
                CoolingCycles[0].IsSelected = true;
            }
            else
            {
                // With an empty list this creates and selects a default cycle.
                AutoSetCurrentCycle();
            }
        }

        public override string ToString()
        {
            // Appends the uid to the base string so log output can tell cycles apart.
            return base.ToString() + ", Uid: " + UId;
        }

        /// <summary>
        /// Gibt an, ob diesem CoolingCycle ein OutdoorUnit zugeordnet ist.
        /// </summary>
        public bool HasOutdoorUnit
        {
            get
            {
                return this.OutdoorUnit != null;
            }
        }

        public PlotElementOutdoorUnit OutdoorUnit
        {
            get
            {
                // The first outdoor unit found in the global element order is used; any others in
                // the cycle are ignored by every property built on this.
                return PlotElements.OfType<PlotElementOutdoorUnit>().FirstOrDefault();
            }
        }

        public bool IsSeries(OutdoorUnitSeries series)
        {
            return SeriesOfAllElements == series;
        }

        public bool IsSeriesEnabled(OutdoorUnitSeries series)
        {
            // Undefined acts as a wildcard: a cycle without a series accepts every series.
            return Series == series || Series == OutdoorUnitSeries.Undefined;
        }

        public OutdoorUnitSeries Series
        {
            get
            {
                // An outdoor unit overrides the stored value, so the Series setter only takes
                // visible effect while the cycle has no outdoor unit.
                var ou = OutdoorUnit;
                if (ou != null)
                {
                    return ou.Series;
                }
                else
                {
                    return _series;
                }
            }
            set
            {
                // Stored even when an outdoor unit currently overrides it; it becomes visible once
                // that unit is removed.
                _series = value;
                OnPropertyChanged("Series");
                OnPropertyChanged("NameWithSystem");
                OnPropertyChanged("SeriesPreset");
                // Like the refrigerant event, raised for any cycle whose series was set, not only
                // the current one.
                CurrentCycleSeriesChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public OutdoorUnitSeries SeriesOfAllElements
        {
            get
            {
                // Currently just the effective Series; IsSeries and the charge calculation rely on
                // it.
                return Series;
            }
        }

        /// <summary>
        /// Gibt alle vorhandenen HRBC-Einheiten zurück
        /// </summary>
        public List<PlotElementBC> BCs
        {
            get
            {
                // Master and slave BCs alike, assuming both derive from PlotElementBC.
                return PlotElements.OfType<PlotElementBC>().ToList();
            }
        }

        /// <summary>
        /// Gibt das Resultat der Validation des Kältekreises zurück
        /// </summary>
        public CycleValidationResult IsValidCycle
        {
            get { return _isValidCycle; }
            private set
            {
                _isValidCycle = value;
                // Raised on every assignment, even when the new result equals the old one.
                CycleEvaluated?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// 1-basierte Nummer in der Liste aller Kältekreise, -1 falls nicht enthalten.
        /// </summary>
        public int Number
        {
            get
            {
                // Example: the first cycle in the list gives 1; an unregistered cycle gives -1.
                var index = CoolingCycles.IndexOf(this);
                return index == -1 ? index : index + 1;
            }
        }

        /// <summary>
        /// Gibt an, ob dieser Kältekreis noch nicht verwendet wurde.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                // PlotElements always returns a list, so this is true exactly when no element
                // belongs to the cycle.
                var elements = PlotElements;
                return elements != null && !elements.Any();
            }
        }

        public void UpdateValidation()
        {
            UpdateValidation(true);
        }

        public void UpdateValidation(bool clearMessages)
        {
            // While a plan is loading the previous result is kept and CycleEvaluated is not
            // raised.
            if (PlanLoader.IsLoading)
            {
                return;
            }
            // Validates with the additional-liquid-amount properties and stores the result, which
            // raises CycleEvaluated.
            IsValidCycle = PlanValidator.IsValidCycle(this, clearMessages, ValidationProps.AdditionalLiqAmount);
        }

        /// <summary>
        /// Calculates the additional liquid amount using the DesignTools.
        /// If DesignTools are not available, calculates the amount using the internal formulae.
        /// </summary>
        /// <returns></returns>
        public double GetAdditionalLiquidAmount()
        {
            // DesignTools results are used only when the interface reports itself available and a
            // response exists; otherwise the internal formulas run with prior validation.
            if (DesignToolInterface.IsAvailable && DesignToolInterface.Response != null)
            {
                var response = DesignToolInterface.Response;
                if (response.ErrorCode != 0)
                {
                    // NaN marks a failed DesignTools run, distinguishing it from a real charge of
                    // 0.
                    return double.NaN;
                }

                // Cycles are matched to DesignTools refrigerant systems by UId, so a cycle missing
                // from the response gets 0.
                var rs = response.RefSystems.FirstOrDefault(r => r.Id == UId);
                if (rs != null)
                {
                    return rs.AdditionalRefrigerantCharge;
                }
                else
                {
                    return 0.0;
                }
            }

            return CalculateAdditionalLiquidAmount();
        }

        /// <summary>
        /// Berechnet die Zusatzbefüllung auf diesem Kältekreis nach den internen Formeln, <br/>
        /// ohne sich auf das Ergebnis einer Validation des gesamten Plans zu verlassen.
        /// </summary>
        /// <returns></returns>
        public double CalculateAdditionalLiquidAmountWithoutPlanValidation()
        {
            // Skips validation so this can run where validating the whole cycle is not wanted.
            return CalculateAdditionalLiquidAmount(false);
        }
        /// <summary>
        /// Berechnet die Zusatzbefüllung auf diesem Kältekreis nach den internen Formeln, <br/>
        /// optional nach vorheriger Validation des Kältekreises.
        /// </summary>
        /// <returns></returns>
        public double CalculateAdditionalLiquidAmount(bool performPlanValidation = true)
        {
            if (performPlanValidation)
            {
                // Only an explicit false stops the calculation; a null validation result lets it
                // proceed.
                bool? cycleIsValid = PlanValidator.IsValidCycle(this, ValidationProps.Basic)?.IsInternallyValid;
                if (cycleIsValid == false)
                {
                    return 0;
                }
            }
            PlotElementOutdoorUnit ou = OutdoorUnit;
            // Without an outdoor unit or its unit data there is nothing to size, so the charge is
            // 0.
            if (ou == null) { return 0; }
            OutdoorUnitData oudData = ou.UnitProperties;
            if (oudData == null) { return 0; }
            // The branch load from the outdoor unit supplies the pipes, elements, capacities and
            // longest pipe length used by the series formulas.
            CalculationData cdTotal = ou.GetBranchLoad();
            double addLiqAmount;
            if (IsSeries(OutdoorUnitSeries.Y))
            {
                addLiqAmount = CalculateAddLiqAmount_Y(cdTotal);
            }
            else if (IsSeries(OutdoorUnitSeries.R2))
            {
                addLiqAmount = CalculateAddLiqAmount_R2(cdTotal);
            }
            else if (IsSeries(OutdoorUnitSeries.S))
            {
                addLiqAmount = CalculateAddLiqAmount_S(cdTotal);
            }
            else
            {
                // Undefined or any other series gets no additional charge.
                addLiqAmount = 0;
            }
            // Limit is MaxLiqAdd minus OriginalLiqAmount; a value of 0 or less disables the cap.
            var allowedLiqAmount = GetAllowedAdditionalLiquidAmount(oudData);
            if (allowedLiqAmount > 0 && addLiqAmount > allowedLiqAmount)
            {
                Tracer.AddMessage(string.Format("Mit der benötigten Zusatzfüllung wird die maximal zulässige Kältemittelmenge ({0} kg) überschritten.\nDie Zusatzfüllung darf max. {1} kg betragen.", oudData.MaxLiqAdd, allowedLiqAmount), TracingCategories.Error);
                // Example: MaxLiqAdd 10, OriginalLiqAmount 6 gives an allowed 4; a computed 5.2
                // traces an error and returns 4.
                return allowedLiqAmount;
            }
            return addLiqAmount;
        }

        private double CalculateAddLiqAmount_S(CalculationData cdTotal)
        {
            // Takes the outdoor unit from the branch data rather than from this cycle.
            PlotElementOutdoorUnit ou = cdTotal.PlotElements.OfType<PlotElementOutdoorUnit>().FirstOrDefault();
            if (ou == null) { return 0; }
            double size10 = 0; // Meter
            double size8 = 0; // Meter
            // IPipe:  .DiameterLiquid, .DiameterSuction, .Length
            foreach (IPipe p in cdTotal.Pipes)
            {
                // Only liquid diameters 6, 10 and 12 count; 10 and 12 share one total, and pipes
                // of any other diameter add nothing.
                switch (p.DiameterLiquid)
                {
                    case 6: size8 += p.Length; break;
                    case 10: size10 += p.Length; break;
                    case 12: size10 += p.Length; break;
                }
            }
            // Formula id 2 uses a capacity-dependent base amount and per-meter rates scaled by
            // 0.001; any other id uses the linear formula below.
            if (ou.UnitProperties.MaxLiqAddAmountFormulaId == 2)
            {
                double add_2;
                double cooling = cdTotal.TotalCoolingCapacity;
                // Bounds are inclusive: cooling 8 gives 1500, 8.1 to 16 gives 2500, above 16 gives
                // 3000.
                if (cooling <= 8)
                {
                    add_2 = 1500.0;
                }
                else if (cooling <= 16)
                {
                    add_2 = 2500.0;
                }
                else
                {
                    add_2 = 3000.0;
                }
                // Example: 20 m of size 6, 10 m of size 10/12 and cooling 10 give (380 + 500 +
                // 2500) × 0.001 = 3.38.
                return Math.Max(0, (19 * size8 + 50 * size10 + add_2) * 0.001);
            }
            else
            {
                // Clamped at 0: 10 m of size 10 and 20 m of size 6 give 0.6 + 0.48 − 3 = −1.92, so
                // 0.
                return Math.Max(0, 0.06 * size10 + 0.024 * size8 - 3);
            }
        }

        private double CalculateAddLiqAmount_Y(CalculationData cdTotal)
        {
            // Indoor-unit addition looked up from the total capacity code of the branch.
            double add_6 = UnitDataProvider.GetAdditionalLiquidAmount_IndoorUnitAddititon(cdTotal.TotalCapacityCode);

            double len_18 = 0;
            double len_16 = 0;
            double len_12 = 0;
            double len_10 = 0;
            double len_6 = 0;
            foreach (IPipe p in cdTotal.Pipes)
            {
                // Liquid diameters other than 18, 16, 12, 10 and 6 are not counted.
                switch (p.DiameterLiquid)
                {
                    case 18: len_18 += p.Length; break;
                    case 16: len_16 += p.Length; break;
                    case 12: len_12 += p.Length; break;
                    case 10: len_10 += p.Length; break;
                    case 6: len_6 += p.Length; break;
                }
            }

            // Adds the outdoor unit's own fixed amount, or 0 when the branch has no outdoor unit
            // or no unit data.
            double odAdditionalLiquidAmount = cdTotal.PlotElements.OfType<PlotElementOutdoorUnit>()
                                         .FirstOrDefault()?.UnitProperties?.AdditionalLiquidAmount ?? 0;

            // The longest pipe picks the rate set: up to 30.5 inclusive uses the higher rates.
            // Example: 40 m of size 10 and 50 m of size 6 give 2.4 + 1.2 = 3.6 there, or 2.16 +
            // 1.05 = 3.21 beyond, each plus both fixed additions.
            if (cdTotal.LongestPipeLength <= 30.5)
            {
                return 0.29 * len_18 + 0.20 * len_16 + 0.12 * len_12 + 0.06 * len_10 + 0.024 * len_6 + odAdditionalLiquidAmount + add_6;
            }
            else
            {
                return 0.26 * len_18 + 0.18 * len_16 + 0.11 * len_12 + 0.054 * len_10 + 0.021 * len_6 + odAdditionalLiquidAmount + add_6;
            }
        }

        private double CalculateAddLiqAmount_R2(CalculationData cdTotal)
        {
            // Unlike the S formula, this uses the cycle's own outdoor unit, not the one found in
            // the branch data.
            PlotElementOutdoorUnit ou = OutdoorUnit;
            PlotElementOutdoorUnit odLocC = ou;
            if (ou == null || odLocC.UnitProperties == null) { return 0; }

            double addLiqAmount_ODAddition = odLocC.UnitProperties.AdditionalLiquidAmount;
            double addLiqAmount_IDAddition = UnitDataProvider.GetAdditionalLiquidAmount_IndoorUnitAddititon(cdTotal.TotalCapacityCode);
            // The master-BC addition below is looked up by the outdoor unit's Code.
            uint mbcCode = odLocC.UnitProperties.Code;
            uint slaveCount = 0;
            bool habExists = false;
            foreach (var pe in cdTotal.PlotElements)
            {
                if (pe is PlotElementSlaveBC)
                {
                    slaveCount++;
                }
                else if (pe is PlotElementMasterBC master)
                {
                    // A master BC whose device name ends with "HA" switches on the BC mixing
                    // addition; one such BC is enough.
                    var name = master.BCProperties.DeviceName;
                    if (name.EndsWith("HA"))
                    {
                        habExists = true;
                    }
                }
            }

            // IPipe:  .DiameterLiquid, .DiameterSuction, .Length
            double len_28 = 0;
            double len_22 = 0;
            double len_18 = 0;
            double len_16_BCs = 0;
            double len_16 = 0;
            double len_12 = 0;
            double len_10 = 0;
            double len_6 = 0;
            foreach (IPipe pipe in cdTotal.Pipes)
            {
                switch (pipe.DiameterLiquid)
                {
                    case 28: len_28 += pipe.Length; break;
                    case 22: len_22 += pipe.Length; break;
                    case 18: len_18 += pipe.Length; break;
                    case 16:
                        // 16 mm pipes between BCs are summed apart because they use a lower rate
                        // (0.11 or 0.10) than other 16 mm pipes (0.20 or 0.18).
                        if (IsBetweenBc(pipe))
                        {
                            len_16_BCs += pipe.Length;
                        }
                        else
                        {
                            len_16 += pipe.Length;
                        }
                        break;
                    case 12: len_12 += pipe.Length; break;
                    case 10: len_10 += pipe.Length; break;
                    case 6: len_6 += pipe.Length; break;
                }
            }

            double addLiqAmount_BCMixing = habExists ? UnitDataProvider.GetAdditionalLiquidAmount_HABCAddition() : 0.0;


            // As in the Y formula, a longest pipe up to 30.5 inclusive selects the higher
            // per-meter rates; the fixed BC, outdoor and indoor additions are the same in both
            // branches.
            if (cdTotal.LongestPipeLength <= 30.5)
            {
                return 0.36 * len_28
                     + 0.23 * len_22
                     + 0.16 * len_18
                     + 0.11 * len_16_BCs
                     + 0.20 * len_16
                     + 0.12 * len_12
                     + 0.06 * len_10
                     + 0.024 * len_6
                     + UnitDataProvider.GetAdditionalLiquidAmount_StandardMasterBCAddition(mbcCode)
                     + UnitDataProvider.GetAdditionalLiquidAmount_SlaveBCAddition(slaveCount)
                     + addLiqAmount_BCMixing
                     + addLiqAmount_ODAddition
                     + addLiqAmount_IDAddition;
            }
            else    //30.5
            {
                return 0.33 * len_28
                     + 0.21 * len_22
                     + 0.14 * len_18
                     + 0.10 * len_16_BCs
                     + 0.18 * len_16
                     + 0.11 * len_12
                     + 0.054 * len_10
                     + 0.021 * len_6
                     + UnitDataProvider.GetAdditionalLiquidAmount_StandardMasterBCAddition(mbcCode)
                     + UnitDataProvider.GetAdditionalLiquidAmount_SlaveBCAddition(slaveCount)
                     + addLiqAmount_BCMixing
                     + addLiqAmount_ODAddition
                     + addLiqAmount_IDAddition;
            }
        }

        /// <summary>
        /// Rounds the value up to a step of 0.1.
        /// </summary>
        /// <param name="rawValue"></param>
        public static double RoundAdditionalLiquidAmount(double rawValue)
        {
            // Rounds up to the next tenth through decimal to avoid binary fraction errors: 2.31
            // gives 2.4, 2.3 stays 2.3, −1.25 gives −1.2. NaN or values outside the decimal range
            // make the cast throw OverflowException.
            return (double) Math.Round(Math.Ceiling((decimal) rawValue * 10) / 10m, 1, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Gibt den maximalen Wert zurück, den man als additional liquid charge eingeben darf:
        /// Gesamt-Max-Wert - Werkseinstellungswert in OD
        /// </summary>
        /// <returns></returns>
        public static double GetAllowedAdditionalLiquidAmount(OutdoorUnitData outdoorUnit)
        {
            // Null unit data gives 0, which CalculateAdditionalLiquidAmount treats as no cap.
            return (outdoorUnit != null ? outdoorUnit.MaxLiqAdd - outdoorUnit.OriginalLiqAmount : 0);
        }

        //Helper method for CalculateAdditionalLiquidAmount(this)
        static private bool IsBetweenBc(IPipe pipe)
        {
            // Only plot connectors have ports to inspect; any other pipe counts as not between
            // BCs.
            var c = pipe as PlotConnector;
            if (c == null) { return false; }

            // Both ends are checked symmetrically, so the connector's direction does not matter.
            PlotElement containing = c.StartPort.ParentElement;
            PlotElement other = c.TargetPort.ParentElement;

            //check if one of the dev types is a BC having
            //dev port to the other port -> consider to be BC-BC
            if ((containing is PlotElementMasterBC && c.StartPort == (containing as PlotElementMasterBC).PortToSlave) ||
                (other is PlotElementMasterBC && c.TargetPort == (other as PlotElementMasterBC).PortToSlave))
            {
                return true;
            }
            //check if dev port of a BC is connected to a heat pipe node
            if ((containing is PlotElementSlaveBC && c.StartPort == (containing as PlotElementSlaveBC).PortToAncestors) ||
                (other is PlotElementSlaveBC && c.TargetPort == (other as PlotElementSlaveBC).PortToAncestors))
            {
                return true;
            }

            //check if both conns point to heat pipe node and the other is a heat pipe
            var cdDist = containing.GetBranchLoad();
            var cdThis = other.GetBranchLoad();
            if (CSet.In(CalculationDataConstrains.SlaveBCInBranch, cdDist.Constrains)
                && !CSet.In(CalculationDataConstrains.MasterBCInBranch, cdDist.Constrains))
            {
                return true;
            }

            if (CSet.In(CalculationDataConstrains.SlaveBCInBranch, cdThis.Constrains)
                && !CSet.In(CalculationDataConstrains.MasterBCInBranch, cdThis.Constrains))
            {
                return true;
            }
            return false;
        }

        private OutdoorUnitSeries ConvertToSeries(CoolingCycleSeriesPreset preset)
        {
            switch (preset)
            {
                // Both R2 presets map to the same series; the refrigerant part is applied
                // separately in ChangeSeries.
                case CoolingCycleSeriesPreset.S:
                    return OutdoorUnitSeries.S;
                case CoolingCycleSeriesPreset.Y:
                    return OutdoorUnitSeries.Y;
                case CoolingCycleSeriesPreset.R2R32:
                case CoolingCycleSeriesPreset.R2R410A:
                    return OutdoorUnitSeries.R2;
                default:
                    return OutdoorUnitSeries.Undefined;
            }
        }

        public List<PlotElement> PreviewChangeSeries(CoolingCycleSeriesPreset preset)
        {
            var series = ConvertToSeries(preset);
            // An unmapped preset previews no removals.
            if (series == OutdoorUnitSeries.Undefined)
            {
                return new List<PlotElement>();
            }
            else
            {
                // Lists the elements whose series flags do not include the target series, i.e.
                // exactly what ChangeSeries would remove.
                return PlotElements.Where(p => !p.Series.HasFlag(series)).ToList();
            }
        }

        public void ChangeSeries(CoolingCycleSeriesPreset preset)
        {
            var series = ConvertToSeries(preset);
            // The selection is materialized first, so removing elements from their floors does not
            // alter the sequence being iterated.
            foreach (var elem in PlotElements.Where(p => !p.Series.HasFlag(series)).ToList())
            {
                // elem.ParentFloor might be null if elem is not on a floor
                elem.ParentFloor?.RemovePlotElement(elem);
            }
            // Set after removal; if an outdoor unit remains, its series still overrides this
            // stored value.
            Series = series;
            // Only the R2 presets fix a preferred refrigerant; any other preset clears it so
            // Refrigerant falls back to the outdoor unit's default.
            switch (preset)
            {
                case CoolingCycleSeriesPreset.R2R32:
                    PreferredRefrigerant = RefrigerantType.R32;
                    break;

                case CoolingCycleSeriesPreset.R2R410A:
                    PreferredRefrigerant = RefrigerantType.R410A;
                    break;

                default:
                    PreferredRefrigerant = null;
                    break;
            }
        }

        /// <summary>
        /// Undoes the constructor's subscriptions; subtracting a handler that is not subscribed has
        /// no effect, so calling this twice is harmless.
        /// </summary>
        public void Cleanup()
        {
            PlotElement.AddedToCycle -= PlotElement_AddedToCycle;
            PlotElement.RemovedFromCycle -= PlotElement_RemovedFromCycle;
            Floor.PlotElementAdded -= Floor_PlotElementAdded;
        }

        private void PlotElement_AddedToCycle(object sender, EventArgs e)
        {
            // Only outdoor units joining this cycle matter, since the outdoor unit drives Series
            // and therefore the name suffix and preset.
            if (sender is PlotElementOutdoorUnit outdoor && outdoor.Cycle == this)
            {
                OnPropertyChanged(nameof(NameWithSystem));
                OnPropertyChanged(nameof(SeriesPreset));
            }
        }

        private void PlotElement_RemovedFromCycle(object sender, EventArgs e)
        {
            // No cycle check here: removing an outdoor unit from any cycle refreshes these
            // properties on every cycle.
            if (sender is PlotElementOutdoorUnit)
            {
                OnPropertyChanged(nameof(NameWithSystem));
                OnPropertyChanged(nameof(SeriesPreset));
            }
        }

        private void Floor_PlotElementAdded(object sender, PlanItemEventArgs e)
        {
            // Any outdoor unit added to any floor triggers a refresh on every cycle.
            if (e?.PlanElement is PlotElementOutdoorUnit)
            {
                OnPropertyChanged(nameof(NameWithSystem));
                OnPropertyChanged(nameof(SeriesPreset));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public IEnumerable<UnitAddress> FindAddresses()
        {
            // Distinct drops addresses shared by several elements; the result is lazy and is
            // enumerated by UnitAddress.ChangeControlSystem.
            return PlotElements.SelectMany(p => p.GetAllAddresses()).Distinct();
        }
    }
}
