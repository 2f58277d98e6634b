/*
 * Models a duct as a list of points with a numeric id, and keeps every created duct in a shared
 * static registry. Constructing a duct registers it, and Remove takes it out and raises Removed.
 * The parameterless constructor asks UidHelper for a free id among the registered ducts. Vertices
 * can be replaced as a whole, which raises VerticesChanged, or read and written as a string
 * through SxConverter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Misaro.Utils;
using BelmeVan.Core;

namespace Misaro.Data
{
    public class DuctData : IUniqueId
    {
        private List<Point> _vertices;
        private static List<DuctData> _ducts;
        public uint UId { get; private set; }
        public List<Point> Vertices
        {
            // Created lazily, so reading Vertices never returns null.
            get => _vertices ?? (_vertices = new List<Point>());
            set
            {
                _vertices = value;
                VerticesChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public static List<DuctData> Ducts => _ducts ?? (_ducts = new List<DuctData>());
        public event EventHandler<EventArgs> VerticesChanged;
        public event EventHandler<EventArgs> Removed;
        
        uint IUniqueId.GetUid()
        {
            return UId;
        }

        public DuctData(uint uId)
        {
            UId = uId;
            // Every constructed duct joins the static registry until Remove is called.
            Ducts.Add(this);
        }
        
        /// <summary>
        /// Free id is computed before this instance joins the registry, so its own id is not
        /// counted as taken.
        /// </summary>
        public DuctData() : this(GetNextFreeUId())
        {
        }

        private static uint GetNextFreeUId()
        {
            return UidHelper.GetNextFreeUid(Ducts.Cast<IUniqueId>().ToList());
        }

        public void Remove()
        {
            // Removed fires only for a duct that was still registered, so a second call does
            // nothing.
            if (!Ducts.Contains(this)) return;
            
            Ducts.Remove(this);
            Removed?.Invoke(this, EventArgs.Empty);
        }

        public string VerticesToString()
        {
            return SxConverter.PointsToString(Vertices);
        }

        public void SetVerticesFromString(string sVertices)
        {
            // An empty string leaves the vertices untouched.
            if(sVertices == "") return;
            
            // List is refilled in place through the getter, so VerticesChanged is not raised here.
            Vertices.Clear();
            var pointList = SxConverter.StringToPoints(sVertices);
            foreach (var point in pointList)
            {
                Vertices.Add(point);
            }
        }
    }
   
} // namespace Misaro.Data
