/*
 * Writes the project's parts list to a CSV file. Without the Crm flag, the list comes from
 * PartListBuilder over all cooling cycles. With it, ExportCsv walks each control system,
 * collecting its remote controls and, for each cycle, the outdoor unit, its accessories and the
 * plot tree beneath it through recursive AddChildElement. Each batch goes to WriteItems, which
 * groups items by product code and emits rows in a fixed category order; AddRow lays out the
 * columns according to the option flags. A failed file write shows an error box instead of
 * throwing.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using BelmeVan.Forms;
using Misaro.Core;
using Misaro.Data;
using Misaro.Plot;
using Misaro.Utils;

namespace Misaro.Documents
{
	public class ExportDocument
	{
		public void ExportCsv(string filename, ExportOptions options)
		{
			CsvDocument csv;
			// With Crm set, the document is built row by row below; otherwise the ready-made part
			// list is written and the method returns, so nothing after this block runs for non-Crm
			// exports.
			if (options.HasFlag(ExportOptions.Crm))
			{
				csv = new CsvDocument();
			}
			else
			{
				csv = PartListBuilder.CreateCsv(CoolingCycle.CoolingCycles.ToArray(), PartListBuilder.DefaultOptions);
				if (!csv.WriteToFile(filename))
				{
					MsgBox.ShowError(Properties.Resources.Error_writeFile);
				}
				return;
			}
			foreach (var element in ControlSystem.ControlSystems)
			{
				// Indent is reset for each control system, so indentation changes cannot carry
				// over from one system to the next.
				csv.Indent = 0;

				if (!options.HasFlag(ExportOptions.Crm))
				{
					WriteRow(csv, options, element.Name);
				}

				if (options.HasFlag(ExportOptions.Indents))
				{
					csv.Indent++;
				}
				// The system's remote controls form their own batch, so their quantities are
				// counted apart from the cycle items.
				WriteItems(
					csv, element.RemoteControls.Select(rc => new CollectableItemWrapper(new CollectableSharedElementWrapper(rc.Data))).ToList(), options);

				if (options.HasFlag(ExportOptions.Indents))
				{
					csv.Indent--;
				}

				foreach (var cycle in element.Cycles)
				{
					if (!options.HasFlag(ExportOptions.Crm))
					{
						csv.AddEmptyRow();
						WriteRow(csv, options, cycle.NameWithSystem);
						if (options.HasFlag(ExportOptions.Indents))
						{
							csv.Indent++;
						}
						else
						{
							csv.AddEmptyRow();
						}
					}

					// Items are collected per cycle, so the same product in two cycles appears as
					// two rows, each with its own quantity.
					var items = new List<CollectableItemWrapper>();

					var outdoorUnit = cycle.OutdoorUnit;
					if (outdoorUnit != null)
					{
						AddItem(outdoorUnit, items);
						foreach (var accessory in outdoorUnit.UnitAccessories)
						{
							foreach (var product in accessory.Products)
							{
								// Outdoor unit accessory products carry the accessory title as
								// their note; they are the only items given a note here.
								AddItem(product.Item1, items, accessory.Title);
							}
						}

						foreach (var child in outdoorUnit.GetChildren())
						{
							AddChildElement(items, child, options);
						}

						// When the plan recommends at least one transmission booster, one
						// catalogue item whose product name starts with the given prefix is added;
						// if the catalogue has none, nothing is added.
						var numBoosters = PlanManager.Instance.GetNumberOfRecommendedTransmissionBoosters(cycle);
						if (numBoosters > 0)
						{
							var boosterItem = (from i in UnitDataProvider.GetExportableItems<IExportable>()
											   where i.ProductName.StartsWith("PAC-SF46EPA")
											   select i).FirstOrDefault();
							if (boosterItem != null)
							{
								AddItem(boosterItem, items);
							}
						}
					}
					WriteItems(csv, items, options);

					if (options.HasFlag(ExportOptions.Indents))
					{
						csv.Indent--;
					}
				}
				if (!options.HasFlag(ExportOptions.Crm))
				{
					csv.AddEmptyRow();
				}
			}
			// The file is written once, after all systems; a false result shows an error message.
			if (!csv.WriteToFile(filename))
			{
				MsgBox.ShowError(Properties.Resources.Error_writeFile);
			}
		}

		/// <summary>
		/// Adds items for one plot child and then recurses into its children; a child whose Element
		/// is not a PlotElement ends the walk on that branch.
		/// </summary>
		private void AddChildElement(ICollection<CollectableItemWrapper> items,
			PlotChild plotChild, ExportOptions options)
		{
			if (!(plotChild.Element is PlotElement element))
			{
				return;
			}
			var needsToAddIndoorUnitChildren = true;
			switch (element)
			{
				case PlotElementIndoorUnit i:
					{
						// Adapter units add the adapter, the unit it adapts and that unit's
						// accessory items, then break, so the adapter's own unit accessories,
						// property accessories and remote control are not added.
						if (i.UnitProperties.IsAdapter)
						{
							AddItem(i, items); // adapter indoor
							var adapted = i.AdaptedUnit;
							if (adapted != null)
							{
								AddItem(adapted, items); // adapted indoor
								foreach (var adaptedAccessory in adapted.AccessoryItems)
								{
									AddItem(adaptedAccessory, items);
								}
							}
							break;
						}
						else
						{
							if (i.LesSeries == LesSeries.VRF)
							{
								AddItem(i, items);
							}
							else
							{
								AddItem(i, items);
							}
						}
						foreach (var accessory in i.UnitAccessories)
						{
							foreach (var product in accessory.Products)
							{
								AddItem(product.Item1, items);
							}
						}

						var props = i.UnitProperties;
						if (props != null)
						{
							foreach (var accessory in props.AccessoryItems)
							{
								// When the unit has its own RC that requires a receiver,
								// accessories named SLP-2FA and PLP-6EA are left out; the LM names
								// below are left out in every case.
								if (i?.HasOwnRC() == true && (i.RC?.RequiresReceiver ?? false))
								{
									if (accessory.ProductName == "SLP-2FA")
									{
										continue;
									}
									if (accessory.ProductName == "PLP-6EA")
									{
										continue;
									}
								}
								if (accessory.ProductName == "SLP-2FALM" || accessory.ProductName == "PLP-6EALM")
								{
									continue;
								}
								AddItem(accessory, items);
							}
						}

						// The RC's data is added last, and only when the unit has an RC with data.
						var rcData = i.RC?.RCData;
						if (rcData == null)
						{
							break;
						}

						AddItem(rcData, items);
						break;
					}

				case PlotElementBranchBox box:
					{
						AddItem(box, items);
						break;
					}

				case PlotElementBC bc:
					{
						AddItem(bc, items);
						// One copy of the misc element with product code 007015 is added per join
						// adapter; for example, 3 join adapters give 3 entries, which WriteItems
						// merges into one row with quantity 3. If the catalogue lacks that code,
						// none are added.
						var numJoinAdapters = bc.GetNumJoinAdapters();
						if (numJoinAdapters > 0)
						{
							var x45 = UnitDataProvider.MiscElements.FirstOrDefault(m => m.ProductCode == "007015");
							if (x45 != null)
							{
								for (var i = 0; i < numJoinAdapters; i++)
								{
									AddItem(x45, items);
								}
							}
						}
						break;
					}

				case PlotElementMultiTPiece mtee:
					{
						AddItem(mtee, items);
						break;
					}

				case PlotElementTPiece tpiece:
					{
						// T-pieces are listed only when the TPieces option is set; their children
						// are still visited.
						if (!options.HasFlag(ExportOptions.TPieces))
						{
							break;
						}
						AddItem(tpiece, items);
						break;
					}

				default:
					{
						// Element types not matched above add no item themselves.
						needsToAddIndoorUnitChildren = false;
						break;
					}
			}
			// Whichever branch runs, each child of the element is visited recursively, so
			// descendants are collected even below element types that add no item.
			if (needsToAddIndoorUnitChildren && options.HasFlag(ExportOptions.Indents))
			{
				var children = element.GetChildren().ToList();
				if (children.Any())
				{
					foreach (var child in children)
					{
						AddChildElement(items, child, options);
					}
				}
			}
			else
			{
				foreach (var child in element.GetChildren())
				{
					AddChildElement(items, child, options);
				}
			}
		}

		/// <summary>
		/// Passing the item through the factory lets any supported source type be added; a null or
		/// empty note is stored as an empty string.
		/// </summary>
		private void AddItem(object item, ICollection<CollectableItemWrapper> items, string note = "")
		{
			var normalizedItem = CollectableItemWrapperFactory.Create(item);
			normalizedItem.Note = string.IsNullOrEmpty(note) ? "" : note;
			items.Add(normalizedItem);
		}

		/// <summary>
		/// Writes one row for a group whose representative is w and whose size is n; a wrapper
		/// without content produces no row.
		/// </summary>
		private void AddRow(CsvDocument csv, ExportOptions options, int n, CollectableItemWrapper w)
		{
			if (!(w.Content is {} element))
			{
				return;
			}
			// Crm rows hold quantity, name and SAP number, plus the note when Notes is set; other
			// rows put an optional localized category first, then name, quantity and SAP, then the
			// optional note.
			if (options.HasFlag(ExportOptions.Crm))
			{
				if (options.HasFlag(ExportOptions.Notes))
				{
					WriteRow(csv, options, n.ToString(), w.Name, w.Sap, w.Note);
				}
				else
				{
					WriteRow(csv, options, n.ToString(), w.Name, w.Sap);
				}
			}
			else
			{
				var values = new List<object>();
				if (options.HasFlag(ExportOptions.Categories))
				{
					// The category text is looked up by a resource key built from the enum name,
					// for example ProductCategory_IndoorUnits.
					values.Add(ResourceHelper.GetString("ProductCategory_" + element.Category));
				}
				values.AddRange(new object[] { w.Name, n, w.Sap });
				if (options.HasFlag(ExportOptions.Notes))
				{
					values.Add(w.Note);
				}
				WriteRow(csv, options, values.ToArray());
			}
		}

		private void WriteRow(CsvDocument csv, ExportOptions options, params object[] values)
		{
			csv.AddRow(values);
		}

		/// <summary>
		/// Within each category, items are grouped by UniqueId; the group size becomes the
		/// quantity, and the first item supplies name, SAP and note. For example, two wrappers for
		/// the same indoor unit plus one outdoor unit give an outdoor row with 1, then an indoor
		/// row with 2.
		/// </summary>
		private void WriteItems(
			CsvDocument csv, IEnumerable<CollectableItemWrapper> items, ExportOptions options)
		{
			// Holds the product codes written by the category passes; the last pass skips any
			// group whose code is listed here, even if some of its items had another category or
			// none.
			var added = new List<string>();
			// outdoor units
			foreach (var item in items.Where(i => i.Content?.Category == ProductCategories.OutdoorUnits).GroupBy(i => i.UniqueId))
			{
				var first = item.FirstOrDefault();
				if (first == null)
				{
					continue;
				}
				AddRow(csv, options, item.Count(), first);
				added.Add(first.UniqueId);
			}
			// outdoor unit accessory
			foreach (var item in items.Where(i => i.Content?.Category == ProductCategories.OutdoorUnitAccessories).GroupBy(i => i.UniqueId))
			{
				var first = item.FirstOrDefault();
				if (first == null)
				{
					continue;
				}
				AddRow(csv, options, item.Count(), first);
				added.Add(first.UniqueId);
			}
			// indoor units
			foreach (var item in items.Where(i => i.Content?.Category == ProductCategories.IndoorUnits).GroupBy(i => i.UniqueId))
			{
				var first = item.FirstOrDefault();
				if (first == null)
				{
					continue;
				}
				AddRow(csv, options, item.Count(), first);
				added.Add(first.UniqueId);
			}
			// indoor unit accessories
			foreach (var item in items.Where(i => i.Content?.Category == ProductCategories.IndoorUnitAccessories).GroupBy(i => i.UniqueId))
			{
				var first = item.FirstOrDefault();
				if (first == null)
				{
					continue;
				}
				AddRow(csv, options, item.Count(), first);
				added.Add(first.UniqueId);
			}
			// device RCs
			foreach (var item in items.Where(i => i.Content?.Category == ProductCategories.DeviceRCs).GroupBy(i => i.UniqueId))
			{
				var first = item.FirstOrDefault();
				if (first == null)
				{
					continue;
				}
				AddRow(csv, options, item.Count(), first);
				added.Add(first.UniqueId);
			}
			// BCs
			foreach (var item in items.Where(i => i.Content?.Category == ProductCategories.BCs).GroupBy(i => i.UniqueId))
			{
				var first = item.FirstOrDefault();
				if (first == null)
				{
					continue;
				}
				AddRow(csv, options, item.Count(), first);
				added.Add(first.UniqueId);
			}
			// BC accessories
			foreach (var item in items.Where(i => i.Content?.Category == ProductCategories.BCParts).GroupBy(i => i.UniqueId))
			{
				var first = item.FirstOrDefault();
				if (first == null)
				{
					continue;
				}
				AddRow(csv, options, item.Count(), first);
				added.Add(first.UniqueId);
			}
			// add remaining items that have not been added yet
			foreach (var item in items.GroupBy(i => i.UniqueId))
			{
				var first = item.FirstOrDefault();
				if (first == null || added.Contains(first.UniqueId))
				{
					continue;
				}
				AddRow(csv, options, item.Count(), first);
			}
		}
	}
}
