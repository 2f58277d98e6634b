/*
 * Builds an ordered flat list of wiring elements for one cooling cycle, then derives
 * remote-control groups and per-pair schematic option lists from it for binding. The constructor
 * walks the outdoor unit's child tree depth-first through AddElements and AddChildElement, then
 * marks the last element. CreateGroups and CreateSchematics both read Elements. Static events on
 * RemoteControlDevice and WiringElementIndoorUnit later rebuild groups or schematics. Because
 * those events are static, Cleanup must run to unsubscribe the handlers and release elements and
 * groups.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Misaro.Annotations;
using Misaro.Core;
using Misaro.Data;
using Misaro.Plot;

namespace Misaro.Wiring.ViewModel
{
	public class WiringCycleViewModel : INotifyPropertyChanged
	{
		#region Fields

		private ObservableCollection<WiringElement> _elements;

		private WiringElementOutdoorUnit _outdoorUnit;

		private double _scale;

		private ObservableCollection<WiringGroup> _groups;

		/// <summary>
		/// Each entry pairs a pair index with that pair's option tuples; Item5 of an option tuple
		/// is the key used to drop duplicates.
		/// </summary>
		private ObservableCollection<Tuple<int, List<Tuple<ElementSharedData, string, string, string, string>>>> _schematics;

		#endregion

		#region Constructor

		public WiringCycleViewModel(CoolingCycle cycle, bool printMode)
		{
			Cycle = cycle;
			// PrintMode has to be set before InitializeCycles, because AddElements reads it to
			// decide whether to insert spacers.
			PrintMode = printMode;
			Elements = new ObservableCollection<WiringElement>();

			InitializeCycles();

			// The event is static, so this instance stays reachable from it until Cleanup removes
			// the handler.
			WiringElementIndoorUnit.AnyUnitAccessoriesCollectionChanged += WiringElementIndoorUnit_AnyUnitAccessoriesCollectionChanged;
		}

		#endregion

		#region Properties

		public CoolingCycle Cycle { get; }

		public WiringElementOutdoorUnit OutdoorUnit
		{
			get => _outdoorUnit;
			set
			{
				_outdoorUnit = value;
				OnPropertyChanged();
			}
		}

		public ObservableCollection<WiringElement> Elements
		{
			get => _elements;
			set
			{
				_elements = value;
				OnPropertyChanged();
			}
		}

		public ObservableCollection<WiringGroup> Groups
		{
			get => _groups;
			set
			{
				_groups = value;
				OnPropertyChanged();
			}
		}

		public ObservableCollection<Tuple<int, List<Tuple<ElementSharedData, string, string, string, string>>>> Schematics
		{
			get => _schematics;
			set
			{
				_schematics = value;
				OnPropertyChanged();
			}
		}

		public bool PrintMode { get; set; }

		#endregion

		#region Private methods

		private void InitializeCycles()
		{
			AddElements(Cycle);
			// With no outdoor unit or no children, Elements stays empty and the method returns
			// here. Groups and Schematics then stay null, and the RemoteControlDevice events are
			// never subscribed.
			WiringElement lastElement = Elements?.LastOrDefault();
			if (lastElement is null)
			{
				return;
			}

			lastElement.IsLast = true;

			CreateGroups();
			CreateSchematics();

			RemoteControlDevice.DataChanged += RemoteControlDevice_DataChanged;
			RemoteControlDevice.GroupChanged += RemoteControlDevice_DataChanged;
		}

		private void CreateGroups()
		{
			CleanupGroups();
			ObservableCollection<WiringGroup> groups = new ObservableCollection<WiringGroup>();
			// Only indoor units with an RC group above zero count, and only groups with at least
			// two members. For example, units in groups 1, 1 and 2 give one WiringGroup named "1";
			// group 2 is dropped.
			foreach (IGrouping<uint?, WiringElementIndoorUnit> indoorUnitGroup in Elements
				.OfType<WiringElementIndoorUnit>()
				.Where(we => we.IndoorUnit?.RC is { Group: > 0 })
				.GroupBy(we => we.IndoorUnit?.RC?.Group)
				.Where(gr => gr.Count() > 1))
			{
				WiringGroup group = new WiringGroup { Name = indoorUnitGroup.Key.ToString() };
				foreach (WiringElementIndoorUnit unit in indoorUnitGroup)
				{
					group.AddElement(unit);
				}
				groups.Add(group);
			}

			Groups = groups;
		}

		private void CreateSchematics()
		{
			// The old collection is emptied before being replaced, so views still bound to the old
			// instance see it empty.
			Schematics?.Clear();

			ObservableCollection<Tuple<int, List<Tuple<ElementSharedData, string, string, string, string>>>> schematics = new ObservableCollection<Tuple<int, List<Tuple<ElementSharedData, string, string, string, string>>>>();
			int schIdx = 0;
			// Elements are taken in pairs, spacers included. schIdx advances for every pair, even
			// when a pair yields no options, so it always equals i/2. For example, five elements
			// form pairs 0, 1 and 2; if pair 1 has no options, only 0 and 2 are added.
			for (int i = 0; i < Elements.Count; i += 2)
			{
				List<Tuple<ElementSharedData, string, string, string, string>> opts = new List<Tuple<ElementSharedData, string, string, string, string>>();
				for (int j = 0; j < 2; j++)
				{
					int idx = i + j;
					if (idx < Elements.Count)
					{
						if (Elements[idx] is WiringElementIndoorUnit iu)
						{
							var cn51Opt = iu.Cn51Option;
							// Within a pair, options are added in CN51, CN52, CN32 order, and any
							// option whose Item5 string is already present is skipped.
							if (cn51Opt != null && !opts.Any(t => t.Item5 == cn51Opt.Item5))
							{
								opts.Add(cn51Opt);
							}
							var cn52Opt = iu.Cn52Option;
							if (cn52Opt != null && !opts.Any(t => t.Item5 == cn52Opt.Item5))
							{
								opts.Add(cn52Opt);
							}
							var cn32Opt = iu.Cn32Option;
							if (cn32Opt != null && !opts.Any(t => t.Item5 == cn32Opt.Item5))
							{
								opts.Add(cn32Opt);
							}
						}
					}
				}

				if (opts.Any())
				{
					schematics.Add(new Tuple<int, List<Tuple<ElementSharedData, string, string, string, string>>>(schIdx, opts));
				}

				schIdx++;
			}

			Schematics = schematics;
		}

		private void AddElements(CoolingCycle cycle)
		{
			PlotElementOutdoorUnit outdoorunit = cycle.OutdoorUnit;
			if (outdoorunit is null)
			{
				return;
			}

			List<WiringElement> elements = new List<WiringElement>();

			OutdoorUnit = new WiringElementOutdoorUnit(outdoorunit);
			// One booster element is added for each returned value; the value itself is unused.
			// All boosters come before the tree's elements.
			foreach (int booster in outdoorunit.GetTransmissionBoosters())
			{
				elements.Add(new WiringElementTransmissionBooster());
			}

			// Get the children from the outdoor unit, add the element.
			// Recursively run through all possible children and add them as well
			foreach (PlotChild plotChild in outdoorunit.GetChildren().ToList())
			{
				AddChildElement(elements, plotChild);
			}

			// We have to run through the Elements once more to add the proper group to each WiringElementIndoorUnit
			// Create list with elements to replace current elements.
			List<WiringElement> newElements = new List<WiringElement>();
			// Create a list to add indoor units with the same GroupName, to allow sorting
			List<WiringElementIndoorUnit> indoorUnits = new List<WiringElementIndoorUnit>();
			// Each consecutive run of indoor units is sorted by GroupName, while non-indoor
			// elements keep their places and separate the runs. For example, [BC, IU "b", IU "a",
			// BranchBox, IU "c"] becomes [BC, IU "a", IU "b", BranchBox, IU "c"].
			foreach (var element in elements)
			{
				if (element is WiringElementIndoorUnit indoorUnit)
				{
					indoorUnits.Add(indoorUnit);
					continue;
				}

				// Check if last list of indoor units needs to be added
				if (indoorUnits.Any())
				{
					newElements.AddRange(indoorUnits.OrderBy(e => e.IndoorUnit.GroupName).ToList());
					indoorUnits.Clear();
				}

				// Add non-indoor unit
				newElements.Add(element);
			}

			// Add last indoor units
			if (indoorUnits.Any())
			{
				newElements.AddRange(indoorUnits.OrderBy(e => e.IndoorUnit.GroupName).ToList());
			}

			elements = newElements;
			if (this.PrintMode)
			{
				// The bound is rechecked against the growing list, so a spacer follows every six
				// elements. For example, 14 elements get spacers at indices 6 and 13, ending with
				// 16 items; no spacer is ever placed at the end.
				for (int i = 6; i < elements.Count; i += 7)
				{
					elements.Insert(i, new WiringSpacer());
				}
			}

			Elements = new ObservableCollection<WiringElement>(elements);
		}

		/// <summary>
		/// Depth-first pre-order: the parent is added before its descendants. A branch box returns
		/// without visiting its children. Indoor units and BC elements recurse, and unmatched
		/// element types add nothing but still recurse.
		/// </summary>
		private void AddChildElement(ICollection<WiringElement> elements, PlotChild plotChild)
		{
			PlotElement plotElement = plotChild.Element;
			if (plotElement is null)
			{
				return;
			}

			switch (plotElement)
			{
				case PlotElementIndoorUnit plotelementIndoorUnit:
					{
						if (plotelementIndoorUnit.UnitProperties.IsAdapter)
						{
							elements.Add(new WiringElementAdapter(plotelementIndoorUnit));
						}
						else
						{
							elements.Add(new WiringElementIndoorUnit(plotelementIndoorUnit));
						}

						break;
					}
				case PlotElementBranchBox plotElementBranchBox:
					{
						if (plotElementBranchBox.BranchBoxProperties.NumPorts == 3)
						{
							elements.Add(new WiringElementBranchBox3(plotElementBranchBox));
						}
						else
						{
							elements.Add(new WiringElementBranchBox5(plotElementBranchBox));
						}

						return;
					}

				case PlotElementBC plotElementBC:
					{
						elements.Add(new WiringElementBc(plotElementBC));
						break;
					}
			}

			foreach (PlotChild plotElementChild in plotElement.GetChildren())
			{
				AddChildElement(elements, plotElementChild);
			}
		}

		private void CleanupGroups()
		{
			// Each group is cleaned before the collection is cleared; a null or empty Groups is
			// left as is.
			if (Groups?.Any() == true)
			{
				foreach (WiringGroup group in Groups)
				{
					group.Cleanup();
				}
				Groups.Clear();
			}
		}

		/// <summary>
		/// Undoes the three static subscriptions, then releases schematics, groups and each
		/// element. The instance should not be used after this call.
		/// </summary>
		public void Cleanup()
		{
			RemoteControlDevice.DataChanged -= RemoteControlDevice_DataChanged;
			RemoteControlDevice.GroupChanged -= RemoteControlDevice_DataChanged;
			WiringElementIndoorUnit.AnyUnitAccessoriesCollectionChanged -= WiringElementIndoorUnit_AnyUnitAccessoriesCollectionChanged;
			Schematics?.Clear();
			CleanupGroups();
			if (Elements != null)
			{
				foreach (WiringElement element in Elements)
				{
					element.Cleanup();
				}
				Elements.Clear();
			}
		}

		#endregion

		#region Event methods

		/// <summary>
		/// Shared by both DataChanged and GroupChanged; either one rebuilds the groups from the
		/// current Elements.
		/// </summary>
		private void RemoteControlDevice_DataChanged(object sender, EventArgs e)
		{
			CreateGroups();
		}

		private void WiringElementIndoorUnit_AnyUnitAccessoriesCollectionChanged(object sender, EventArgs e)
		{
			CreateSchematics();
		}
		#endregion



		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		[NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		#endregion
	}
}
