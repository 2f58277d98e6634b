/*
 * Serializes the plan held by PlanManager and its static registries into an ACPlan XML document
 * and rebuilds the plan from one, and also imports and exports the price list stored in it.
 * SavePlanFile writes all sections in one pass through a writer from a FileFormat container and
 * stores floor bitmaps beside the XML. LoadPlan reads the sections in dependency order: plan
 * properties, control systems, cooling cycles, then floors with their elements. Stored positions
 * are corrected through _positionsCorrections, and element placement is queued on _callbacks.
 * Connector nodes wait in _connectorXml until each floor raises PlotLayerLoaded. When
 * _floorsInUpdateQueue reaches zero, OnAllFloorsComplete waits for rendering and clears IsLoading,
 * which raises LoadPlanCompleted.
 */
using Misaro.BlackBoxCommunication;
using Misaro.Data;
using Misaro.Floorplan;
using Misaro.IO;
using Misaro.Plot;
using Misaro.Properties;
using Misaro.Tools;
using Misaro.Tracing;
using Misaro.Utils;
using BelmeVan.Core;
using BelmeVan.Forms;
using BelmeVan.Utils;
using BelmeVan.Xml;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;

namespace Misaro.Core
{
	/// <summary>
	/// LoadPlan clears and refills _connectorXml, _positionsCorrections and _floorsInUpdateQueue
	/// when it starts, and the per-floor handler and the element creators read them afterwards. The
	/// loading flag and the completion event are static, so every PlanLoader instance shares them.
	/// </summary>
	public class PlanLoader
	{
		/// <summary>
		/// Maps each loaded Floor to the XmlNodeList of its Connectors/Connector nodes. LoadPlan
		/// fills it and floor_PlotLayerLoaded reads it, because connectors are only built after the
		/// floor's plot layer has placed its elements.
		/// </summary>
		private readonly Hashtable _connectorXml;
		/// <summary>
		/// Counts the floors whose PlotLayerLoaded has not fired yet. LoadPlan sets it to the floor
		/// node count and each handled floor counts it down; with 3 floors it goes 3, 2, 1, 0, and
		/// the step to 0 runs OnAllFloorsComplete.
		/// </summary>
		private int _floorsInUpdateQueue;

		/// <summary>
		/// Collects deferred Rotate, X and Y calls per floor from the element creators.
		/// floor_PlotLayerLoaded flushes them for its floor before it builds any connectors.
		/// </summary>
		private readonly CallbackHelper _callbacks;
		private readonly Hashtable _replacedElements;

		/// <summary>
		/// Point transforms added while reading PlanProperties, one for each parsed DrawingArea
		/// node. They are applied to every loaded element position and connector vertex; when the
		/// list is empty, positions are used exactly as stored.
		/// </summary>
		private List<Func<Point, Point>> _positionsCorrections;

		/// <summary>
		/// Static, so the flag is shared by all loader instances; it is only changed through the
		/// IsLoading setter.
		/// </summary>
		private static bool _isLoading;

		/// <summary>
		/// Raised with a null sender each time IsLoading is set to false, which LoadPlan's
		/// post-processing does once all floors and elements have loaded.
		/// </summary>
		public static event EventHandler<EventArgs> LoadPlanCompleted;

		/// <summary>
		/// Gets whether our planfile loading completed or not.
		/// Will raise the LoadPlanCompleted event.
		/// <code lang="C#">
		/// PlanLoader.LoadPlanCompleted += MyHandler;
		/// private static void MyHandler(object sender, EventArgs e) {
		///     // loading has completed, we can process our addition...
		/// }
		/// </code>
		/// </summary>
		public static bool IsLoading {
			get { return _isLoading; }
			// Assigning false raises LoadPlanCompleted even when the flag was already false;
			// assigning true raises nothing.
			private set {
				_isLoading = value;

				// if we are not loading something we conclude a completion
				if ( !_isLoading ) {
					// Fire a load plan completed event
					LoadPlanCompleted?.Invoke( null, EventArgs.Empty );
				}
			}
		}

		/// <summary>
		/// The two Hashtables and the callback helper are readonly and created once here, so
		/// LoadPlan clears _connectorXml and _replacedElements rather than replacing them.
		/// </summary>
		public PlanLoader()
		{
			_connectorXml = new Hashtable();
			_callbacks = new CallbackHelper();
			_replacedElements = new Hashtable();
		}

		/// <summary>
		/// Writes a PriceList element with one ProductItem per exportable that has a non-empty
		/// product code and a non-zero price. Prices are written in invariant format so
		/// InitPriceList can parse them back. Items priced 0 are left out; after an OverwriteAll
		/// import those items end at 0 again, so the round trip keeps them unchanged.
		/// </summary>
		private void CreatePriceListXML( XmlTextWriter w )
		{
			w.WriteStartElement( "PriceList" );

			var exportables = UnitDataProvider.GetExportableItems<IExportable>().Where( i => i.ProductCode != "" && i.Price != 0 );

			foreach ( var item in exportables ) {
				w.WriteStartElement( "ProductItem" );
				w.WriteAttributeString( "ProductCode", item.ProductCode );
				w.WriteAttributeString( "Price", item.Price.ToInvariantString() );
				w.WriteEndElement();
			}

			w.WriteEndElement();
		}

		/// <summary>
		/// Writes a standalone price-list file: the ACPlan root from CreateDefaultXmlHeader,
		/// holding only the PriceList element. Returns false if any step throws and true otherwise.
		/// LoadPriceList reads such a file back when it has the price-list extension.
		/// </summary>
		public bool SavePriceList( string filename )
		{
			try {
				var w = new XmlTextWriter( filename, Encoding.UTF8 );

				CreateDefaultXmlHeader( w );
				CreatePriceListXML( w );

				// CreatePriceListXML has already closed its own PriceList element, so this call
				// closes the ACPlan root that CreateDefaultXmlHeader opened.
				w.WriteEndElement(); // ACPlan
				w.Flush();
				w.Close();
			}
			catch {
				return false; // on fails
			}

			return true; // on success
		}

		/// <summary>
		/// Writes the XML declaration with single-quoted attributes and opens the ACPlan root,
		/// which the caller has to close. LoadPlan recognises a plain .kpml XML file by exactly
		/// this declaration text on its first line.
		/// </summary>
		private void CreateDefaultXmlHeader( XmlTextWriter w )
		{
			w.WriteProcessingInstruction( "xml", "version='1.0' encoding='UTF-8'" );
			// The formatting is set after the declaration but still applies to every element
			// written afterwards, giving indented output.
			w.Formatting = Formatting.Indented;

			w.WriteStartElement( "ACPlan" );
		}

		/// <summary>
		/// Writes a Setting element with a Name attribute and a Value child. Strings are written as
		/// they are, and numbers go through the invariant culture so that 1.5 is not written as
		/// "1,5" under a comma culture; any other value goes through ToString. With writeCData the
		/// value is placed in a CDATA section instead of escaped text. Nothing is written when the
		/// resulting string is null.
		/// </summary>
		private void WriteUserSetting( XmlWriter w, string strName, object oValue, bool writeCData = false )
		{
			string strValue;

			if ( oValue is string ) {
				strValue = (string)oValue;
			}
			else if ( oValue.IsNumber() ) {
				strValue = oValue.ToInvariantString();
			}
			else {
				strValue = oValue.ToString();
			}

			if ( strValue != null ) {
				w.WriteStartElement( "Setting" ); // UserSettings
				w.WriteAttributeString( "Name", strName );

				if ( writeCData ) {
					w.WriteStartElement( "Value" );
					w.WriteCData( strValue );
					w.WriteEndElement();
				}
				else {
					w.WriteElementString( "Value", strValue );
				}

				w.WriteEndElement(); // UserSettings
			}
		}

		/// <summary>
		/// Applies one setting read from UserSettings back onto PlanManager. Only the two names
		/// SavePlanFile writes are recognised; any other name, and a null name or value, is
		/// ignored. Values go through bool.Parse, which accepts "True" or "False" in any letter
		/// case and throws FormatException on other text.
		/// </summary>
		private void SetSetting( string strName, string strValue )
		{
			if ( strName == null || strValue == null ) {
				return;
			}


			switch ( strName ) {
				case "AutoPipeLength":
					PlanManager.Instance.AutoPipeLength = bool.Parse( strValue );
					break;

				case "ExpertMode":
					PlanManager.Instance.ExpertMode = bool.Parse( strValue );
					break;
			}
		}

		/// <summary>
		/// Public save entry point. It stamps the modification date and file name on PlanManager,
		/// and while the project name is still the default it takes the file name without
		/// extension, so "Office.kpml" gives "Office". It then writes the file and updates the
		/// recent-files list. IsChangedPlan is cleared only after SavePlanFile returns, so an
		/// exception while writing leaves the plan marked as changed.
		/// </summary>
		public void SavePlan( string filename )
		{
			PlanManager.Instance.ModificationDate = DateTime.Now;
			PlanManager.Instance.ProjectFilename = filename;

			if ( PlanManager.Instance.IsDefaultProjectName ) {
				PlanManager.Instance.ProjectName = System.IO.Path.GetFileNameWithoutExtension( filename );
			}

			SavePlanFile( filename );

			WindowMain.Instance.UpdateRecentFiles( filename );

			// saving denotes the success, after that we do not need an update call for the plan
			PlanManager.Instance.IsChangedPlan = false;
		}

		/// <summary>
		/// Writes the whole plan into a FileFormat container. Under ACPlan the order is FileInfo,
		/// PlanProperties, UserSettings, GlobalControlItems, ControlSystems, CoolingCycles and
		/// Floors, then NonPlotElements and Ducts when they are not empty, then PriceList. Every
		/// start call needs its matching end call in this order. One missing end call would nest
		/// all later sections under the wrong parent, and LoadPlan's absolute paths such as
		/// ACPlan/Floors/Floor would no longer find them.
		/// </summary>
		public void SavePlanFile( string filename )
		{
			PlanManager pm = PlanManager.Instance;
			var file = FileFormat.Write( filename );

			XmlTextWriter w = file.SetDataXml();

			CreateDefaultXmlHeader( w );

			// BEGIN: FileInfo
			w.WriteStartElement( "FileInfo" );
			// Version, culture and data version are written for reference; the loading code in
			// this class does not read FileInfo.
			w.WriteAttributeString( "Version", Assembly.GetExecutingAssembly().GetName().Version.ToString() );
			w.WriteAttributeString( "Culture", System.Globalization.CultureInfo.CurrentCulture.Name );
			w.WriteAttributeString( "DataVersion", Properties.Settings.Default.DataVersion );
			w.WriteEndElement();
			// END: FileInfo

			// BEGIN: PlanProperties
			w.WriteStartElement( "PlanProperties" );
			w.WriteAttributeString( "ThirdPartyTPieces", TPieceSharedData.IsThirdParty.ToString() );
			// Frequency and MaxCapacity are stored as their selected items. LoadPlan restores each
			// one only when the stored value is among the choices available at load time.
			w.WriteAttributeString( "Frequency", pm.Frequency.SelectedItem.ToString( CultureInfo.InvariantCulture ) );
			// Only active view options are listed, separated by commas. LoadPlan first turns every
			// option off and then turns on the listed ones, so any option absent from the list
			// loads as off.
			w.WriteAttributeString( "ViewOptions", string.Join( ",", pm.GetAllViewOptions().Where( v => pm.IsActiveViewOption( v ) ).ToList() ) );
			w.WriteAttributeString( "PlotScale", pm.PlotScale.ToString( CultureInfo.InvariantCulture ) );
			w.WriteAttributeString( "ItemScale", pm.ItemScale.ToString( CultureInfo.InvariantCulture ) );

			w.WriteStartElement( "CapacitySetting" );
			w.WriteAttributeString( "IndoorUnitOperate", false.ToString() ); // will always be false
			w.WriteAttributeString( "MaxCapacity", pm.MaxCapacity.SelectedItem.ToString( CultureInfo.InvariantCulture ) );
			w.WriteEndElement();

			// BEGIN: DesignConditions
			w.WriteStartElement( "DesignCondition" );
			w.WriteAttributeString( "CoolingOutdoorDryBulbTemperature", pm.CoolingOutdoorDryBulbTemperature.ToString( CultureInfo.InvariantCulture ) );
			w.WriteAttributeString( "HeatingOutdoorWetBulbTemperature", pm.HeatingOutdoorWetBulbTemperature.ToString( CultureInfo.InvariantCulture ) );
			w.WriteAttributeString( "CoolingIndoorWetBulbTemperature", pm.CoolingIndoorWetBulbTemperature.ToString( CultureInfo.InvariantCulture ) );
			w.WriteAttributeString( "HeatingIndoorDryBulbTemperature", pm.HeatingIndoorDryBulbTemperature.ToString( CultureInfo.InvariantCulture ) );
			w.WriteAttributeString( "CoolingInletWaterTemperature", pm.CoolingInletWaterTemperature.ToString( CultureInfo.InvariantCulture ) );
			w.WriteAttributeString( "HeatingInletWaterTemperature", pm.HeatingInletWaterTemperature.ToString( CultureInfo.InvariantCulture ) );
			w.WriteAttributeString( "CoolingIndoorDryBulbTemperature", pm.CoolingIndoorDryBulbTemperature.ToString( CultureInfo.InvariantCulture ) );
			w.WriteAttributeString( "HeatingOutdoorDryBulbTemperature", pm.HeatingOutdoorDryBulbTemperature.ToString( CultureInfo.InvariantCulture ) );
			w.WriteEndElement();
			// END: DesignCondition

			w.WriteStartElement( "ProjectName" );
			// The CDATA section keeps the project text verbatim. LoadPlan reads it back from the
			// PlanProperties child nodes through InnerText.
			w.WriteCData( PlanManager.Instance.ProjectName );
			w.WriteEndElement();

			w.WriteStartElement( "ProjectDescription" );
			w.WriteCData( PlanManager.Instance.ProjectDescription );
			w.WriteEndElement();

			// BEGIN: Date
			w.WriteStartElement( "Date" );
			// Dates use the fixed pattern "dd-M-yyyy HH:mm". LoadPlan reads them with
			// DateTime.TryParse, so text that does not parse in the current culture leaves the
			// existing date in place.
			w.WriteAttributeString( "Created", PlanManager.Instance.CreationDate.ToString( "dd-M-yyyy HH:mm" ) );
			w.WriteAttributeString( "Modified", PlanManager.Instance.ModificationDate.ToString( "dd-M-yyyy HH:mm" ) );
			w.WriteEndElement();
			// END: Date

			// BEGIN: DrawingArea
			w.WriteStartElement( "DrawingArea" );
			// The drawing area is stored in pixels together with PixelPerMeter. A loader can
			// therefore convert it to meters (pixels / PixelPerMeter) and rescale positions when
			// the pixel density differs; see the DrawingArea case in LoadPlan.
			Size drawingArea = PlanManager.Instance.GetAccumulatedDrawingArea();
			w.WriteAttributeString( "DrawingAreaWidth", drawingArea.Width.ToInvariantString() );
			w.WriteAttributeString( "DrawingAreaHeight", drawingArea.Height.ToInvariantString() );
			w.WriteAttributeString( "PixelPerMeter", PlanManager.Instance.PixelPerMeter.ToInvariantString() );
			w.WriteAttributeString( "GridWidthMeters", PlanManager.Instance.GridWidthMeters.ToInvariantString() );
			w.WriteEndElement();
			// END: DrawingArea

			// BEGIN: SmallestRoom
			w.WriteStartElement( "SmallestRoom" );
			// Written as invariant strings. On load, _TryConvertAndParse also accepts a comma as
			// the decimal separator, and all three values must parse or none is applied.
			w.WriteAttributeString( "Length", PlanManager.Instance.SmallestRoom.Length.ToInvariantString() );
			w.WriteAttributeString( "Width", PlanManager.Instance.SmallestRoom.Width.ToInvariantString() );
			w.WriteAttributeString( "Height", PlanManager.Instance.SmallestRoom.Height.ToInvariantString() );
			w.WriteEndElement();
			// END: SmallestRoom

			w.WriteEndElement();
			// END: PlanProperties

			// BEGIN: UserSettings
			w.WriteStartElement( "UserSettings" );
			// Both settings are bools written by WriteUserSetting; LoadPlan applies them back
			// through SetSetting.
			WriteUserSetting( w, "AutoPipeLength", PlanManager.Instance.AutoPipeLength );
			WriteUserSetting( w, "ExpertMode", PlanManager.Instance.ExpertMode );
			w.WriteEndElement();
			// END: UserSettings

			// BEGIN: GlobalControlItems
			w.WriteStartElement( "GlobalControlItems" );
			// Global control items use the ControlItem tag. LoadPlan rebuilds them into
			// GlobalControlItems from ACPlan/GlobalControlItems/ControlItem, before the control
			// systems.
			foreach ( SystemRemoteControl item in ControlSystem.GlobalControlItems ) {
				WriteSystemControl( "ControlItem", item, w );
			}
			w.WriteEndElement();
			// END: GlobalControlItems

			// BEGIN: ControlSystems
			w.WriteStartElement( "ControlSystems" );
			// Each control system stores only its UId and its remote controls; cooling cycles
			// point back to it through their ControlSystemId attribute.
			foreach ( ControlSystem item in ControlSystem.ControlSystems ) {

				w.WriteStartElement( "ControlSystem" );
				w.WriteAttributeString( "UId", item.UId.ToInvariantString() );

				if ( item.RemoteControls.Any() ) {
					foreach ( SystemRemoteControl srcItem in item.RemoteControls ) {
						WriteSystemControl( "RemoteControl", srcItem, w );
					}
				}

				w.WriteEndElement();
			}
			w.WriteEndElement();
			// END: ControlSystems


			// BEGIN: CoolingCycles
			w.WriteStartElement( "CoolingCycles" );
			// Each cycle records its control system's UId so LoadPlan can reattach it with
			// ControlSystem.GetById; plot elements refer to cycles through their CycleIds
			// attribute.
			foreach ( CoolingCycle cycle in CoolingCycle.CoolingCycles ) {
				w.WriteStartElement( "CoolingCycle" );
				w.WriteAttributeString( "Uid", cycle.UId.ToInvariantString() );
				w.WriteAttributeString( "ControlSystemId", cycle.ControlSystem.UId.ToInvariantString() );
				// PreferredRefrigerant is nullable. The attribute is written only when it has a
				// value, as the enum member name, and LoadPlan parses it back case-insensitively.
				var currentSelectedRefrigerant = cycle.PreferredRefrigerant;
				if(currentSelectedRefrigerant != null) {
                    w.WriteAttributeString( "PreferredRefrigerant", currentSelectedRefrigerant.Value.ToString());
                }

				// The Name child is written only for custom names. LoadPlan overrides a loaded
				// cycle's name only when this element exists.
				if (cycle.HasCustomName) {
					w.WriteStartElement("Name");
					w.WriteCData(cycle.Name);
					w.WriteEndElement();
				}

				w.WriteStartElement( "Description" );
				w.WriteCData( cycle.Description );
				w.WriteEndElement();

				w.WriteEndElement();
			}
			w.WriteEndElement();
			// END: CoolingCycles

			// BEGIN: Floors
			w.WriteStartElement( "Floors" );
			// TopFloorHeight sits on the Floors element itself; LoadPlan reads it with comma
			// tolerance and leaves the current value when it is missing.
			w.WriteAttributeString( "TopFloorHeight", Floor.TopFloorHeight.ToInvariantString() );

			foreach ( Floor floor in PlanManager.Instance.Floors ) {
				w.WriteStartElement( "Floor" );
				// Each floor stores its own area in meters. LoadPlan prefers these per-floor
				// values over the plan-wide DrawingArea values.
				w.WriteAttributeString( "Uid", floor.FloorUid.ToInvariantString() );
				w.WriteAttributeString( "FloorName", floor.FloorName );
				w.WriteAttributeString( "FloorAreaWidthMeters", floor.FloorAreaWidthMeters.ToInvariantString() );
				w.WriteAttributeString( "FloorAreaHeightMeters", floor.FloorAreaHeightMeters.ToInvariantString() );
				w.WriteAttributeString( "DistanceToLowerFloor", floor.DistanceToLowerFloor.ToInvariantString() );

				w.WriteStartElement( "FloorDescription" );
				w.WriteCData( floor.FloorDescription );
				w.WriteEndElement();

				// Background data is written only when an image exists. The bitmap goes into the
				// container under "floor_" plus the floor uid, and LoadPlan fetches it with
				// GetBitmap using the same key. X and Y are written only when the image is offset
				// by a TranslateTransform.
				if ( floor.BackgroundImage != null ) {
					w.WriteStartElement( "FloorBackground" );
					w.WriteAttributeString( "Visibility", floor.BackgroundImageVisibility.ToString() );
					w.WriteAttributeString( "Opacity", floor.BackgroundImageOpacity.ToInvariantString() );

					var transform = floor.BackgroundImage.RenderTransform as TranslateTransform;
					if ( transform != null ) {
						w.WriteAttributeString( "X", transform.X.ToInvariantString() );
						w.WriteAttributeString( "Y", transform.Y.ToInvariantString() );
					}

					w.WriteAttributeString( "Width", floor.BackgroundImage.Width.ToInvariantString() );
					w.WriteAttributeString( "Height", floor.BackgroundImage.Height.ToInvariantString() );

					// The CDATA content is the string AddBitmap returns. LoadPlan only checks that
					// the FloorBackground text is not empty and then fetches the image by its key.
					w.WriteCData( file.AddBitmap( floor.BackgroundImage, "floor_" + floor.FloorUid.ToInvariantString() ) );
					w.WriteEndElement();
				}

				w.WriteStartElement( "Elements" );
				// Each element is tested against the element types through a fixed order of casts.
				// The first match picks the tag. An element matching none of the branches is not
				// written, so it will be missing from the saved file.
				foreach ( PlotElement pElm in floor.PlotElementsAll ) {
					var indoorUnit = pElm as PlotElementIndoorUnit;
					if ( indoorUnit != null ) {
						w.WriteStartElement( "ElementIndoorUnit" );
						WritePlotElementStandardPropertiesToXML( indoorUnit, w );
						// The address goes on the element itself, and the catalog identity goes
						// into the Data child, which CreateIndoorUnitDataFromXml reads back by
						// names, capacity code and product code.
						w.WriteAttributeString( "Address", indoorUnit.Address.Address.ToInvariantString() );

						var unitData = indoorUnit.UnitProperties;
						if ( unitData != null ) {
							w.WriteStartElement( "Data" );
							w.WriteAttributeString( "UnitName", unitData.UnitName );
							w.WriteAttributeString( "ModelName", unitData.ModelName );
							w.WriteAttributeString( "CapacityCode", unitData.Code.ToInvariantString() );

							// Custom cooling and heating capacities are written only for units
							// that have one. On load both attributes must be present and the
							// matched unit data must allow a custom capacity.
							if ( indoorUnit.HasCustomCapacity ) {
								w.WriteAttributeString( "AHUCapacityCooling", indoorUnit.Capacity.ToInvariantString() );
								w.WriteAttributeString( "AHUCapacityHeating", indoorUnit.CapacityHeating.ToInvariantString() );
							}

							w.WriteAttributeString( "PipeSystemType", unitData.PipeSystemType.ToString() );

							WriteElementSharedData( unitData, w );
							w.WriteEndElement();
						}

						// If exists, write the name of the adapted unit
						var adaptedUnit = indoorUnit.AdaptedUnit;
						if ( adaptedUnit != null ) {
							w.WriteStartElement( "AdaptedUnit" );
							w.WriteAttributeString( "UnitName", adaptedUnit.UnitName );
							w.WriteAttributeString( "ModelName", adaptedUnit.ModelName );
							w.WriteAttributeString( "CapacityCode", adaptedUnit.Code.ToInvariantString() );
							WriteElementSharedData( adaptedUnit, w );
							w.WriteEndElement();
						}

						w.WriteStartElement( "Labeling" );
						w.WriteCData( indoorUnit.Labeling );
						w.WriteEndElement();

						// UnitRC is written when the unit has its own remote control or belongs to
						// an RC group. Group is written in both cases; RCName is written only for
						// an own remote control. On load, a missing RCName means group membership
						// without a device of its own.
						if ( indoorUnit.HasOwnRC() || indoorUnit.IsInRCGroup() ) {
							w.WriteStartElement( "UnitRC" );
							w.WriteAttributeString( "Group", indoorUnit.RC.Group.ToInvariantString() );
							if ( indoorUnit.HasOwnRC() ) {
								w.WriteAttributeString( "RCName", indoorUnit.RC.RCData.RCName );

								// remote controls may face a bus address
								if ( indoorUnit.RC.RCData.Bus ) {
									w.WriteAttributeString( "Address", indoorUnit.RC.RCAddress.Address.ToInvariantString() );
								}
							}
							w.WriteEndElement();
						}

						WriteUnitAccessories(indoorUnit, w);

						w.WriteEndElement();
					}
					else {
						var connector = pElm as PlotElementExternalConnector;
						if ( connector != null ) {
							w.WriteStartElement( "ElementExternalConnector" );
							WritePlotElementStandardPropertiesToXML( pElm, w );
							w.WriteAttributeString( "PairingId", connector.PairingId.ToInvariantString() );
							w.WriteEndElement();
						}
						else if ( pElm is PlotElementExternalSubConnector ) {
							w.WriteStartElement( "ElementExternalSubConnector" );
							WritePlotElementStandardPropertiesToXML( pElm, w );

							// only save the remote connection if it is the start element,
							// so it is saved only once (avoid duplicates)
							var element = (PlotElementExternalSubConnector)pElm;
							if ( element.IsStartElement && element.IsConnected ) {
								PlotElementExternalSubConnector remoteConnector = element.RemoteSubConnector;
								if ( remoteConnector != null ) {
									w.WriteAttributeString( "TargetConnectorElementId",
										remoteConnector.ElementUid.ToInvariantString() );
								}
							}
							w.WriteEndElement();
						}
						else {
							var outdoorUnit = pElm as PlotElementOutdoorUnit;
							if ( outdoorUnit != null ) {
								w.WriteStartElement( "ElementOutdoorUnit" );
								WritePlotElementStandardPropertiesToXML( outdoorUnit, w );
								w.WriteAttributeString( "Address", outdoorUnit.Address.Address.ToInvariantString() );

								OutdoorUnitData unitData = outdoorUnit.UnitProperties;
								if ( unitData != null ) {
									// The series is written as its enum name under UnitName, and
									// CreateOutdoorUnitFromXml parses it back with Enum.Parse.
									w.WriteAttributeString( "UnitName", unitData.Series.ToString() );
									w.WriteAttributeString( "ModelName", unitData.ModelName );
									w.WriteAttributeString( "Suffix", unitData.ModelSuffix );
									w.WriteAttributeString( "Efficiency", unitData.Efficiency );
									w.WriteAttributeString( "CapacityCode", unitData.Code.ToInvariantString() );
									WriteElementSharedData( unitData, w );
								}

								// Written only when a custom multiplier is set. After loading,
								// LoadPlan resets it on the first outdoor unit and shows a
								// warning.
								if(outdoorUnit.HasCustomCapacityMultiplier) {
									w.WriteAttributeString( "CustomCapacityMultiplier", outdoorUnit.CustomCapacityMultiplier.ToInvariantString() );
								}

								if ( outdoorUnit.SupportsVaporizationTemperature )
								{
									w.WriteAttributeString( "VaporizationTemperature", outdoorUnit.VaporizationTemperature.ToInvariantString() );
								}

								w.WriteAttributeString( "PipeA", outdoorUnit.PipeA.ToInvariantString() );
								w.WriteAttributeString( "BendA", outdoorUnit.BendA.ToInvariantString() );

								// How many pipe and bend attributes are written follows the base
								// unit count. With 0 or 1 base units only A is written, with 2 A
								// to C, and with 3 A to E; any count above 3 writes A to C. The
								// loader reads each attribute on its own.
								int baseUnitCount = outdoorUnit.BaseUnits.Count;
								if ( baseUnitCount >= 2 ) {
									w.WriteAttributeString( "PipeB", outdoorUnit.PipeB.ToInvariantString() );
									w.WriteAttributeString( "BendB", outdoorUnit.BendB.ToInvariantString() );
									w.WriteAttributeString( "PipeC", outdoorUnit.PipeC.ToInvariantString() );
									w.WriteAttributeString( "BendC", outdoorUnit.BendC.ToInvariantString() );

									if ( baseUnitCount == 3 ) {
										w.WriteAttributeString( "PipeD", outdoorUnit.PipeD.ToInvariantString() );
										w.WriteAttributeString( "BendD", outdoorUnit.BendD.ToInvariantString() );
										w.WriteAttributeString( "PipeE", outdoorUnit.PipeE.ToInvariantString() );
										w.WriteAttributeString( "BendE", outdoorUnit.BendE.ToInvariantString() );
									}
								}

								// Base unit addresses are written in list order.
								// CreateOutdoorUnitFromXml assigns them by position, and only when
								// the model's base unit count equals the number of nodes.
								if ( outdoorUnit.HasBaseUnits ) {
									w.WriteStartElement( "BaseUnits" );
									foreach ( PlotElementOutdoorUnit item in outdoorUnit.BaseUnits ) {
										w.WriteStartElement( "ElementOutdoorUnit" );
										w.WriteAttributeString( "Address", item.Address.Address.ToInvariantString() );
										w.WriteEndElement();
									}
									w.WriteEndElement();
								}
								WriteUnitAccessories(outdoorUnit, w );
								w.WriteEndElement();
							}
							else if ( pElm is PlotElementTPiece ) {
								w.WriteStartElement( "ElementTPiece" );
								WritePlotElementStandardPropertiesToXML( pElm, w );
								w.WriteEndElement();
							}
							else {
								// A multi T-piece without properties writes no element at all, so
								// it is absent after reloading.
								var multiTPiece = pElm as PlotElementMultiTPiece;
								if ( multiTPiece != null ) {
									var multiTPieceData = multiTPiece.MultiTPieceProperties;
									if ( multiTPieceData != null ) {
										w.WriteStartElement( "ElementMultiTPiece" );
										WritePlotElementStandardPropertiesToXML( multiTPiece, w );
										w.WriteAttributeString( "Name", multiTPieceData.DeviceName );
										w.WriteAttributeString( "Ports", multiTPieceData.NumPorts.ToInvariantString() );
										w.WriteAttributeString( "MaxCapacity", multiTPieceData.MaxCapacity.ToInvariantString() );
										WriteElementSharedData( multiTPieceData, w );
										w.WriteEndElement();
									}
								}
								else {
									// Type and SystemType are written as enum names.
									// CreateBCFromXml uses Type, together with the catalog system
									// type, to choose the Master, Slave or Standard class.
									var PBC = pElm as PlotElementBC;
									if ( PBC != null ) {
										w.WriteStartElement( "ElementBC" );
										WritePlotElementStandardPropertiesToXML( PBC, w );
										w.WriteAttributeString( "Address", PBC.Address.Address.ToInvariantString() );
										var bcData = PBC.BCProperties;
										if ( bcData != null ) {
											w.WriteAttributeString( "Name", bcData.DeviceName );
											w.WriteAttributeString( "Ports", bcData.NumPorts.ToInvariantString() );
											w.WriteAttributeString( "Type", bcData.BCType.ToString() );
											w.WriteAttributeString( "SystemType", bcData.SystemType.ToString() );
											WriteElementSharedData( bcData, w );
										}
										w.WriteEndElement();
									}
									else {
										var PBB = pElm as PlotElementBranchBox;
										if ( PBB != null ) {
											w.WriteStartElement( "ElementBranchBox" );
											WritePlotElementStandardPropertiesToXML( PBB, w );
											w.WriteAttributeString( "Address", PBB.Address.Address.ToInvariantString() );
											var branchBoxData = PBB.BranchBoxProperties;
											if ( branchBoxData != null ) {
												w.WriteAttributeString( "Name", branchBoxData.DeviceName );
												w.WriteAttributeString( "Ports", branchBoxData.NumPorts.ToInvariantString() );
												WriteElementSharedData( branchBoxData, w );
											}
											w.WriteEndElement();
										}
										else {
											var hydroUnit = pElm as PlotElementHydroUnit;
											if ( hydroUnit != null ) {
												w.WriteStartElement( "ElementHydroUnit" );
												WritePlotElementStandardPropertiesToXML( hydroUnit, w );
												var hydroUnitData = hydroUnit.HydroUnitProperties;
												if ( hydroUnitData != null ) {
													w.WriteAttributeString( "Name", hydroUnitData.ShortName );
													WriteElementSharedData( hydroUnitData, w );
												}
												w.WriteEndElement();
											}
											else {
												var systemRc = pElm as PlotElementRC;
												if ( systemRc != null ) {
													w.WriteStartElement( "ElementSystemRC" );
													WritePlotElementStandardPropertiesToXML( systemRc, w );
													w.WriteAttributeString( "Address", systemRc.Address.Address.ToInvariantString() );
													RemoteControlSystemData remoteControlData = systemRc.RCProperties;
													if ( remoteControlData != null ) {
														w.WriteAttributeString( "Name", remoteControlData.RCName );
														WriteElementSharedData( remoteControlData, w );
													}
													w.WriteEndElement();
												}
											}
										}
									}
								}
							}
						}
					}
				}
				w.WriteEndElement();
				// END: Elements

				// BEGIN: Connectors
				w.WriteStartElement( "Connectors" );
				// Each connector stores the element uids it joins and its vertices. LoadPlan keeps
				// these nodes until the floor's layer has loaded and then reconnects them with
				// PlotConnector.TryConnect.
				foreach ( var connector in floor.PlotConnectors ) {
					w.WriteStartElement( "Connector" );

					w.WriteAttributeString( "Length", connector.DataPanel.Length.ToInvariantString() );
					w.WriteAttributeString( "Elements", connector.ConnectingDataToString() );
					w.WriteAttributeString( "Vertices", connector.VerticesToString() );
					w.WriteAttributeString( "Bends", connector.DataPanel.Bends.ToInvariantString() );

					// ManualBends is written only when it is not null; on load it is applied only
					// when it parses as an integer.
					if ( connector.DataPanel.ManualBends != null ) {
						w.WriteAttributeString( "ManualBends", connector.DataPanel.ManualBends.ToInvariantString() );
					}
					// <Connector Length='2.3' Elements='58,59' Vertices='(85; 126)' Bends='0' >
					w.WriteAttributeString( "RouteType", connector.RouteType.ToString() );

					w.WriteEndElement();
				}
				w.WriteEndElement();
				// END: Connectors

				// BEGIN: Notes
				w.WriteStartElement( "Notes" );
				// Notes store position, size and text. LoadNotes skips any note whose four numbers
				// do not all parse.
				foreach ( var note in floor.StickyNotes ) {
					w.WriteStartElement( "Note" );
					w.WriteAttributeString( "X", note.X.ToInvariantString() );
					w.WriteAttributeString( "Y", note.Y.ToInvariantString() );
					w.WriteAttributeString( "Width", note.Width.ToInvariantString() );
					w.WriteAttributeString( "Height", note.Height.ToInvariantString() );

					w.WriteStartElement( "NoteText" );
					w.WriteCData( note.Text );
					w.WriteEndElement();
					w.WriteEndElement();
				}
				w.WriteEndElement();
				// END: Notes

				FPManager.WriteToXML( floor.RoomPlan, w );

				w.WriteEndElement();
				// END: Floor
			}
			w.WriteEndElement();
			// END: Floors

			// BEGIN: NonPlotElements
			var elements = PlanManager.Instance.NonPlotElements;
			// The section is written only when there are elements; LoadPlan treats a missing
			// section the same as an empty one.
			if ( elements.Any() ) {
				w.WriteStartElement("NonPlotElements");
				foreach(IPlanElement element in elements) {
					w.WriteStartElement("PlanElement");
					// Non-plot elements store only their product code and uid.
					WriteElementSharedData(element.Data, w);
					WritePlanElementStandardPropertiesToXML(element, w);
					w.WriteEndElement();
                }
				w.WriteEndElement();
            }
			// END: NonPlotElements

			// BEGIN: Ducts
			if ( DuctData.Ducts.Any() ) {
				w.WriteStartElement("Ducts");
				foreach(var duct in DuctData.Ducts ) {
					w.WriteStartElement("Duct");
					w.WriteAttributeString("UId", duct.UId.ToInvariantString());
					w.WriteAttributeString("Vertices", duct.VerticesToString());
					WriteDuctedElementsAtributesToDuctXMLNode(duct, w);
					w.WriteEndElement();
                }
				w.WriteEndElement();
            }
			// END: Ducts


			CreatePriceListXML( w ); // Pricelist

			// Closes the ACPlan root opened in CreateDefaultXmlHeader; the writer is closed before
			// the container.
			w.WriteEndElement(); // ACPlan
			w.Close();

			file.Close();
		}

		/// <summary>
		/// Writes the standard properties of every plan element.
		/// </summary>
		/// <param name="planElement">The plan element</param>
		/// <param name="w">The current XML writer</param>
		private void WritePlanElementStandardPropertiesToXML(IPlanElement planElement, XmlWriter w)
		{
			// element setup
			w.WriteAttributeString("Uid", planElement.ElementUid.ToInvariantString());
		}

		/// <summary>
		/// Writes the attributes shared by all plot elements: Uid, X, Y, RotationAngle,
		/// InstallationHeight when it is customised, and CycleIds as a comma list, so cycles 3 and
		/// 7 give "3,7". The creators read them back with GetUidFromXmlAttributes,
		/// GetPointFromXmlAttributes, GetRotationFromXmlAttributes and GetCyclesFromXmlAttributes.
		/// </summary>
		private void WritePlotElementStandardPropertiesToXML(PlotElement pElm, XmlWriter w)
		{
			// element setup
			WritePlanElementStandardPropertiesToXML(pElm, w);
			w.WriteAttributeString("X", pElm.X.ToInvariantString());
			w.WriteAttributeString("Y", pElm.Y.ToInvariantString());
			w.WriteAttributeString("RotationAngle", pElm.RotationAngle.ToInvariantString());

			if (pElm.HasCustomInstallationHeight)
			{
				w.WriteAttributeString("InstallationHeight", pElm.InstallationHeight.ToInvariantString());
			}

			// An element without cycles writes an empty CycleIds, and GetCyclesFromXmlAttributes
			// then falls back to CoolingCycle.CurrentCycle.
			var cycles = pElm.GetCycles().Select(cycle => cycle.UId.ToInvariantString()).ToList();
			w.WriteAttributeString("CycleIds", String.Join(",", cycles.ToArray()));
		}

		/// <summary>
		/// Writes one system remote control under tagName with its product code, uid and address,
		/// plus IpAddress and ParentBusId when they are set; a ParentBusId of -1 counts as unset.
		/// ControlledItems lists only uids, and GetSystemRcFromXml links them back during loading.
		/// </summary>
		private void WriteSystemControl(string tagName, SystemRemoteControl remoteControl, XmlWriter w)
		{
			w.WriteStartElement(tagName);
			WriteElementSharedData(remoteControl.RCData, w);
			WritePlanElementStandardPropertiesToXML(remoteControl, w);

			w.WriteAttributeString("Address", remoteControl.Address.Address.ToInvariantString());

			if (remoteControl.IpAddress != null)
			{
				w.WriteAttributeString("IpAddress", remoteControl.IpAddress.ToString());
			}

			if(remoteControl.ParentBusId != -1)
            {
				w.WriteAttributeString("ParentBusId", remoteControl.ParentBusId.ToString());
            }

			// With the null-conditional and the comparison to true, both a null collection and an
			// empty one skip the ControlledItems element.
			if (remoteControl.ControlledItems?.Any() == true)
			{
				w.WriteStartElement("ControlledItems");
				foreach (var item in remoteControl.ControlledItems)
				{
					w.WriteStartElement("ControlledItem");
					WritePlanElementStandardPropertiesToXML(item, w);
					w.WriteEndElement();
				}
				w.WriteEndElement();
			}

			w.WriteEndElement();
		}

		/// <summary>
		/// Only the product code is stored; the loader finds the catalog data again by this code or
		/// by names.
		/// </summary>
		private void WriteElementSharedData(ElementSharedData data, XmlWriter w)
		{
			// write product code
			w.WriteAttributeString("ProductId", data.ProductCode);
		}

		/// <summary>
		/// Writes the comma-joined uids of every plot element that DuctedPlotElements maps to this
		/// duct, for example "12,15". A duct with no elements gets an empty Elements attribute.
		/// </summary>
		private void WriteDuctedElementsAtributesToDuctXMLNode(DuctData duct, XmlWriter w)
		{
			// The duct itself doesn't have a reference to its plot elements,
			// so they are collected from the plan manager.
			List<string> plotIDs = new List<string>();

			// Get all PlotElements that are ducted to this duct
			foreach ( KeyValuePair<PlotElement, DuctData> d in PlanManager.Instance.DuctedPlotElements ) {
				if ( d.Value == duct ) {

					PlotElement pElm = d.Key;
					// null can occour if an unit from the xml is unknown (e. g. data update) so we have to skip the registration
					if ( pElm != null ) {
						// Insert plotUID into list
						plotIDs.Add( pElm.ElementUid.ToInvariantString() );
					}
				}
			}
			w.WriteAttributeString( "Elements", String.Join( ",", plotIDs.ToArray() ) );
		}

		/// <summary>
		/// Writes a UnitAccessories element with each accessory Id for indoor and outdoor units;
		/// other element types write nothing. An indoor or outdoor unit without accessories still
		/// gets an empty UnitAccessories element.
		/// </summary>
		private void WriteUnitAccessories(PlotElement pElm, XmlWriter w)
		{
			List<UnitAccessory> writableUnitAccessories = null;

			PlotElementIndoorUnit indoorUnit = pElm as PlotElementIndoorUnit;
			if(indoorUnit != null)
			{
				writableUnitAccessories = indoorUnit.UnitAccessories.ToList();
			}
			else
			{
				// outdoor unit
				var outdoorUnit = pElm as PlotElementOutdoorUnit;
				if(outdoorUnit != null)
				{
					writableUnitAccessories = outdoorUnit.UnitAccessories.ToList();
				}
			}

			if(writableUnitAccessories != null)
			{
				w.WriteStartElement("UnitAccessories");
				foreach(var unitAccessory in writableUnitAccessories)
				{
					w.WriteStartElement("UnitAccessory");
					w.WriteAttributeString("Id", unitAccessory.Id.ToString());
					w.WriteEndElement();
				}
				w.WriteEndElement();
			}
		}

		/// <summary>
		/// Imports prices from either a full plan file or a standalone price list, chosen by file
		/// extension. Returns the number of prices set, or -1 when the extension matches neither,
		/// when the price-list file does not exist, or when its content is not valid XML. On the
		/// plan-file path, exceptions from FileFormat are not caught here.
		/// </summary>
		public int LoadPriceList(string filename, ImportOptions importMode, double multiplier)
		{
			if ( filename.EndsWith(Properties.Settings.Default.DefaultMisaroFileExtension) ) {
				FileFormat file = FileFormat.Open(filename);
				XmlDocument xml = file.GetDataXml();

				return InitPriceList( xml, importMode, multiplier );
			}
			else if ( filename.EndsWith( Properties.Settings.Default.MisaroPricelistFileExtension ) && File.Exists( filename ) ) {
				XmlDocument xml = new XmlDocument();
				try {
					xml.LoadXml( File.ReadAllText( filename, Encoding.UTF8 ) );
				}
				catch {
					return -1; // can't load the file content, so stop here...
				}

				return InitPriceList( xml, importMode, multiplier );
			}

			return -1;
		}

		/// <summary>
		/// Reads ACPlan/PriceList and sets prices on exportable catalog items, multiplying each
		/// stored price by multiplier. For example, "10,5" with multiplier 1.1 gives 11.55, because
		/// the comma is read as a decimal point. OverwriteAll first sets every exportable price to
		/// 0, so items absent from the list end at 0. Returns how many items were set, and 0 when
		/// there is no PriceList node or no exportables.
		/// </summary>
		public int InitPriceList(XmlDocument xml, ImportOptions importMode, double multiplier)
		{
			int count = 0;

			var node = xml.SelectSingleNode( "ACPlan/PriceList" );
			if ( node != null ) {
				var exportables = UnitDataProvider.GetExportableItems<IExportable>().ToList();
				if ( exportables.Count == 0 ) {
					return 0;
				}

				// reset if needed
				if ( importMode == ImportOptions.OverwriteAll ) {
					foreach ( var exportable in exportables ) {
						exportable.Price = 0;
					}
				}

				// import the prices, either overwrite or set prices that are not set yet
				foreach ( XmlNode innerNode in node.ChildNodes ) {
					// ProductItem nodes lacking ProductCode or Price are skipped and not counted.
					if ( innerNode.Name == "ProductItem"
						&& innerNode.Attributes != null && innerNode.Attributes["ProductCode"] != null
						&& innerNode.Attributes["Price"] != null ) {

						string productCode = innerNode.Attributes["ProductCode"].Value;
						foreach ( IExportable exportable in exportables ) {
							if ( exportable.ProductCode == productCode ) {
								// With OverwriteAll or Overwrite, every matching item
								// is set. With any other mode, only items whose price is still
								// exactly 0 are set. Only the first exportable with this product
								// code is updated, because of the break.
								if ( importMode == ImportOptions.OverwriteAll
									|| importMode == ImportOptions.Overwrite
									|| exportable.Price == 0 ) {

									double price;
									if ( !_TryConvertAndParse(innerNode.Attributes["Price"].Value, out price ) ) {
										break;
									}

									exportable.Price = price * multiplier;
									count++;

									break;
								}
							}
						}
					}
				}
			}

			return count;
		}

		/// <summary>
		/// Rebuilds ducts from ACPlan/Ducts/Duct, skipping any duct whose UId does not parse. Each
		/// uid in Elements is looked up among the plot elements already loaded; uids that do not
		/// parse or match no element are dropped. LoadPlan therefore calls this after the floor
		/// loop has added every element.
		/// </summary>
		private void InitDucts(XmlDocument xml)
		{
			XmlNodeList nodes = xml.SelectNodes("ACPlan/Ducts/Duct");
			if(nodes != null)
			{
				foreach(XmlNode node in nodes)
				{
					uint uid;
					if(node.ParseUInt("UId",out uid))
					{
						DuctData ductData = new DuctData(uid);
						string stringOfVertices = node.GetStringFromAttribute("Vertices", true);

						if(stringOfVertices != null)
						{
							ductData.SetVerticesFromString(stringOfVertices);
						}

						string elements = node.GetStringFromAttribute("Elements", true);
						if(!string.IsNullOrEmpty(elements))
						{ 
							foreach(string element in elements.Split(','))
							{ 
								if(element.TryParseInvariant(out uint id))
								{
									PlotElement plotElement = PlanManager.Instance.GetPlotElementByUId(id);
									if(plotElement != null)
									{
										PlanManager.Instance.AddPlotElementToDuct(plotElement, ductData);
									}
								}
							}
						}
					}
				}
			}

		}

		/// <summary>
		/// Loads a plan file into the PlanManager singleton, replacing the current plan. IsLoading
		/// is set first and goes back to false in OnAllFloorsComplete's post-processing, which
		/// raises LoadPlanCompleted. With silent, the file name is not kept as the current one and
		/// the recent-files list is left alone.
		/// </summary>
		public void LoadPlan(string filename, bool silent = false)
		{
			IsLoading = true;
			PlanManager.CreateNewAction();

			_replacedElements.Clear();

			if ( !File.Exists( filename ) ) {
				return;
			}

			// BEGIN: Thirdparty
			if ( DesignToolInterface.IsAvailable ) {
				DesignToolInterface.Reset(); // no thirdparty elements for a new plan
			}
			// END: Thirdparty

			PlanManager pm = PlanManager.Instance;
			// When fileIsTXML is true, the plan is a plain XML document rather than a FileFormat
			// container. Such a file carries no floor bitmaps, so background images are skipped
			// for it.
			bool fileIsTXML = false;
			FileFormat file = null;
			XmlDocument xml;
			FileInfo fileInfo = new FileInfo( filename );
			var customLinkActions = new Dictionary<uint, Action<IPlanElement>>();

			// Only .kpml files are tested. Their first line must contain the exact declaration
			// CreateDefaultXmlHeader writes, with single quotes; any other first line, including
			// one with double quotes, sends the file to FileFormat.Open.
			if ( fileInfo.Extension.ToLower() == ".kpml" ) {
				var fileReader = fileInfo.OpenText();
				string firstLine = fileReader.ReadLine();
				if ( firstLine != null ) {
					fileIsTXML = firstLine.Contains( "<?xml version='1.0' encoding='UTF-8'?>" );
				}
				fileReader.Close();
			}

			if ( fileIsTXML ) {
				xml = new XmlDocument();
				xml.Load( filename );
			}
			else {
				file = FileFormat.Open( filename );

				if ( file.Error != null ) {
					MsgBox.ShowError( Resources.Error_readFile, Resources.Translation_Error );
					return;
				}

				xml = file.GetDataXml();
			}

			// Clearing the connector map and resetting the plan before reading keeps the
			// connectors and elements of a previous plan out of the new one.
			_connectorXml.Clear();
			pm.ResetPlan();

			// Validation stays suspended until OnAllFloorsComplete turns it back on.
			PlanValidator.SuspendValidation = true; // suppress floor validation from here

			// Before any conversions take place, exchange all occurrences
			// of specific archived elements by their update replacements.
			xml.InnerXml = XmlVersionConverter.Replace( xml.InnerXml );
			// ApplyConversions works on the document reparsed from the replaced text, so both
			// conversion steps run before any section is read.
			XmlVersionConverter.ApplyConversions( xml );

			// invalid connection positions will be corrected later...
			_positionsCorrections = new List<Func<Point, Point>>();

			// actions dictionary to collect the information needed to link the custom controls later
			// uid, updateaction
			var actions = customLinkActions;

			// Fallback floor area, used when neither DrawingArea, FloorArea nor per-floor
			// attributes supply one. Later steps overwrite it, and the value carries from each
			// floor to the next.
			double floorAreaWidthMeters = Properties.Settings.Default.DefaultFloorAreaWidthMeters;
			double floorAreaHeightMeters = Properties.Settings.Default.DefaultFlooAreaHeightMeters;

			// Plan Properties
			XmlNode planProps = xml.SelectSingleNode( "ACPlan/PlanProperties" );
			if ( planProps != null ) {
				bool tmpIsThird;
				if ( planProps.ParseBool( "ThirdPartyTPieces", out tmpIsThird ) ) {
					TPieceSharedData.IsThirdParty = tmpIsThird;
				}

				double frequency;
				if ( planProps.ParseDouble( "Frequency", out frequency ) ) {
					// A stored frequency outside the available choices is ignored, and the current
					// selection stays.
					if ( pm.Frequency.Contains( frequency ) ) {
						pm.Frequency.SelectedItem = frequency;
					}
				}

				// Without a ViewOptions attribute the current view options stay. When the
				// attribute is present, even empty, every option is turned off first; names that
				// are not ViewOption members are ignored.
				string viewOptions = planProps.Attributes?["ViewOptions"]?.Value;
				if ( viewOptions != null ) {
					// Load view settings
					foreach ( ViewOption option in pm.GetAllViewOptions().ToList() ) {
						pm.SetViewOption( option, false );
					}

					foreach ( string element in viewOptions.Split( ',' ) ) {
						if ( Enum.TryParse( element, out ViewOption option ) ) {
							pm.SetViewOption( option, true );
						}
					}
				}

				// Read scale information
				double plotScale;
				if ( planProps.ParseDouble( "PlotScale", out plotScale ) ) {
					pm.PlotScale = plotScale;
				}

				double itemScale;
				if ( planProps.ParseDouble( "ItemScale", out itemScale ) ) {
					pm.ItemScale = itemScale;
				}

				// Read max capacity
				XmlNode capacity = planProps.SelectSingleNode( "CapacitySetting" );
				if ( capacity != null ) {
					int capacitySetting;
					if ( capacity.ParseInt( "MaxCapacity", out capacitySetting ) ) {
						if ( pm.MaxCapacity.Contains( capacitySetting ) ) {
							pm.MaxCapacity.SelectedItem = capacitySetting;
						}
					}
				}

				XmlNode designCondition = planProps.SelectSingleNode( "DesignCondition" );
				if ( designCondition != null ) {
					double designValue;
					if ( designCondition.ParseDouble( "CoolingOutdoorDryBulbTemperature", out designValue ) ) {
						pm.CoolingOutdoorDryBulbTemperature = designValue;
					}

					if ( designCondition.ParseDouble( "HeatingOutdoorWetBulbTemperature", out designValue ) ) {
						pm.HeatingOutdoorWetBulbTemperature = designValue;
					}

					if ( designCondition.ParseDouble( "CoolingIndoorWetBulbTemperature", out designValue ) ) {
						pm.CoolingIndoorWetBulbTemperature = designValue;
					}

					if ( designCondition.ParseDouble( "HeatingIndoorDryBulbTemperature", out designValue ) ) {
						pm.HeatingIndoorDryBulbTemperature = designValue;
					}

					if ( designCondition.ParseDouble( "CoolingInletWaterTemperature", out designValue ) ) {
						pm.CoolingInletWaterTemperature = designValue;
					}

					if ( designCondition.ParseDouble( "HeatingInletWaterTemperature", out designValue ) ) {
						pm.HeatingInletWaterTemperature = designValue;
					}

					if ( designCondition.ParseDouble( "CoolingIndoorDryBulbTemperature", out designValue ) ) {
						pm.CoolingIndoorDryBulbTemperature = designValue;
					}

					if ( designCondition.ParseDouble( "HeatingOutdoorDryBulbTemperature", out designValue ) ) {
						pm.HeatingOutdoorDryBulbTemperature = designValue;
					}
				}

				// Child elements of PlanProperties are handled by name, and unknown names are
				// ignored. SavePlanFile writes no FloorArea element; when one is present, it sets
				// the fallback floor area directly in meters.
				foreach ( XmlNode info in planProps.ChildNodes ) {
					switch ( info.Name ) {
						case "ProjectName":
							pm.ProjectName = info.InnerText;
							break;

						case "ProjectDescription":
							pm.ProjectDescription = info.InnerText;
							break;

						case "Date":
							DateTime date;
							if ( info.Attributes[ "Created" ] != null ) {
								if ( DateTime.TryParse( info.Attributes[ "Created" ].Value, out date ) ) {
									pm.CreationDate = date;
								}
							}
							if ( info.Attributes[ "Modified" ] != null ) {
								if ( DateTime.TryParse( info.Attributes[ "Modified" ].Value, out date ) ) {
									pm.ModificationDate = date;
								}
							}
							break;

						case "DrawingArea":
							// All three values must parse. For example, 2000 by 1000 pixels at
							// PixelPerMeter 50 gives a 40 m by 20 m area. If the current
							// PixelPerMeter is 100, the scale is 2 and a stored point (10.4, 20)
							// becomes (21, 40) after rounding.
							if ( info.Attributes[ "PixelPerMeter" ] != null
								&& info.Attributes[ "PixelPerMeter" ].Value.TryParseInvariant( out double oldPPM )
								&& info.Attributes[ "DrawingAreaWidth" ] != null
								&& info.Attributes[ "DrawingAreaHeight" ] != null
								&& info.Attributes[ "DrawingAreaWidth" ].Value.TryParseInvariant( out double oldDAWidth )
								&& info.Attributes[ "DrawingAreaHeight" ].Value.TryParseInvariant( out double oldDAHeight ) ) {

								// from the values, read at this place we set our area
								floorAreaWidthMeters = oldDAWidth / oldPPM;
								floorAreaHeightMeters = oldDAHeight / oldPPM;

								// element positions are rescaled from the saved to the current pixels per meter
								double scale = PlanManager.Instance.PixelPerMeter / oldPPM;

								// Each DrawingArea node adds one correction. The creators chain
								// the corrections over element positions, and
								// floor_PlotLayerLoaded applies them to connector vertices.
								_positionsCorrections.Add( delegate ( Point p ) {
									p.X = Math.Round( p.X * scale );
									p.Y = Math.Round( p.Y * scale );
									return p;
								} );
							}

							// GridWidthMeters is optional; when it is missing or unparsable, the
							// break leaves the grid width as it is.
							if ( info.Attributes[ "GridWidthMeters" ]?.Value == null
								|| !info.Attributes[ "GridWidthMeters" ].Value.TryParseInvariant( out double gridWidth ) ) {

								break;
							}
							PlanManager.Instance.GridWidthMeters = gridWidth;
							break;

						case "FloorArea":
							// Both width and height must parse; otherwise neither is taken.
							if ( info.Attributes[ "FloorAreaWidthMeters" ]?.Value == null
								|| !info.Attributes[ "FloorAreaWidthMeters" ].Value.TryParseInvariant( out double loadedWidth ) ) {

								break;
							}
							if ( info.Attributes[ "FloorAreaHeightMeters" ]?.Value == null
								|| !info.Attributes[ "FloorAreaHeightMeters" ].Value.TryParseInvariant( out double loadedHeight ) ) {

								break;
							}
							floorAreaWidthMeters = loadedWidth;
							floorAreaHeightMeters = loadedHeight;
							break;

						case "SmallestRoom":
							// All three dimensions must be present and parse, with a comma
							// accepted as decimal point; otherwise SmallestRoom is left unchanged.
							if ( info.Attributes["Length"] != null && info.Attributes["Width"] != null && info.Attributes["Height"] != null
								&& _TryConvertAndParse(info.Attributes["Length"].Value, out var length )
								&& _TryConvertAndParse( info.Attributes["Width"].Value, out var width )
								&& _TryConvertAndParse( info.Attributes["Height"].Value, out var height ) ) {

								PlanManager.Instance.SmallestRoom.Length = length;
								PlanManager.Instance.SmallestRoom.Width = width;
								PlanManager.Instance.SmallestRoom.Height = height;
							}
							break;
					}
				}
			}

			//Load user settings
			PlanManager.Instance.AutoPipeLength = false;
			// AutoPipeLength has just been forced to false, so a plan without that setting loads
			// with it off, while ExpertMode keeps its current value in that case. Settings lacking
			// a Name attribute or a Value child are skipped.
			foreach ( XmlNode setting in xml.SelectNodes( "ACPlan/UserSettings/Setting" ) ) {

				if ( setting.Attributes[ "Name" ] != null ) {
					string settingName = setting.Attributes[ "Name" ].Value;
					if ( settingName != null ) {
						XmlNode valueNode = setting.SelectSingleNode( "Value" );
						if ( valueNode != null ) {
							SetSetting( settingName, valueNode.InnerText );
						}
					}
				}
			}

			// Control systems are rebuilt from scratch. From here on, actions collects the links
			// from controls to the uids they control, shared by the global items and the system
			// remote controls.
			ControlSystem.Reset();

			var systemRemoteControlNodes = xml.SelectNodes( "ACPlan/GlobalControlItems/ControlItem" );
			if ( systemRemoteControlNodes != null && systemRemoteControlNodes.Count > 0 ) {
				foreach ( XmlNode node in systemRemoteControlNodes ) {
					if ( node.Name == "ControlItem" ) {
						// GetSystemRcFromXml returns null for uid 0 or for a product code without
						// a matching catalog entry, and such controls are dropped.
						SystemRemoteControl globalSRC = this.GetSystemRcFromXml( node, actions );
						if ( globalSRC != null ) {
							ControlSystem.GlobalControlItems.Add( globalSRC );
						}
					}
				}
			}

			var controlSystemNodes = xml.SelectNodes( "ACPlan/ControlSystems/ControlSystem" );
			if ( controlSystemNodes != null && controlSystemNodes.Count > 0 ) {
				foreach ( XmlNode node in controlSystemNodes ) {
					if ( node.Name == "ControlSystem" ) {
						uint uid;
						if ( node.ParseUInt( "UId", out uid ) ) {
							// The control system is recreated with its saved uid so cooling cycles
							// can find it again through ControlSystemId.
							ControlSystem controlSystem = ControlSystem.CreateControlSystem( uid );

							if ( controlSystem != null ) {
								foreach ( XmlNode rcNode in node ) {
									if ( rcNode.Name == "RemoteControl" ) {
										SystemRemoteControl groupSRC = this.GetSystemRcFromXml( rcNode, actions );
										if ( groupSRC != null ) {
											controlSystem.RemoteControls.Add( groupSRC );
										}
									}
								}
							}
						}
					}
				}

				// With two systems in the file plus the default, the three entries drop to two
				// here. A single entry is kept, even if it came from the file.
				if ( ControlSystem.ControlSystems.Count > 1 ) {
					// The default Control System should be removed at this point as a control system was loaded
					ControlSystem.Remove( ControlSystem.ControlSystems.First() );
				}
			}

			// At this point we need some logic for upward compatibility, if we load a
			// plan which has been saved w/o cooling cycle for some elements. Those
			// elements need to be attached to a dummy cycle.
			var cycleNodes = xml.SelectNodes( "ACPlan/CoolingCycles/CoolingCycle" );
			// Existing cycles are removed only when the file has cycle nodes. If no cycle exists
			// afterwards, RemoveAllCycles(true) runs below instead.
			if ( cycleNodes != null && cycleNodes.Count > 0 ) {
				CoolingCycle.RemoveAllCycles( false );
				foreach ( XmlNode node in cycleNodes ) {
					if ( node.Name == "CoolingCycle" && node.ParseUInt( "Uid", out uint uid ) ) {
						uint controlSystemId;
						ControlSystem controlSystem = null;
						if ( node.ParseUInt( "ControlSystemId", out controlSystemId ) ) {
							controlSystem = ControlSystem.GetById( controlSystemId );
						}

						// A missing or unknown ControlSystemId attaches the cycle to
						// ControlSystem.Current.
						CoolingCycle cycle = CoolingCycle.CreateCycle( controlSystem ?? ControlSystem.Current, uid, CreationContext.LoadPlan );
						string cycleName = node.GetChildText( "Name" );
						if ( cycleName != null ) {
							cycle.Name = cycleName;
						}
						string description = node.GetChildText( "Description" );
						if ( description != null ) {
							cycle.Description = description;
						}
						string refrigerant = node.GetStringFromAttribute( "PreferredRefrigerant" );
						if ( refrigerant != null && Enum.TryParse<RefrigerantType>( refrigerant, true, out var finalRefrigerant ) ) {
							cycle.PreferredRefrigerant = finalRefrigerant;
						}
					}
				}
			}
			if ( !CoolingCycle.CoolingCycles.Any() ) {
				CoolingCycle.RemoveAllCycles( true );
			}

			XmlNode floorSection = xml.SelectSingleNode( "ACPlan/Floors" );
			// TopFloorHeight accepts a comma as decimal point and is left unchanged when missing
			// or unparsable.
			if ( floorSection != null && _CovertAndParseFromXML(floorSection, "TopFloorHeight", out var tmpFloorHeight ) ) {
				Floor.TopFloorHeight = tmpFloorHeight;
			}

			XmlNodeList floorsInQueue = xml.SelectNodes( "ACPlan/Floors/Floor" );
			_floorsInUpdateQueue = 0;

			if ( floorsInQueue == null || floorsInQueue.Count == 0 ) {
				// Older set-ups did not have floors nodes inside the plan xml,
				// so we create a default floor here in case we don't find any floors
				// to be loaded.
				WindowMain.Instance.CreateDefaultFloor();
				return;
			}

			PlanManager.Instance.ProjectFilename = filename;

			// htStartConnectors maps each sub connector that names a target to the target's uid,
			// and undeterminedConnectors holds those without a target. Both fill while elements
			// are created and are paired after all floors are read, so a target on any floor can
			// be found.
			var htStartConnectors = new Hashtable();
			var undeterminedConnectors = new List<PlotElementExternalSubConnector>();

			// The count is set before the loop adds any floor, so every floor's PlotLayerLoaded
			// counts down from the full number.
			_floorsInUpdateQueue = floorsInQueue.Count;
			bool firstFloor = true; // need this to add the first tab always as selected
			foreach ( XmlNode floorNode in floorsInQueue ) {
				// A per-floor area replaces the running values only when both width and height
				// parse. Because the values carry over, a later floor without these attributes
				// gets the area of the previous one.
				if ( floorNode.Name == "Floor" && floorNode.ParseUInt( "Uid", out uint floorUid ) ) {
					// floor stuff
					if ( floorNode.Attributes[ "FloorAreaWidthMeters" ]?.Value != null
						&& floorNode.Attributes[ "FloorAreaWidthMeters" ].Value.TryParseInvariant( out double fwm ) ) {

						if ( floorNode.Attributes[ "FloorAreaHeightMeters" ]?.Value != null
							&& floorNode.Attributes[ "FloorAreaHeightMeters" ].Value.TryParseInvariant( out double fhm ) ) {

							// use overwriting values
							floorAreaWidthMeters = fwm;
							floorAreaHeightMeters = fhm;
						}
					}

					// The floor receives the area chosen so far and its saved uid, which also keys
					// its background bitmap.
					Floor currFloor = new Floor( floorAreaWidthMeters, floorAreaHeightMeters ) {
						FloorUid = floorUid
					};

					if( _CovertAndParseFromXML(floorNode,"DistanceToLowerFloor",out var tmpDist ) ) {
						currFloor.DistanceToLowerFloor = tmpDist;
					}
						
					// Every floor node must have a FloorDescription child, because its InnerText
					// is read directly.
					string floorDescription = floorNode.SelectSingleNode( "FloorDescription" ).InnerText;

					// BG IMAGE
					if ( !fileIsTXML ) {
						XmlNode node = floorNode.SelectSingleNode( "FloorBackground" );
						if ( node != null && node.InnerText.Length > 0 ) {

							string data;
							// An empty string from GetBitmap means there is no image under that
							// key. Otherwise Opacity and Visibility are required attributes, and
							// size and offset are applied only when both values of each pair are
							// present.
							if ( ( data = file.GetBitmap( "floor_" + currFloor.FloorUid.ToInvariantString() ) ) != "" ) {
								currFloor.SetBgImage( data, true );
								currFloor.BackgroundImageOpacity = _ConvertAndParse(node.Attributes["Opacity"].Value);
								currFloor.BackgroundImageVisibility = bool.Parse( node.Attributes["Visibility"].Value );

								string width = node.Attributes["Width"]?.Value;
								if (width != null) {
									string height = node.Attributes["Height"]?.Value;
									if (height != null) {
										currFloor.BackgroundImage.Width = SxDouble.ParseInvariant( width );
										currFloor.BackgroundImage.Height = SxDouble.ParseInvariant( height );
									}
								}

								string posX = node.Attributes["X"]?.Value;
								if ( posX != null) {
									string posY = node.Attributes["Y"]?.Value;
									if (posY != null)
									{

										currFloor.BackgroundImage.RenderTransform = new TranslateTransform() {
											X = SxDouble.ParseInvariant( posX ), 
											Y = SxDouble.ParseInvariant( posY ),
										};
									}
								}
							}
						}
					}

					// Each element tag maps to one creator; unknown tags, and creators returning
					// null, add nothing. The creators for T-pieces, BCs, branch boxes and hydro
					// units receive the floor because they queue their rotation and position on
					// _callbacks for it.
					foreach ( XmlNode elm in floorNode.SelectSingleNode( "Elements" ).ChildNodes ) {
						PlotElement pElm = null;
						switch ( elm.Name ) {
							case "ElementExternalConnector":
								pElm = this.CreateExternalConnectorFromXml( elm );
								break;

							case "ElementExternalSubConnector":
								pElm = this.CreateExternalSubConnectorFromXml( elm, htStartConnectors, undeterminedConnectors );
								break;

							case "ElementIndoorUnit":
								pElm = this.CreateIndoorUnitFromXml( elm );
								break;

							case "ElementOutdoorUnit":
								pElm = this.CreateOutdoorUnitFromXml( elm );
								break;

							case "ElementTPiece":
								pElm = this.CreateTPieceFromXml( elm, currFloor );
								break;

							case "ElementMultiTPiece":
								pElm = this.CreateMultiTPieceFromXml( elm, currFloor );
								break;

							case "ElementBC":
								pElm = this.CreateBCFromXml( elm, currFloor );
								break;

							case "ElementBranchBox":
								pElm = this.CreateBranchBoxFromXml( elm, currFloor );
								break;

							case "ElementHydroUnit":
								pElm = this.CreateHydroUnitFromXml( elm, currFloor );
								break;

							case "ElementSystemRC":
								pElm = this.CreateRCFromXml( elm );
								break;
						}

						if ( pElm != null ) {
							currFloor.AddPlotElement( pElm );
						}

					}

					var connectorNodes = floorNode.SelectNodes( "Connectors/Connector" );
					// The connector nodes wait here under their floor until PlotLayerLoaded. Each
					// floor is a new object, so its key is unique.
					_connectorXml.Add( currFloor, connectorNodes );

					// The handler is subscribed before AddFloor, so it is in place however soon
					// the floor's layer loads.
					currFloor.PlotLayerLoaded += floor_PlotLayerLoaded;
					WindowMain.Instance.AddFloor( currFloor, floorNode.Attributes[ "FloorName" ].Value, floorDescription, firstFloor);
					
					if ( firstFloor ) {
						firstFloor = false;
					}

					this.LoadNotes( currFloor, floorNode.SelectSingleNode( "Notes" ) );

					FPManager.LoadFromXML( currFloor.RoomPlan, floorNode.SelectSingleNode( "RoomPlan" ) );
				}

				// This branch sits inside the floor loop and runs for each floor node, with the
				// same result every time.
				if ( silent ) {
					pm.CurrentFileName = "";
				}
				else {
					pm.CurrentFileName = filename;
					WindowMain.Instance.UpdateRecentFiles( filename );
				}
			}

			// For each start connector, the undetermined connectors whose uid equals its target
			// are looked up. Exactly one match forms a pair and is taken off the list; zero or
			// several leave the start connector in a set of its own. For example, start A
			// targeting 42 and an undetermined B with uid 42 become one set.
			foreach ( DictionaryEntry de in htStartConnectors ) {
				var connectors = undeterminedConnectors.Where( pe => pe.ElementUid == (uint)de.Value ).ToList();
				if ( connectors.Count == 1 ) {
					ToolExternalSubConnector.CreateSubConnectorSet( de.Key as PlotElementExternalSubConnector, connectors[ 0 ] );
					undeterminedConnectors.Remove( connectors[ 0 ] );
				}
				else {
					ToolExternalSubConnector.CreateSubConnectorSet( de.Key as PlotElementExternalSubConnector );
				}
			}

			// These connectors are wrongly saved and are unattached. 
			// if any, we simply create a connector set with a yellow one for fixing.
			foreach ( PlotElementExternalSubConnector psc in undeterminedConnectors ) {
				ToolExternalSubConnector.CreateSubConnectorSet( psc );
			}

			htStartConnectors.Clear();
			undeterminedConnectors.Clear();

			// non-plot elements
			InitNonPlotElements(xml);
			// Ducts resolve their element uids now that every floor's elements exist. The price
			// list read next uses OverwriteAll with factor 1, so every exportable price is reset
			// to 0 and then takes the value stored in the plan.
			InitDucts(xml);

			// drawings are updated after initializing the non-plot elements
			FPManager.UpdateDrawings();

			// price list
			InitPriceList(xml, ImportOptions.OverwriteAll, 1);

			if ( !fileIsTXML ) {
				if ( file != null ) {
					file.Close();
				}
			}

			PlanManager.Instance.IsChangedPlan = false;

			// Archived elements are reported through MessageQueue, and that message appears in the
			// warning box at the end of post-processing.
			this.CheckArchivedElements();

			// Elements with a negative coordinate anywhere in the plan are moved to (0, 0) after
			// one warning naming their count.
			List<PlotElement> offCanvaElements = PlotElement.PlotElements.Where(p => p.X < 0 || p.Y < 0).ToList();
			if ( offCanvaElements.Any() ) {
				MessageBox.Show(
					String.Format( Resources.Warning_ElementsOutsidePlan, offCanvaElements.Count ), "Fehlerhafter Plan",
					MessageBoxButton.OK, MessageBoxImage.Warning );

				foreach ( PlotElement element in offCanvaElements ) {
					element.X = 0;
					element.Y = 0;
				}
			}

			// Only the first outdoor unit found is checked. The message shows
			// CustomCapacityMultiplierMin as a percentage, so 0.5 shows as 50.
			PlotElementOutdoorUnit firstOutdoorPlotElement = PlotElement.PlotElements.OfType<PlotElementOutdoorUnit>().FirstOrDefault();
			if ( firstOutdoorPlotElement != null && firstOutdoorPlotElement.HasCustomCapacityMultiplier )
			{
				// A custom capacity multiplier is not supported here, so it is reset.
				firstOutdoorPlotElement.CustomCapacityMultiplier = Double.NaN;

				MessageBox.Show($"{Resources.Warning_CustomCapacityMultiplierNotSupported}{Environment.NewLine}{Environment.NewLine}{String.Format(Resources.Note_CustomCapacityMultiplierReset, firstOutdoorPlotElement.UnitProperties.CustomCapacityMultiplierMin * 100)}",
						 Resources.Translation_OutdoorUnit, MessageBoxButton.OK,MessageBoxImage.Warning);
			}
		}

		/// <summary>
		/// Walks the ACPlan/NonPlotElements/PlanElement nodes, skipping each node whose ProductId
		/// resolves to the fallback value passed to GetProductCodeFromXmlAttribute, and looks for a
		/// non-plottable catalog item with the remaining product codes.
		/// </summary>
		private void InitNonPlotElements(XmlDocument xml)
		{
			var nonPlotElementNodes = xml.SelectNodes("ACPlan/NonPlotElements/PlanElement");

			// in most plans there will be none of these. if there are, we proceed..
			if ( nonPlotElementNodes != null ) {
				var items = UnitDataProvider.GetExportableItems<ElementSharedData>().Where(d => !d.IsPlottableElement).ToList();

				foreach ( XmlNode node in nonPlotElementNodes ) {
					uint uid = GetUidFromXmlAttributes( node );
					string productId = UnitDataProvider.GetProductCodeFromXmlAttribute( node?.Attributes?[ "ProductId" ], "000000" );
					if ( productId == "000000" ) {
						continue;
					}

					// .. we just search for an element having the required product code
					items.FirstOrDefault( d => d.ProductCode == productId );
				}
			}
		}

		/// <summary>
		/// Asks PlanValidator for archived elements and their recommended replacements. It builds
		/// one message with a line per archived element, using "-" where there is no replacement,
		/// and queues it for the warning box after loading.
		/// </summary>
		private void CheckArchivedElements()
		{
			Dictionary<ElementSharedData, ElementSharedData> replacements = PlanValidator.CheckArchivedElements();
			if ( replacements.Count > 0 ) {
				string message = Resources.Note_ReplacedElements + Environment.NewLine + Environment.NewLine;
				foreach ( var item in replacements ) {
					if ( item.Value != null ) {
						message += $"{item.Key.FullName}, {Resources.Label_recommendedReplacement} {item.Value.FullName}{Environment.NewLine}";
					}
					else {
						message += $"{item.Key.FullName}, {Resources.Label_recommendedReplacement} -{Environment.NewLine}";
					}
				}
				message += Environment.NewLine + Resources.Note_ReplacedElementsAdditionalInfo;
				MessageQueue.AddMessage( message );
			}
		}

		/// <summary>
		/// Queues all error-category tracer messages as one entry, and nothing when there are none.
		/// It runs right after the validation pass with tracing enabled, so that pass's errors are
		/// included.
		/// </summary>
		private void ShowSeriousWarnings()
		{
			var errors = Tracer.GetMessagesByCategory(TracingCategories.Error);
			if(!string.IsNullOrEmpty(errors))
			{
				MessageQueue.AddMessage($"{Resources.Translation_Errors}{Environment.NewLine}{errors}");
			}
		}

		// Handles the actual placement of subconnections (T-pieces, connectors and sub connectors)
		private void floor_PlotLayerLoaded( object sender, EventArgs e )
		{
			// Unsubscribing first makes each floor run this handler once. The steps are ordered:
			// queued rotations and positions are flushed, positions are clamped into the floor,
			// and only then are connectors built, because TryConnect joins elements where they
			// stand. The countdown at the end runs even for floors without stored connectors.
			Floor floor = sender as Floor;
			if ( floor != null ) {
				floor.PlotLayerLoaded -= floor_PlotLayerLoaded;
				VisualHelper.UpdateUIElement( floor, floor.DrawingAreaWidth, floor.DrawingAreaHeight, true );

				if ( _connectorXml.ContainsKey( floor ) ) {
					_callbacks.Flush( floor ); // this updates all positions of elements, so that connections can be established

					// Reset all elements outside of the plan so that connections get moved, too
					var polElms = floor.PlotElementsAll;

					foreach ( PlotElement plotElement in polElms ) {

						// If the position is out off the floor's area, correct this
						if ( plotElement.X < 0 ) {
							plotElement.X = 0;
						}
						else if ( plotElement.X > floor.Width ) {
							plotElement.X = floor.Width - 50;
						}

						if ( plotElement.Y < 0 ) {
							plotElement.Y = 0;
						}
						else if ( plotElement.Y > floor.Height ) {
							plotElement.Y = floor.Height - 50;
						}
					}

					var connectorNodes = (XmlNodeList)_connectorXml[floor];
					if ( connectorNodes != null ) {
						foreach ( XmlNode node in connectorNodes ) {
							if ( node.Name == "Connector" ) {
								List<Point> verticesCorrected;
								string vertices = node.Attributes?["Vertices"]?.Value;

								if ( !string.IsNullOrEmpty( vertices ) ) {
									List<Point> loadedVertices = PlotConnector.ParseVertices( vertices );

									// Each correction is applied to the original vertex and its
									// result added, so with one correction the vertex count stays
									// the same: (10, 20) at scale 2 gives (20, 40). Unlike element
									// positions, the corrections are not chained here.
									if ( _positionsCorrections.Any() ) {
										verticesCorrected = new List<Point>();

										foreach ( Point vertex in loadedVertices ) {
											_positionsCorrections.ForEach(
												delegate ( Func<Point, Point> c ) { verticesCorrected.Add( c.Invoke( vertex ) ); } );
										}
									}
									else {
										verticesCorrected = loadedVertices;
									}
								}
								else {
									verticesCorrected = null;
								}

								// actual connecting...
								PlotConnector connector = PlotConnector.TryConnect( floor.PlotElementsAll, node.Attributes?[ "Elements" ].Value, verticesCorrected );

								// no connector?
								if ( connector != null && node.Attributes != null ) {
									// Reached only when TryConnect matched the Elements uids on
									// this floor. Otherwise the node's saved length, bends and
									// route type are dropped with it.
									floor.AddPlotConnector( connector );

									if ( node.Attributes[ "Length" ]?.Value != null ) {
										// Length accepts a comma as decimal point. Bends and
										// ManualBends go through Int32.TryParse, and values that
										// do not parse leave the connector's defaults.
										double length = _ConvertAndParse(node.Attributes["Length"].Value);
										connector.DataPanel.Length = length;
									}

									// Int32.TryParse here uses the current culture, unlike the
									// invariant parsing used elsewhere in this class.
									if ( node.Attributes[ "Bends" ]?.Value != null && Int32.TryParse( node.Attributes[ "Bends" ].Value, out int bends ) ) {
										connector.DataPanel.Bends = bends;
									}

									if ( node.Attributes[ "ManualBends" ]?.Value != null && Int32.TryParse( node.Attributes[ "ManualBends" ].Value, out int manBends ) )
									{
										connector.DataPanel.ManualBends = manBends;
									}

									string type = node.Attributes[ "RouteType" ]?.Value;
									if ( type != null && Enum.TryParse( type, out ConnectionRouteType eType ) ) {
										connector.RouteType = eType;
									}
								}
							}
						}
					}

					// The layer is laid out again after the connectors have been added to it.
					VisualHelper.UpdateUIElement( floor.PlotLayer, floor.Width, floor.Height, false );
				}
			}

			// The guard keeps a late event, arriving after the count has reached 0, from starting
			// OnAllFloorsComplete again; only the step from 1 to 0 triggers it.
			if ( _floorsInUpdateQueue > 0 ) {
				if ( --_floorsInUpdateQueue == 0 ) {
					this.OnAllFloorsComplete();
				}
			}

			// Each handled floor clears the changed flag, since the corrections above modify the
			// plan.
			PlanManager.Instance.IsChangedPlan = false; // reset call after a plan has been loaded
		}

		/// <summary>
		/// Runs once, after the last floor's layer has loaded. It does the synchronous UI setup and
		/// turns validation back on, then starts a background task that waits for elements to
		/// render before the final steps run on the UI thread.
		/// </summary>
		void OnAllFloorsComplete()
		{
			// At this point we can choose the very first floors CoolingCycle.
			CoolingCycle.SelectFirst();

			// updates the visibility of the control system, usually runs when the tabs are changed
			// but once we're here, we haven't attached the console to any tab, so we need to update
			// this here as well
			WindowMain.Instance.UpdateTabItems();

			// Force all new groups to be assigned to a control system
			PlanManager.Instance.ReallocateRcGroups();

			// allow validation
			PlanValidator.SuspendValidation = false;
			WindowMain.Instance.UpdateValidationIcon(true);

			var uiDispatcher = WindowMain.Instance.Dispatcher;

			// An async lambda passed to StartNew lets the outer task finish at its first await;
			// the waiting continues without blocking anything, and every read of UI state goes
			// through uiDispatcher.
			Task.Factory.StartNew( async () => {
				// wait until all plotted elements are loaded before the post processing
				var allLoaded = false;
				const int maxForceComplete = 5000;
				var sw = Stopwatch.StartNew();
				var forceCompleteAction = new Action(() =>
				{
					// An element counts as ready when it is not rendered on the plot or its UI has
					// loaded. All returns true for an empty collection, so a plan with no elements
					// passes at once.
					if(PlotElement.PlotElements.All(p => !p.IsPlotRendered || p.IsUiLoded))
					{
						allLoaded = true;
					}
				});

				// loop until all elements are loaded completely or maximum time has elapsed if one is buggy
				while(!allLoaded && sw.ElapsedMilliseconds < maxForceComplete)
				{
					// Polls every 50 ms for up to 5000 ms. The check is posted with BeginInvoke
					// and not awaited, so allLoaded reflects the result of an earlier round. Once
					// 5000 ms have passed, post-processing runs regardless.
					await Task.Delay(50);
					uiDispatcher.BeginInvoke(forceCompleteAction);
				}

				sw.Stop();

				// Runs on the UI thread. Clearing IsLoading raises LoadPlanCompleted before the
				// plan refresh.
				void postProcession()
				{
					IsLoading = false;

					PlanManager.Instance.RefreshPlan();

					// but this update "does not count"
					PlanManager.Instance.IsChangedPlan = false;

					// set a default, non-modifying tool that we can switch away from...
					PlanManager.Instance.SetCurrentTool<ToolPointer>();

					// Tracing is enabled only around this validation pass, so its messages are
					// recorded and ShowSeriousWarnings can then pick up the errors among them.
					Tracer.TracingEnabled = true;
					PlanValidator.UpdateValidation();
					Tracer.TracingEnabled = false;

					// Before actually showing the warning information, we queue potential suppressed errors.
					this.ShowSeriousWarnings();

					if(MessageQueue.HasMessages())
					{
						MessageBox.Show(MessageQueue.GetAllMessagesAsString(Environment.NewLine + Environment.NewLine), Resources.Translation_Warnings);
					}

					// Let the tool send its content to the design tool.
					DesignToolInterface.ValidatePlan();
				}

				uiDispatcher.BeginInvoke(new Action(postProcession));
			});
		}

		/// <summary>
		/// Recreates sticky notes on the floor. A missing Notes node yields none, a note needs X,
		/// Y, Width and Height that all parse, and a missing NoteText gives empty text.
		/// </summary>
		private void LoadNotes( Floor floor, XmlNode nodeNotes )
		{
			if ( nodeNotes != null ) {
				XmlNodeList notesList = nodeNotes.SelectNodes( "Note" );
				foreach ( XmlNode note in notesList ) {
					if ( note.Attributes["X"] != null && note.Attributes["X"].Value.TryParseInvariant( out double x )
						&& note.Attributes["Y"] != null && note.Attributes["Y"].Value.TryParseInvariant( out double y )
						&& note.Attributes["Width"] != null && note.Attributes["Width"].Value.TryParseInvariant( out double w )
						&& note.Attributes["Height"] != null && note.Attributes["Height"].Value.TryParseInvariant( out double h ) ) {

						XmlNode textNode = note.SelectSingleNode( "NoteText" );
						string noteText = textNode?.InnerText ?? "";

						floor.CreateStickyNote( noteText, new Point( x, y ), new Size( w, h ) );
					}
				}
			}
		}

		#region Helpers

		/// <summary>
		/// Returns the UId from an attribute of type UInt32.
		/// </summary>
		/// <returns>Returns unassigned to avoid null crashes.</returns>
		private uint GetUidFromXmlAttributes( XmlNode xmlElm )
		{
			// Returns 0 when Uid is missing or does not parse. Most creators then return null,
			// while the indoor and outdoor creators use their constructor without a uid.
			if ( xmlElm.Attributes != null && xmlElm.Attributes[ "Uid" ] != null
				&& xmlElm.Attributes[ "Uid" ].Value.TryParseInvariant( out uint uid ) ) {

				return uid;
			}

			return 0; // error uuid
		}

		/// <summary>
		/// Returns the Point of element with attributes X and Y.
		/// </summary>
		/// <returns>Returns a point with values {0|0}.</returns>
		private Point GetPointFromXmlAttributes( XmlNode xmlElm )
		{
			// Both coordinates must parse; otherwise the result is (0, 0). For example, X="12.5"
			// with Y missing gives (0, 0) rather than (12.5, 0).
			if ( xmlElm.Attributes != null ) {
				if ( xmlElm.Attributes[ "X" ]?.Value != null
					&& xmlElm.Attributes[ "X" ].Value.TryParseInvariant( out double x ) ) {

					if ( xmlElm.Attributes[ "Y" ]?.Value != null
						&& xmlElm.Attributes[ "Y" ].Value.TryParseInvariant( out double y ) ) {

						return new Point( x, y );
					}
				}
			}

			return new Point();
		}

		/// <summary>
		/// Returns the Rotation of the XML element or 0. Valid values are 0, 90, 180, 270.
		/// </summary>
		/// <returns>0, 90, 180 or 270, whatever equals the valid values. (Skews anything else down to 0)</returns>
		private double GetRotationFromXmlAttributes( XmlNode xmlElm )
		{
			// Only the exact values 0, 90, 180 and 270 pass, so 45, -90 or 360 all become 0.
			if ( xmlElm.Attributes != null && xmlElm.Attributes[ "RotationAngle" ] != null
				&& xmlElm.Attributes[ "RotationAngle" ].Value.TryParseInvariant( out double rot ) ) {

				if ( rot == 0 || rot == 90 || rot == 180 || rot == 270 ) {
					return rot;
				}
			}

			return 0; // no matter why or what, just return unrotated
		}

		/// <summary>
		/// Returns the System Remote Control from XML
		/// </summary>
		/// <param name="xmlRc">The input XML</param>
		/// <param name="actions">All dictionary actions need to availible for the SystemRemoteControl, too.</param>
		/// <returns></returns>
		private SystemRemoteControl GetSystemRcFromXml( XmlNode xmlRc, Dictionary<uint, Action<IPlanElement>> actions )
		{
			// Builds a SystemRemoteControl when the uid is non-zero and the product code matches a
			// catalog remote control system; otherwise it returns null. It also takes part in the
			// two-way linking through actions, registering the uids it controls and completing a
			// link waiting for its own uid.
			uint uId = GetUidFromXmlAttributes( xmlRc );
			string productId = UnitDataProvider.GetProductCodeFromXmlAttribute( xmlRc?.Attributes?[ "ProductId" ], "000000" );

			// search for this rc..
			if ( uId != 0 ) {
				RemoteControlSystemData controlData = UnitDataProvider.GetRemoteControlsSystem().FirstOrDefault( r => r.ProductCode == productId );

				if ( controlData != null ) {
					SystemRemoteControl systemRc = new SystemRemoteControl( uId, controlData );

					// try set address...
					this.TrySetUnitAddressFromXmlNode( xmlRc, systemRc.Address );

					// try set IP address....
					string ipAddress = xmlRc?.Attributes?["IpAddress"]?.Value;
					if ( ipAddress != null ) {
						// IPAddress.Parse throws FormatException for text that is not an address,
						// and that exception is not caught here.
						systemRc.IpAddress = System.Net.IPAddress.Parse(ipAddress);
					}

					// create and preserve unit linkage
					XmlNodeList controlledItems = xmlRc?.SelectNodes( "ControlledItems/ControlledItem" );
					if ( controlledItems != null ) {
						foreach ( XmlNode item in controlledItems.OfType<XmlNode>() ) {
							uint itemUid = this.GetUidFromXmlAttributes( item );
							// For each controlled uid, this registers an action that adds the
							// control loaded later under that uid to this control's
							// ControlledItems, and only when that element is a
							// SystemRemoteControl. Dictionary.Add throws ArgumentException when
							// another waiting control has already registered the same uid.
							actions.Add( itemUid,
										 p => {
											 if ( systemRc.ControlledItems != null ) {
												 if ( p is SystemRemoteControl ) {
													 systemRc.ControlledItems.Add( (SystemRemoteControl)p );
												 }
											 }
										 } );
						}
					}

					string parentBus = xmlRc?.Attributes?["ParentBusId"]?.Value;

					if(parentBus != null)
                    {
						if ( parentBus.TryParseInvariant( out int parentBusId ) ) {
							systemRc.ParentBusId = parentBusId;
						}
                    }
					
					// if an earlier control has registered this uid as controlled item, link it now
					if ( actions.TryGetValue( uId, out Action<IPlanElement> actionForControl ) ) {
						// This completes the other half of a link: when a control read earlier
						// listed this uid, its action runs with this control and is then removed.
						// Links form only when the controlling node is read before the controlled
						// one; registrations that never match stay in the dictionary.
						actionForControl( systemRc );
						actions.Remove( uId );
					}

					return systemRc;
				}
			}

			return null;
		}

		/// <summary>
		/// Parses the cycle information of the element as a list.
		/// </summary>
		private List<CoolingCycle> GetCyclesFromXmlAttributes( XmlNode xmlElm )
		{
			// A parseable single CycleId attribute takes priority over CycleIds. Entries in
			// CycleIds that do not parse are skipped, and an empty result falls back to
			// CurrentCycle, so CycleIds="" gives a list holding CurrentCycle.
			if ( xmlElm.Attributes != null && xmlElm.Attributes[ "CycleId" ] != null && xmlElm.Attributes[ "CycleId" ].Value.TryParseInvariant( out uint cycleId ) ) {
				return new List<CoolingCycle>() { CoolingCycle.GetCycleByUid( cycleId ) };
			}

			var list = new List<CoolingCycle>();
			if ( xmlElm.Attributes != null && xmlElm.Attributes[ "CycleIds" ] != null ) {
				foreach ( var cycleIdString in xmlElm.Attributes[ "CycleIds" ].Value.Split( ',' ) ) {
					if ( cycleIdString.TryParseInvariant( out cycleId ) ) {
						list.Add( CoolingCycle.GetCycleByUid( cycleId ) );
					}
				}
			}

			if ( !list.Any() ) {
				// cyle data has not been stored, so we add the default cycle
				list.Add( CoolingCycle.CurrentCycle );
			}

			return list;
		}

		/// <summary>
		/// Parses only the first cycle of elements having only one cycle
		/// </summary>
		private CoolingCycle GetSingleCycleFromXmlAttributes( XmlNode xmlElm )
		{
			// GetCyclesFromXmlAttributes never returns an empty list, so this gives its first
			// entry.
			return this.GetCyclesFromXmlAttributes( xmlElm ).FirstOrDefault();
		}

		/// <summary>
		/// If the XmlNode element has an specific Address attribute, this method tries to set it to the
		/// unitAddressToBeSet parameter. If the node has no Address attribute this method returns false.
		/// </summary>
		/// <param name="xmlElm">xmlNode to be parsed</param>
		/// <param name="unitAddressToBeSet">The UnitAddress to be set from xmlNode, will be modified as side effect</param>
		/// <returns>True if unitAddressToBeSet has been modified, false otherwise.</returns>
		private bool TrySetUnitAddressFromXmlNode( XmlNode xmlElm, UnitAddress unitAddressToBeSet )
		{
			// Reads the node's Address attribute. A null node, or one with no attributes, passes
			// null on and results in false.
			return this.TrySetUnitAddressFromXmlAttributes( xmlElm?.Attributes?["Address"], unitAddressToBeSet );
		}

		/// <summary>
		/// If the XmlAttribute xmlAttr is an specific Address attribute, this method tries to set it to the
		/// unitAddressToBeSet parameter. If the xmlAttr is no Address attribute this method returns false.
		/// </summary>
		/// <param name="xmlAttr">XmlAttribute to be parsed</param>
		/// <param name="unitAddressToBeSet">The UnitAddress to be set from xmlAttribute, will be modified as side effect</param>
		/// <returns>True if unitAddressToBeSet has been modified, false otherwise.</returns>
		private bool TrySetUnitAddressFromXmlAttributes( XmlAttribute xmlAttr, UnitAddress unitAddressToBeSet )
		{
			// The address must parse as an unsigned integer. Negative or non-numeric text, a
			// missing attribute or a null target leaves the address unchanged and returns false.
			if ( xmlAttr != null && unitAddressToBeSet != null && xmlAttr.Value.TryParseInvariant( out uint unitAddress ) )
			{
				unitAddressToBeSet.Address = unitAddress;
				return true;
			}

			return false;
		}

		private void TrySetInstallationHeightFromXmlNode( XmlNode xmlElm, PlotElement pe )
		{
			var nodeInstalationHeight = xmlElm.Attributes["InstallationHeight"];
			// The height is applied only to elements that can have one, and only when it parses.
			// The node must have attributes, because they are indexed directly.
			if ( pe.CanHaveInstallationHeight && nodeInstalationHeight != null && nodeInstalationHeight.Value.TryParseInvariant(out double installationHeight)) {
				pe.InstallationHeight = installationHeight;
			}
		}

		#endregion

		#region Element Creators

		/// <summary>
		/// Creates an external connector from XML node.
		/// </summary>
		/// <param name="xmlElm"></param>
		/// <returns></returns>
		private PlotElementExternalConnector CreateExternalConnectorFromXml( XmlNode xmlElm )
		{
			// The position is read and corrected even when the uid is 0, but an element with uid 0
			// is not created.
			uint uid = this.GetUidFromXmlAttributes( xmlElm );
			var pos = this.GetPointFromXmlAttributes( xmlElm );

			// Each correction receives the previous one's result. Two DrawingArea corrections with
			// scales 2 and 1.5 turn an X of 10 into 20 and then 30.
			this._positionsCorrections.ForEach( delegate ( Func<Point, Point> c ) { pos = c.Invoke( pos); });

			// other properies
			int pairingId = 1;
			string prId = xmlElm?.Attributes?["PairingId"]?.Value;
			// A failed parse has already overwritten the out variable, so PairingId is set back to
			// 1 whenever it is missing or unparsable.
			if ( prId == null || !prId.TryParseInvariant( out pairingId ) ) {
				pairingId = 1;
			}

			if ( uid != 0 ) {
				return new PlotElementExternalConnector( pairingId, uid, this.GetSingleCycleFromXmlAttributes( xmlElm ), pos );
			}

			return null; // error...
		}

		/// <summary>
		/// Creates and external sub connector from XML node.
		/// </summary>
		private PlotElementExternalSubConnector CreateExternalSubConnectorFromXml( XmlNode xmlElm, Hashtable htStartConnectors, List<PlotElementExternalSubConnector> undeterminedConnectors )
		{
			// The new connector goes either into htStartConnectors with its target uid or into
			// undeterminedConnectors, and LoadPlan pairs them after all floors are read. A sub
			// connector with uid 0 is dropped.
			uint uid = this.GetUidFromXmlAttributes( xmlElm );
			Point pos = this.GetPointFromXmlAttributes( xmlElm );

			_positionsCorrections.ForEach( delegate ( Func<Point, Point> c ) { pos = c.Invoke( pos ); } );

			if ( uid != 0 ) {
				PlotElementExternalSubConnector connector = new PlotElementExternalSubConnector( uid, this.GetSingleCycleFromXmlAttributes( xmlElm ), pos );

				// Only the start element of a pair stores a target, as SavePlanFile writes it.
				// That connector gets its SubConnection here, and its partner is matched later by
				// uid.
				if ( xmlElm.Attributes[ "TargetConnectorElementId" ] != null && xmlElm.Attributes[ "TargetConnectorElementId" ].Value.TryParseInvariant( out uint remoteSubConId ) ) {
					connector.SubConnection = new SubConnector( connector );

					//set this to a temporary list, we can't resolve the connector list as we have to let the callback complete first
					htStartConnectors.Add( connector, remoteSubConId );
				}
				else {
					undeterminedConnectors.Add( connector );
				}

				return connector;
			}

			return null; // error...
		}

		private PlotElementTPiece CreateTPieceFromXml( XmlNode xmlElm, Floor floor )
		{
			// The position is not passed to the constructor. Rotate, X and Y are queued on
			// _callbacks for this floor and applied when floor_PlotLayerLoaded flushes it; the
			// rotation is always 0, 90, 180 or 270.
			uint uid = this.GetUidFromXmlAttributes( xmlElm );
			Point pos = this.GetPointFromXmlAttributes( xmlElm );

			_positionsCorrections.ForEach( delegate ( Func<Point, Point> c ) { pos = c.Invoke( pos ); } );

			if ( uid != 0 ) {
				PlotElementTPiece tPiece = new PlotElementTPiece( uid, this.GetSingleCycleFromXmlAttributes( xmlElm ) );

				_callbacks.attachCallback( tPiece, "Rotate", new object[] { this.GetRotationFromXmlAttributes( xmlElm ) }, floor );
				_callbacks.attachCallback( tPiece, "X", new object[] { pos.X }, floor );
				_callbacks.attachCallback( tPiece, "Y", new object[] { pos.Y }, floor );

				return tPiece;
			}

			return null; // error...
		}

		private PlotElementMultiTPiece CreateMultiTPieceFromXml( XmlNode xmlElm, Floor floor )
		{
			uint uid = this.GetUidFromXmlAttributes( xmlElm );
			Point pos = this.GetPointFromXmlAttributes( xmlElm );

			_positionsCorrections.ForEach( delegate ( Func<Point, Point> c ) { pos = c.Invoke( pos ); } );

			// Requires a non-zero uid and the Name, Ports and MaxCapacity attributes. Only Name is
			// used for the catalog lookup, which takes the first device with that name and returns
			// null when none exists.
			if ( uid != 0 && xmlElm.Attributes != null
				&& xmlElm.Attributes[ "Name" ] != null && xmlElm.Attributes[ "Ports" ] != null && xmlElm.Attributes[ "MaxCapacity" ] != null ) {

				MultiTPieceData multiTData = UnitDataProvider.GetMultiTPieces().FirstOrDefault( m => m.DeviceName == xmlElm.Attributes[ "Name" ].Value );
				if ( multiTData == null ) {
					return null;
				}

				PlotElementMultiTPiece multiTPiece = new PlotElementMultiTPiece( uid, multiTData, this.GetSingleCycleFromXmlAttributes( xmlElm ) );

				_callbacks.attachCallback( multiTPiece, "Rotate", new object[] { this.GetRotationFromXmlAttributes( xmlElm ) }, floor );
				_callbacks.attachCallback( multiTPiece, "X", new object[] { pos.X }, floor );
				_callbacks.attachCallback( multiTPiece, "Y", new object[] { pos.Y }, floor );
				this.TrySetInstallationHeightFromXmlNode(xmlElm, multiTPiece );

				return multiTPiece;
			}

			return null; // error
		}

		private PlotElementBC CreateBCFromXml( XmlNode xmlElm, Floor floor )
		{
			uint uid = this.GetUidFromXmlAttributes( xmlElm );
			Point pos = this.GetPointFromXmlAttributes( xmlElm );

			_positionsCorrections.ForEach( delegate ( Func<Point, Point> c ) { pos = c.Invoke( pos ); } );

			// A BC is accepted with uid 0 when Name is present. Ports and Type are both required,
			// and a Type that Enum.Parse rejects is logged at debug level before returning null.
			if ( uid != 0 || xmlElm.Attributes["Name"] != null ) {
				if ( xmlElm.Attributes[ "Ports" ] != null && xmlElm.Attributes[ "Type" ] != null ) {
					BCData.BCDataType bcType;
					try {
						bcType = (BCData.BCDataType)Enum.Parse( typeof( BCData.BCDataType ), xmlElm.Attributes[ "Type" ].Value );
					}
					catch ( Exception ex ) {
						Tracer.AddMessage( ex.Message, TracingCategories.Debug );
						return null;
					}

					var allBcs = UnitDataProvider.GetAllBCs();
					var bcName = this._UpdateBCName( xmlElm.Attributes["Name"].Value );
					var bcDataList = allBcs.Where( currBC => currBC.DeviceName == bcName).ToList();
					// The name goes through _UpdateBCName before the lookup. Exactly one match is
					// used; none or several fall back to BCData.Empty, so the element still loads.
					var bcData = bcDataList.Count == 1 ? bcDataList[0] : BCData.Empty;

					PlotElementBC pBC;
					// The class follows Type and the catalog SystemType: Slave with Hbc gives
					// PlotElementSlaveHbc and Slave otherwise PlotElementSlaveBC, and Master works
					// the same way. Standard and any other type give PlotElementStandardBC.
					switch ( bcType ) {
						case BCData.BCDataType.Master:
							if ( bcData.SystemType == BCData.BcSystemType.Hbc ) {
								pBC = new PlotElementMasterHbc( uid, bcData, this.GetSingleCycleFromXmlAttributes( xmlElm ) );
							}
							else {
								pBC = new PlotElementMasterBC( uid, bcData, this.GetSingleCycleFromXmlAttributes( xmlElm ) );
							}
							break;

						case BCData.BCDataType.Slave:
							if ( bcData.SystemType == BCData.BcSystemType.Hbc ) {
								pBC = new PlotElementSlaveHbc( uid, bcData, this.GetSingleCycleFromXmlAttributes( xmlElm ) );
							}
							else {
								pBC = new PlotElementSlaveBC( uid, bcData, this.GetSingleCycleFromXmlAttributes( xmlElm ) );
							}
							break;

						case BCData.BCDataType.Standard:
						default:
							pBC = new PlotElementStandardBC( uid, bcData, this.GetSingleCycleFromXmlAttributes( xmlElm ) );
							break;
					}

					_callbacks.attachCallback( pBC, "Rotate", new object[] { this.GetRotationFromXmlAttributes( xmlElm ) }, floor );
					_callbacks.attachCallback( pBC, "X", new object[] { pos.X }, floor );
					_callbacks.attachCallback( pBC, "Y", new object[] { pos.Y }, floor );
					this.TrySetUnitAddressFromXmlNode( xmlElm, pBC.Address ); // may not exist for every unit
					this.TrySetInstallationHeightFromXmlNode( xmlElm, pBC );

					return pBC;
				}
			}

			return null; // error
		}

		private PlotElementBranchBox CreateBranchBoxFromXml( XmlNode xmlElm, Floor floor )
		{
			uint uid = this.GetUidFromXmlAttributes( xmlElm );
			Point pos = this.GetPointFromXmlAttributes( xmlElm );

			_positionsCorrections.ForEach( delegate ( Func<Point, Point> c ) { pos = c.Invoke( pos ); } );

			// Accepted with uid 0 when Name is present, and Ports is required. Unlike BCs, a name
			// without a catalog match returns null instead of an empty placeholder.
			if ( uid != 0 || xmlElm.Attributes[ "Name" ] != null ) {
				if ( xmlElm.Attributes[ "Ports" ] != null ) {
					var allBbs = UnitDataProvider.GetBranchBoxes();
					var bcName = this._UpdateBCName( xmlElm.Attributes["Name"].Value );
					// The name is renamed by _UpdateBCName here too, and the first branch box with
					// that device name is used.
					var bbData = allBbs.Where( b => b.DeviceName == bcName ).ToList().FirstOrDefault();
					if (bbData == null) {
						return null;
					}

					PlotElementBranchBox pBB = new PlotElementBranchBox( uid, bbData, this.GetSingleCycleFromXmlAttributes( xmlElm ) );

					_callbacks.attachCallback( pBB, "Rotate", new object[] { this.GetRotationFromXmlAttributes( xmlElm ) }, floor );
					_callbacks.attachCallback( pBB, "X", new object[] { pos.X }, floor );
					_callbacks.attachCallback( pBB, "Y", new object[] { pos.Y }, floor );
					this.TrySetUnitAddressFromXmlNode( xmlElm, pBB.Address ); // may not exist for every unit
					this.TrySetInstallationHeightFromXmlNode( xmlElm, pBB );

					return pBB;
				}
			}

			return null; // error
		}

		private PlotElementHydroUnit CreateHydroUnitFromXml( XmlNode xmlElm, Floor floor ) {
			uint uid = this.GetUidFromXmlAttributes( xmlElm );
			Point pos = this.GetPointFromXmlAttributes( xmlElm );
			_positionsCorrections.ForEach( delegate ( Func<Point, Point> c ) { pos = c.Invoke( pos ); } );
			if ( uid != 0 ) {
				// Hydro units are matched by ShortName, taking the first match; a missing name or
				// no match returns null.
				var name = xmlElm.Attributes?["Name"]?.Value;
				if ( name != null ) {
					var allHus = UnitDataProvider.GetHydroUnits();
					var huData = allHus.Where( b => b.ShortName == name ).ToList().FirstOrDefault();
					if ( huData == null ) {
						return null;
					}

					PlotElementHydroUnit hu = new PlotElementHydroUnit( uid, huData, this.GetSingleCycleFromXmlAttributes( xmlElm ) );

					_callbacks.attachCallback( hu, "Rotate", new object[] { this.GetRotationFromXmlAttributes( xmlElm ) }, floor );
					_callbacks.attachCallback( hu, "X", new object[] { pos.X }, floor );
					_callbacks.attachCallback( hu, "Y", new object[] { pos.Y }, floor );
					this.TrySetInstallationHeightFromXmlNode( xmlElm, hu );

					return hu;
				}
			}
			return null;
		}

		private IndoorUnitData CreateIndoorUnitDataFromXml( XmlNode xmlElementData )
		{
			try {

				// Finds the catalog indoor unit for a Data or AdaptedUnit node. Any exception,
				// such as reading a missing UnitName, ModelName or CapacityCode, or a non-numeric
				// CapacityCode, ends in null through the catch below.
				if(xmlElementData == null || xmlElementData.Attributes == null)
				{
					return null;
				}

				PipeSystemType pipeSystemType;
				var matchesIndoorUnits = UnitDataProvider.GetIndoorUnitsAll( false );

				// 1. find exact
				string unitName = xmlElementData.Attributes["UnitName"].Value;
				string modelName = xmlElementData.Attributes["ModelName"].Value;
				uint capacityCode = Convert.ToUInt32( xmlElementData.Attributes["CapacityCode"].Value );

				// A missing PipeSystemType means Refrigerant. Text that Enum.TryParse rejects
				// leaves the enum's default value.
				if(xmlElementData.Attributes["PipeSystemType"]?.Value != null) {
					Enum.TryParse(xmlElementData.Attributes["PipeSystemType"].Value, out pipeSystemType);
				} else {
					pipeSystemType = PipeSystemType.Refrigerant;
				}

				List<IndoorUnitData> matches = matchesIndoorUnits
					.Where( iuData => iuData.UnitName == unitName && iuData.ModelName == modelName && iuData.Code == capacityCode && iuData.PipeSystemType == pipeSystemType).ToList();

				// First, an exact match on UnitName, ModelName, CapacityCode and PipeSystemType. A
				// single match wins, and several are narrowed by ProductId. If that fails, the
				// first unit with the ProductId across the whole catalog is used, which may be
				// null.
				if(matches.Any()) {
					if ( matches.Count == 1 ) {
						return matches.FirstOrDefault();
					}
					if(matches.Count > 1) {
						// this might happen in case one unit is original and the other was added as customer item
						var exactMatch = matches.FirstOrDefault( iuData => iuData.ProductCode == xmlElementData.Attributes[ "ProductId" ]?.Value );
						if ( exactMatch != null ) {
							return exactMatch;
						}
					}
				}

				// 2. fall back to the product code
				string productCode = xmlElementData.Attributes["ProductId"]?.Value;
				return matchesIndoorUnits.FirstOrDefault( iuData => iuData.ProductCode == productCode );
			}
			catch {
				// just ignore the incomplete/corrupt data ( wrong ProductIDs ) => use null reference
				return null;
			}
		}

		private PlotElementIndoorUnit CreateIndoorUnitFromXml( XmlNode xmlElm )
		{
			// Builds an indoor unit. Data that cannot be matched becomes IndoorUnitData.Empty so
			// the element still loads, and a uid of 0 selects the constructor without a uid.
			// Capacity, adapter, address, remote control, label, height and accessories follow in
			// that order.
			uint uid = this.GetUidFromXmlAttributes( xmlElm );
			Point pos = this.GetPointFromXmlAttributes( xmlElm );

			_positionsCorrections.ForEach( delegate ( Func<Point, Point> c ) { pos = c.Invoke( pos ); } );

			XmlNode iduData = xmlElm.SelectSingleNode( "Data" );
			// The Data child may be missing; CreateIndoorUnitDataFromXml then returns null, and
			// Empty is used.
			IndoorUnitData data = this.CreateIndoorUnitDataFromXml( iduData ) ?? IndoorUnitData.Empty;
			CoolingCycle cycle = this.GetSingleCycleFromXmlAttributes( xmlElm );
			PlotElementIndoorUnit pElm = uid == 0 ? new PlotElementIndoorUnit( data, cycle, pos ) : new PlotElementIndoorUnit( uid, data, cycle, pos );

			// Custom capacities need both attributes and unit data that allows them. Cooling and
			// heating are then applied independently, each only when it parses.
			if ( data.HasCustomCapacity && iduData != null && iduData.Attributes != null 
				&& iduData.Attributes[ "AHUCapacityCooling" ] != null && iduData.Attributes[ "AHUCapacityHeating" ] != null) {
				
				if ( iduData.Attributes["AHUCapacityCooling"].Value.TryParseInvariant( out double capacity ) ) {
					pElm.Capacity = capacity;
				}

				if ( iduData.Attributes["AHUCapacityHeating"].Value.TryParseInvariant( out capacity ) ) {
					pElm.CapacityHeating = capacity;
				}
			}

			//=========
			// ADAPTER
			//===========
			if ( data.IsAdapter ) {
				// If exists, load the adapted unit as well
				pElm.AdaptedUnit = this.CreateIndoorUnitDataFromXml( xmlElm.SelectSingleNode( "AdaptedUnit" ) ) ?? IndoorUnitData.Empty;
			}

			//===========
			// ADDRESS
			//===========
			this.TrySetUnitAddressFromXmlNode( xmlElm, pElm.Address ); // may not exist for every unit

			//================
			// REMOTE CONTROL
			//================
			XmlNode remoteControlProperties = xmlElm.SelectSingleNode( "UnitRC" );
			// The remote control settings are applied only when a UnitRC node exists; without one,
			// the unit keeps the RC state its constructor gave it.
			if ( remoteControlProperties != null ) {
				// Load the remote control properties
				uint indoorUnitOwnGroup;
				// A Group that is missing or does not parse becomes 0.
				if ( remoteControlProperties.Attributes["Group"] == null ||
					 !remoteControlProperties.Attributes["Group"].Value.TryParseInvariant( out indoorUnitOwnGroup ) ) {
					//if the group is unknown (not present in file or wrongly formatted), use the standard group 0U
					indoorUnitOwnGroup = 0U;

				}

				// Without RCName the unit only belongs to a group: it has no RC data of its own,
				// and its RC address is 0.
				if ( remoteControlProperties.Attributes["RCName"] == null ) {
					// unit rc = null and group != 0
					pElm.RC.RCData = null;
					pElm.RC.Group = indoorUnitOwnGroup;
					pElm.RC.SetUnitAddress( 0u ); // No remote, no address

					pElm.RC.Cycle = cycle;
				}
				else
				{
					// The device is looked up by name, and the RC address starts at 0. Only a bus
					// remote control takes the saved Address, and only when that parses.
					var theRc = UnitDataProvider.GetRemoteControlDeviceDataByName( remoteControlProperties.Attributes["RCName"].Value);
					pElm.RC.RCData = theRc;
					pElm.RC.Group = indoorUnitOwnGroup;
					pElm.RC.SetUnitAddress(0u);
					pElm.RC.Cycle = cycle;

					// only bus remote controls have an address assigned
					if ( theRc.Bus ) 
					{
						TrySetUnitAddressFromXmlAttributes( remoteControlProperties.Attributes["Address"], pElm.RC.RCAddress );
					}
				}
			}

			//================
			// LABELING
			//================

			string label = xmlElm.SelectSingleNode( "Labeling" )?.InnerText;
			// A missing Labeling element keeps the label set by the constructor.
			if(label != null)
			{
				pElm.Labeling = label;
			}

			//====================
			// MIXED ELEMENT DATA
			//====================
			this.TrySetInstallationHeightFromXmlNode( xmlElm, pElm );

			this.TrySetUnitAccessories(xmlElm, pElm);

			return pElm;
		}

		private void TrySetUnitAccessories(XmlNode xmlElm, PlotElement pe)
		{
			// Only indoor and outdoor units take accessories. Each Id is resolved through
			// UnitAccessory.GetById, unknown ids are skipped, and the rest are added to any
			// accessories the unit already has.
			if ( pe is PlotElementIndoorUnit || pe is PlotElementOutdoorUnit ) {
				var unitAccessories = xmlElm.SelectSingleNode( "UnitAccessories" )?.SelectNodes( "UnitAccessory" );
				if ( unitAccessories != null ) {
					foreach ( XmlNode item in unitAccessories ) {
						if ( item?.Attributes != null ) {
							UnitAccessory accessoryKind = UnitAccessory.GetById( item.Attributes[ "Id" ]?.Value );
							if ( accessoryKind != null ) {
								// add to unit...
								var indoorUnit = pe as PlotElementIndoorUnit;
								if ( indoorUnit != null ) {
									indoorUnit.UnitAccessories.Add( accessoryKind );
								}
								else {
									var outdoorUnit = pe as PlotElementOutdoorUnit;
									if ( outdoorUnit != null ) {
										outdoorUnit.UnitAccessories.Add( accessoryKind );
									}
								}
							}
						}
					}
				}
			}
		}

		private PlotElementOutdoorUnit CreateOutdoorUnitFromXml( XmlNode xmlElm )
		{
			// Builds an outdoor unit. The catalog lookup runs only when UnitName, ModelName,
			// Suffix and CapacityCode are all present; otherwise the data falls back to
			// OutdoorUnitData.Empty.
			uint uid = this.GetUidFromXmlAttributes( xmlElm );
			Point pos = this.GetPointFromXmlAttributes( xmlElm );

			_positionsCorrections.ForEach( delegate ( Func<Point, Point> c ) { pos = c.Invoke( pos ); } );

			//-------------
			// UNITDATA
			//-------------
			OutdoorUnitData data = null;
			// UnitName holds the series enum name. Enum.Parse throws for a name the enum does not
			// define, and that exception is not caught in this method.
			if ( xmlElm.Attributes[ "UnitName" ] != null && xmlElm.Attributes[ "ModelName" ] != null
				&& xmlElm.Attributes[ "Suffix" ] != null && xmlElm.Attributes[ "CapacityCode" ] != null ) {

				OutdoorUnitSeries series = (OutdoorUnitSeries)Enum.Parse( typeof( OutdoorUnitSeries ), xmlElm.Attributes[ "UnitName" ].Value );
				string unitName = xmlElm.Attributes[ "ModelName" ].Value;
				string unitSuffix = xmlElm.Attributes[ "Suffix" ].Value;
				uint capacity = SxUInt32.ParseInvariant( xmlElm.Attributes[ "CapacityCode" ].Value );
				// A missing Efficiency attribute defaults to "P" for the match below.
				string efficiency = xmlElm.Attributes[ "Efficiency" ] != null ? xmlElm.Attributes[ "Efficiency" ].Value : "P";

				// to identify a outdoor unit we need series, model name and capacitycode
				var matchesOutdoorUnits = UnitDataProvider.GetOutdoorUnitsAll().Where( u => u.Series == series);
				// Only units of the same series are candidates. The first one matching either all
				// five identity fields or the ProductId is taken, so a ProductId match earlier in
				// catalog order wins even when the names differ.
				foreach(OutdoorUnitData u in matchesOutdoorUnits.ToList()) {
					// perfect match
					if ( (u.Series == series && u.ModelName == unitName && u.ModelSuffix == unitSuffix
						&& u.Code == capacity && u.Efficiency == efficiency)
						|| (xmlElm.Attributes[ "ProductId" ] != null && u.ProductCode == xmlElm.Attributes[ "ProductId" ].Value)) {
						
						data = u;
						break;
					}
				}
			}

			// With no match, the element still loads, using OutdoorUnitData.Empty.
			data = data ?? OutdoorUnitData.Empty;

			//------------
			// PLOTTED
			//-----------
			PlotElementOutdoorUnit pElm = uid == 0 ? new PlotElementOutdoorUnit( data, this.GetSingleCycleFromXmlAttributes( xmlElm ), pos ) : new PlotElementOutdoorUnit( uid, data, this.GetSingleCycleFromXmlAttributes( xmlElm ), pos );
			
			//----------------
			// CUSTOM MULTI
			//---------------
			if (xmlElm.Attributes["CustomCapacityMultiplier"] != null)
			{
				// Parsed in invariant format without the comma replacement used by the other
				// readers here.
				double ccm = SxDouble.ParseInvariant( xmlElm.Attributes["CustomCapacityMultiplier"].Value );
				pElm.CustomCapacityMultiplier = ccm;
			}

			//--------------------------
			// VAPORIZATION TEMPERATURE
			//--------------------------
			if (xmlElm.Attributes["VaporizationTemperature"] != null)
			{
				// A value that does not parse gives 0.
				pElm.VaporizationTemperature = SxInt32.TryParseInvariant( xmlElm.Attributes["VaporizationTemperature"].Value, 0 );
			}


			//----------------------------
			// PIPES AND BENDS
			//----------------------------
			if ( xmlElm.ParseDouble( "PipeA", out double pipeSegment ) ) {
				pElm.PipeA = pipeSegment;
			}

			// Every pipe and bend attribute is optional and read on its own. SavePlanFile writes B
			// to E only for 2 or 3 base units, so a missing value keeps what the constructor set.
			if ( xmlElm.ParseDouble( "PipeB", out pipeSegment ) ) {
				pElm.PipeB = pipeSegment;
			}

			if ( xmlElm.ParseDouble( "PipeC", out pipeSegment ) ) {
				pElm.PipeC = pipeSegment;
			}

			if ( xmlElm.ParseDouble( "PipeD", out pipeSegment ) ) {
				pElm.PipeD = pipeSegment;
			}

			if ( xmlElm.ParseDouble( "PipeE", out pipeSegment ) ) {
				pElm.PipeE = pipeSegment;
			}

			if ( xmlElm.ParseUInt( "BendA", out uint bendSegment ) ) {
				pElm.BendA = bendSegment;
			}

			if ( xmlElm.ParseUInt( "BendB", out bendSegment ) ) {
				pElm.BendB = bendSegment;
			}

			if ( xmlElm.ParseUInt( "BendC", out bendSegment ) ) {
				pElm.BendC = bendSegment;
			}

			if ( xmlElm.ParseUInt( "BendD", out bendSegment ) ) {
				pElm.BendD = bendSegment;
			}

			if ( xmlElm.ParseUInt( "BendE", out bendSegment ) ) {
				pElm.BendE = bendSegment;
			}

			//-----------------
			// OUTDOOR CAPACITY, ADDRESS
			//--------------

			bool addressed = false;
			// For models with base units, addresses are assigned by position when the file lists
			// as many base units as the model has. In that case addressed becomes true even if a
			// parse fails, and the unit's own Address attribute is not read. Any count mismatch
			// uses the single address below.
			if (data.HasBaseUnits) {
				List<PlotElementOutdoorUnit> baseUnits = pElm.BaseUnits; // its size depends on the model of the outdoor unit.
				XmlNodeList baseNodes = xmlElm.SelectNodes( "BaseUnits/ElementOutdoorUnit" );

				// sanity for specified base units address
				if ( baseNodes != null && baseUnits.Count == baseNodes.Count ) {
					int i = 0;

					foreach ( XmlNode eBu in baseNodes ) {
						this.TrySetUnitAddressFromXmlNode( eBu, baseUnits[i++].Address );

						// remarks addressed
						addressed = true;
					}
				}

			}

			if ( !addressed ) {
				// For all other systems, the single address of the unit is used
				this.TrySetUnitAddressFromXmlNode( xmlElm, pElm.Address );
			}

			// Outdoor unit elements have a custom height, too
			this.TrySetInstallationHeightFromXmlNode( xmlElm, pElm );
			// Add unit accessories...
			this.TrySetUnitAccessories(xmlElm, pElm);

			return pElm;
		}

		private PlotElementRC CreateRCFromXml( XmlNode xmlElm )
		{
			// Name is a required attribute and is read directly. The uid is not checked here, so
			// uid 0 still creates an element.
			uint uid = this.GetUidFromXmlAttributes( xmlElm );
			Point pos = this.GetPointFromXmlAttributes( xmlElm );

			_positionsCorrections.ForEach( delegate ( Func<Point, Point> c ) { pos = c.Invoke( pos ); } );

			var rcName = xmlElm.Attributes["Name"].Value;
			List<CoolingCycle> cycles = this.GetCyclesFromXmlAttributes( xmlElm );
			// The constructor takes the first cycle, and AddCycles then adds the whole list, so a
			// remote control can serve several cycles.
			PlotElementRC systemRc = new PlotElementRC( uid, cycles.FirstOrDefault(), pos ) { RCProperties = UnitDataProvider.GetRemoteControlSystemDataByName( rcName ) };
			systemRc.AddCycles(cycles);

			this.TrySetUnitAddressFromXmlNode( xmlElm, systemRc.Address );
			return systemRc;
		}

		#endregion

		#region Convert Readers

		private bool _TryConvertAndParse(string s, out double result)
		{
			// Accepts a comma or a dot as decimal point, so "2,5" reads as 2.5. Thousands
			// separators break it: "1,234.5" becomes "1.234.5" and fails.
			s = s.Replace(',', '.');
			return s.TryParseInvariant( out result );
		}

		private double _ConvertAndParse(string s)
		{
			// The same comma conversion, but with no failure result; it is used where the
			// attribute is expected to hold a number.
			s = s.Replace(',', '.');
			return SxDouble.ParseInvariant( s );
		}

		public static bool _CovertAndParseFromXML(XmlNode node, string attr, out double result )
		{
			// Reads a named attribute with comma tolerance. A missing or unparsable value sets
			// result to 0 and returns false.
			if(node.Attributes[attr] != null && node.Attributes[attr].Value.Replace(',','.').TryParseInvariant(out result)) {
				return true;
			}
			result = 0.0f;
			return false;
		}

		private string _UpdateBCName( string nameLoaded ) {
			if(nameLoaded != null) {
				// Names ending in G, GA, GB, HA or HB get "1" appended before the catalog lookup,
				// and a message about the replacement is queued, so "XY-GA" becomes "XY-GA1".
				// Other names, and null, are returned unchanged.
				if ( ( ( ( ( nameLoaded.EndsWith( "G" ) || nameLoaded.EndsWith( "GA" ) ) || nameLoaded.EndsWith( "GB" ) ) || nameLoaded.EndsWith( "HA" ) ) || nameLoaded.EndsWith( "HB" ) ) ) {
					var updatedName = nameLoaded + "1";
					MessageQueue.AddMessage( $"{Resources.Translation_BCController} {nameLoaded}, {Resources.Translation_replacedBy} {updatedName}" );
					return updatedName;
				}
			}
			return nameLoaded;
		}
		#endregion
	}
}
