/*
 * Static hub for the floor plan: converts between pixels and meters using the plan's scale, tracks
 * a changed flag with an event, owns a single reusable properties window, and registers floor-plan
 * commands on the main window once. Its XML part writes one footprint as a RoomPlan element with
 * control points, walls with their windows and doors, and rooms, and reads that structure back in
 * the same order. Loading relies on that order: control points are created first with their stored
 * ids, walls and rooms then find them by id, and finally all drawings are unselected.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Misaro.Floorplan.Tools;
using System.Collections.Generic;
using System.Xml;
using Misaro.Core;
using Misaro.Utils;
using Misaro.Floorplan.StructuralElements;
using Misaro.Floorplan.Dialogs;
using Misaro.CoolingLoad;
using BelmeVan.Core;
using BelmeVan.Xml;

namespace Misaro.Floorplan
{
    public class FPManager
    {
        /// <summary>
        /// Read on every call, so conversions follow any scale change in PlanManager.
        /// </summary>
        public static double PixelPerMeter
        {
            get { return PlanManager.Instance.PixelPerMeter; }
        }

        /// <summary>
        /// Raised with a null sender on every assignment to IsChangedFloorPlan, even when the value
        /// stays the same.
        /// </summary>
        public static event EventHandler<EventArgs> FloorPlanChanged;
        private static bool _isChangedFloorPlan;
        /// <summary>
        /// Boolean value is true, if the user has changed any control point or control line, or has added or deleted any
        /// control point or line. Triggers an automatic recalculation in the cooling load module.
        /// </summary>
        public static bool IsChangedFloorPlan
        {
            get
            {
                return _isChangedFloorPlan;
            }
            internal set
            {
                _isChangedFloorPlan = value;
                if (FloorPlanChanged != null)
                    FloorPlanChanged(null, new EventArgs());
            }
        }

        /// <summary>
        /// Window with floorplan properties. For example, when the user doubleclicks on a drawing (room), or a structural element (wall, window, ...)
        /// </summary>
        private static FPPropertiesWindow _propertiesWindow;
        /// <summary>
        /// Created lazily with the main window as owner; the Closed handler is what lets a later
        /// access build a fresh window.
        /// </summary>
        public static FPPropertiesWindow PropertiesWindow
        {
            get
            {
                if (_propertiesWindow == null)
                {
                    _propertiesWindow = new FPPropertiesWindow();
                    _propertiesWindow.Owner = WindowMain.Instance;
                    _propertiesWindow.Closed += _propertiesWindow_Closed;
                }
                return _propertiesWindow;
            }
        }

        private static bool _isInitialized = false;
        /// <summary>
        /// Guarded by a flag so repeated calls add each command binding to the main window only
        /// once.
        /// </summary>
        public static void Init()
        {
            if (!_isInitialized)
            {
                CommandBinding cb = new CommandBinding(ApplicationCommands.Delete, FloorplanCommandHandlers.Delete_Executed, FloorplanCommandHandlers.Delete_CanExecute);
                WindowMain.Instance.CommandBindings.Add(cb);
                WindowMain.Instance.CommandBindings.Add(FloorplanCommandBindings.GetCommandBinding(FloorplanCommands.DrawingProperties));
                WindowMain.Instance.CommandBindings.Add(FloorplanCommandBindings.GetCommandBinding(FloorplanCommands.StructuralElementProperties));

                _isInitialized = true;
            }
        }

        /// <summary>
        /// Example: at 50 pixels per meter, 125 pixels give 2.5 meters, and GetPixelFromMeter turns
        /// 2.5 back into 125.
        /// </summary>
        public static double GetMeterFromPixel(double pixel)
        {
            return pixel / PixelPerMeter;
        }

        public static double GetPixelFromMeter(double meter)
        {
            return meter * PixelPerMeter;
        }

        public static void UpdateDrawings()
        {
            FPTool.TriggerAutoTools();
        }

        #region XML Management
        /// <summary>
        /// Writes nothing for a null footprint or writer or when the footprint has no drawings.
        /// Sections come in dependency order: control points, then walls naming point ids, then
        /// rooms listing point ids.
        /// </summary>
        public static void WriteToXML(FootPrint fp, XmlTextWriter w)
        {
            if (fp == null || w == null || fp.Drawings.Count == 0)
                return;

            w.WriteStartElement("RoomPlan");

            w.WriteStartElement("ControlPoints");
            foreach (ControlPoint cp in fp.GetControlPoints())
            {
                // Only points used by at least one room drawing are written, so points used solely
                // by other drawings, such as ducts, are not saved.
                if (RoomDrawing.GetRoomDrawingsByControlPoint(cp).Count() > 0)
                {
                    w.WriteStartElement("ControlPoint");
                    w.WriteAttributeString("Id", cp.Id.ToString());
                    w.WriteAttributeString("Vertix", cp.VertixToString());
                    w.WriteEndElement();
                }
            }
            w.WriteEndElement();

            w.WriteStartElement("Walls");

            // Wall.Walls spans all footprints, so walls are filtered by parent footprint.
            foreach (Wall wall in Wall.Walls)
            {
                if (wall.ParentFootPrint == fp)
                {
                    w.WriteStartElement("Wall");
                    w.WriteAttributeString("CP1Id", wall.CP1.Id.ToString());
                    w.WriteAttributeString("CP2Id", wall.CP2.Id.ToString());

                    WriteCLProperty(w, "WallBehind", wall.WallBehind);

                    foreach (FPElementWindow win in wall.Windows)
                    {
                        w.WriteStartElement("Window");

                        w.WriteAttributeString("Offset", SxNumber.ToInvariantString(win.Offset, 2));
                        w.WriteAttributeString("WindowWidth", SxNumber.ToInvariantString(win.ElementWidth));
                        w.WriteAttributeString("WindowHeight", SxNumber.ToInvariantString(win.ElementHeight));

                        WriteCLProperty(w, "WindowShading", win.WindowShading);

                        w.WriteEndElement();
                    }

                    foreach (FPElementDoor door in wall.Doors)
                    {
                        w.WriteStartElement("Door");

                        w.WriteAttributeString("Offset", SxNumber.ToInvariantString(door.Offset, 2));
                        w.WriteAttributeString("Width", SxNumber.ToInvariantString(door.ElementWidth));
                        w.WriteAttributeString("Height", SxNumber.ToInvariantString(door.ElementHeight));

                        w.WriteEndElement();
                    }

                    w.WriteEndElement();
                }
            }
            w.WriteEndElement();

            w.WriteStartElement("Rooms");

            // Only RoomDrawings are written; other drawing types in the footprint are left out.
            foreach (FPDrawing d in fp.Drawings)
            {
                RoomDrawing roomD = d as RoomDrawing;
                if (roomD != null)
                {
                    w.WriteStartElement("Room");

                    w.WriteAttributeString("ControlPoints", ControlPoint.ToIdString(roomD.ControlPoints));
                    w.WriteElementString("RoomName", roomD.RoomName);

                    WriteCLProperty(w, "FloorBehind", roomD.FloorBehind);
                    WriteCLProperty(w, "CeilingBehind", roomD.CeilingBehind);
                    w.WriteEndElement();
                }
            }
            w.WriteEndElement();

            w.WriteEndElement();
        }

        /// <summary>
        /// Stores the item's Name as the value, which LoadFromXML hands with the property name to
        /// CLPropertyItem.GetPropertyItem; item must not be null here.
        /// </summary>
        private static void WriteCLProperty(XmlTextWriter w, string propertyName, CLPropertyItem item)
        {
            w.WriteStartElement("CLProperty");
            w.WriteAttributeString("name", propertyName);
            w.WriteAttributeString("value", item.Name);
            w.WriteEndElement();
        }

        /// <summary>
        /// Returns without doing anything for a null footprint or node. Malformed entries are
        /// skipped one by one instead of failing the whole load.
        /// </summary>
        public static void LoadFromXML(FootPrint fp, XmlNode nodeRoomPlan)
        {
            if (fp == null || nodeRoomPlan == null)
                return;

            XmlNodeList nodeList;
            // Controlpoints auslesen
            if ((nodeList = nodeRoomPlan.SelectNodes("ControlPoints/ControlPoint")) != null)
            {
                uint uInt;
                Point vertix;
                foreach (XmlNode nodeCP in nodeList)
                {
                    if (nodeCP.Attributes["Vertix"] != null)
                    {
                        vertix = ControlPoint.Parse(nodeCP.Attributes["Vertix"].Value);

                        // A point needs both a Vertix and a parsable unsigned Id; the new object
                        // is not kept here, as walls and rooms find it later through
                        // ControlPoint.GetControlPointById.
                        if (nodeCP.Attributes["Id"] != null && uint.TryParse(nodeCP.Attributes["Id"].Value, out uInt))
                            new ControlPoint(fp.CreateControlPointShape(vertix), vertix, uInt);
                    }
                }
            }

            // Wände auslesen
            if ((nodeList = nodeRoomPlan.SelectNodes("Walls/Wall")) != null)
            {
                foreach (XmlNode nodeWall in nodeList)
                {
                    uint cpId1, cpId2;
                    // A wall is built only when both ids parse, both points exist and Wall.Create
                    // yields a Wall; otherwise the wall and all its windows and doors are skipped.
                    if (XmlHelper.ParseUInt(nodeWall, "CP1Id", out cpId1) && XmlHelper.ParseUInt(nodeWall, "CP2Id", out cpId2))
                    {
                        ControlPoint cp1;
                        if ((cp1 = ControlPoint.GetControlPointById(cpId1)) != null)
                        {
                            ControlPoint cp2;
                            if ((cp2 = ControlPoint.GetControlPointById(cpId2)) != null)
                            {
                                Wall w = Wall.Create(fp, cp1, cp2) as Wall;
                                if (w != null)
                                {
                                    //Wall Behind
                                    foreach (XmlNode nodeCLP in nodeWall.SelectNodes("CLProperty"))
                                    {
                                        string name = XmlHelper.GetStringFromAttribute(nodeCLP, "name");
                                        string value = XmlHelper.GetStringFromAttribute(nodeCLP, "value");
                                        CLPropertyItem item = CLPropertyItem.GetPropertyItem(name, value);
                                        // Only the WallBehind property is applied; other names or
                                        // values with no matching item are ignored.
                                        if (item != null)
                                            if (name == "WallBehind")
                                                w.WallBehind = item;
                                    }

                                    // Windows
                                    foreach (XmlNode nodeWindow in nodeWall.SelectNodes("Window"))
                                    {
                                        double vOffset, vWindowWidth;
                                        // Offset and width are required; height is optional and
                                        // keeps the window's default when missing. Only
                                        // WindowShading properties are applied.
                                        if (XmlHelper.ParseDouble(nodeWindow, "Offset", out vOffset) && XmlHelper.ParseDouble(nodeWindow, "WindowWidth", out vWindowWidth))
                                        {
                                            FPElementWindow fpw = w.CreateWindow(vOffset);
                                            fpw.ElementWidth = vWindowWidth;
                                            double height;
                                            if (XmlHelper.ParseDouble(nodeWindow, "WindowHeight", out height))
                                                fpw.ElementHeight = height;
                                            foreach (XmlNode nodeCLP in nodeWindow.SelectNodes("CLProperty"))
                                            {
                                                string name = XmlHelper.GetStringFromAttribute(nodeCLP, "name");
                                                string value = XmlHelper.GetStringFromAttribute(nodeCLP, "value");
                                                CLPropertyItem item = CLPropertyItem.GetPropertyItem(name, value);
                                                if (item != null)
                                                    if (name == "WindowShading")
                                                        fpw.WindowShading = item;
                                            }
                                        }
                                    }

                                    // Doors
                                    foreach (XmlNode nodeWindow in nodeWall.SelectNodes("Door"))
                                    {
                                        double vOffset, vWidth;
                                        // Same rule as for windows: Offset and Width are required,
                                        // Height is optional.
                                        if (XmlHelper.ParseDouble(nodeWindow, "Offset", out vOffset) && XmlHelper.ParseDouble(nodeWindow, "Width", out vWidth))
                                        {
                                            FPElementDoor fpd = w.CreateDoor(vOffset);
                                            fpd.ElementWidth = vWidth;
                                            double height;
                                            if (XmlHelper.ParseDouble(nodeWindow, "Height", out height))
                                                fpd.ElementHeight = height;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Rooms auslesen
            if ((nodeList = nodeRoomPlan.SelectNodes("Rooms/Room")) != null)
            {
                foreach (XmlNode nodeRoom in nodeList)
                {
                    if (nodeRoom.Attributes["ControlPoints"] != null)
                    {
                        // The attribute is the id list that ControlPoint.ToIdString produced when
                        // writing.
                        List<ControlPoint> rCps = ControlPoint.GetControlPointsFromIdString(nodeRoom.Attributes["ControlPoints"].Value).ToList();

                        string roomName = null;
                        XmlNode nodeRoomName = nodeRoom.SelectSingleNode("RoomName");
                        if (nodeRoomName != null)
                            roomName = nodeRoomName.InnerText;

                        // Nothing is stored here: FPDrawing's constructor adds every drawing to
                        // the shared registry. RoomName stays null when the element is missing.
                        RoomDrawing d = new RoomDrawing(rCps, fp, roomName);

                        foreach (XmlNode nodeCLP in nodeRoom.SelectNodes("CLProperty"))
                        {
                            string name = XmlHelper.GetStringFromAttribute(nodeCLP, "name");
                            string value = XmlHelper.GetStringFromAttribute(nodeCLP, "value");
                            CLPropertyItem item = CLPropertyItem.GetPropertyItem(name, value);
                            if (item != null)
                            {
                                // FloorBehind and CeilingBehind are applied; any other property
                                // name is ignored.
                                switch (name)
                                {
                                    case "FloorBehind":
                                        d.FloorBehind = item;
                                        break;
                                    case "CeilingBehind":
                                        d.CeilingBehind = item;
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            // Loaded drawings start unselected, so none shows its control points.
            fp.UnselectAllDrawings();
        }
        #endregion XML Management

        private static void _propertiesWindow_Closed(object sender, EventArgs e)
        {
            if (_propertiesWindow != null)
            {
                _propertiesWindow.Closed -= _propertiesWindow_Closed;
                // The property panels are shared, so the closed window must let go of its panel
                // before the next window can show it.
                _propertiesWindow.ContentElement = null;
                // Cleared so the next PropertiesWindow access creates a new window, since a closed
                // WPF window cannot be shown again.
                _propertiesWindow = null;
            }
        }
    }
}
