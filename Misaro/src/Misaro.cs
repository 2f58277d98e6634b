/*
 * Provides three independent WPF helpers: a view-model base that raises property-change
 * notifications, a window class whose static methods build MeshGeometry3D meshes, and an ICommand
 * that forwards to delegates. The mesh builders place a 2D outline in the X/Z plane and grow it
 * along Y, or, for cylinders, build rings around +Z and rotate them onto the requested axis.
 * Extrude shares cap vertices with the side walls, while ExtrudeWithSides gives every wall quad
 * its own four positions; CreateBoxWithSides reaches the latter through a four-point outline. The
 * command class keeps no state beyond its two delegates and leaves change notification to
 * CommandManager.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Misaro {
    /// <summary>
    /// Base view model whose subclasses put their teardown in CleanupOverride and raise change
    /// notifications through OnPropertyChanged.
    /// </summary>
    public class BaseViewModel : System.ComponentModel.INotifyPropertyChanged {
        /// <summary>
        /// Public entry point that simply runs the subclass hook; the base hook does nothing, so
        /// calling it on a plain BaseViewModel has no effect.
        /// </summary>
        public void Cleanup() {
            CleanupOverride();
        }

        protected virtual void CleanupOverride() {

        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when a setter calls this with no
        /// argument, and the null-conditional invoke makes the call a no-op when nobody has
        /// subscribed.
        /// </summary>
        [global::Misaro.Annotations.NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) {
            this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Interaction logic for Preview3d.xaml
    /// </summary>
    public partial class Preview3D : Window {
        public Preview3D() {
            InitializeComponent();
        }

        /// <summary>
        /// Builds a box from eight shared corners: width runs along X, height along Z and depth
        /// along Y upward from pos.Y, so pos=(0,0,0), width 2, height 1, depth 3 puts corner 2 at
        /// (2,3,1). Indices 0-3 are the ring at pos.Y+depth and 4-7 the same ring at pos.Y.
        /// </summary>
        public static MeshGeometry3D CreateBox(Point3D pos, double width, double height, double depth) {
            MeshGeometry3D model = new MeshGeometry3D();
            // Y coordinate of the first ring of four positions, one depth above pos.Y.
            double depth2 = pos.Y + depth;

            model.Positions.Add(new Point3D(pos.X, depth2, pos.Z));
            model.Positions.Add(new Point3D(pos.X, depth2, pos.Z + height));
            model.Positions.Add(new Point3D(pos.X + width, depth2, pos.Z + height));
            model.Positions.Add(new Point3D(pos.X + width, depth2, pos.Z));
            model.Positions.Add(pos);
            model.Positions.Add(new Point3D(pos.X, pos.Y, pos.Z + height));
            model.Positions.Add(new Point3D(pos.X + width, pos.Y, pos.Z + height));
            model.Positions.Add(new Point3D(pos.X + width, pos.Y, pos.Z));

            // Twelve triangles in all: two for the face made of 0-3, then two per side going round
            // the ring (0-1 with 4-5, 1-2 with 5-6, and so on back to 3-0), and finally two for
            // the face made of 4-7 in the opposite turning order so it faces the other way.
            model.TriangleIndices.Add(0);
            model.TriangleIndices.Add(1);
            model.TriangleIndices.Add(2);
            model.TriangleIndices.Add(0);
            model.TriangleIndices.Add(2);
            model.TriangleIndices.Add(3);
            model.TriangleIndices.Add(0);
            model.TriangleIndices.Add(4);
            model.TriangleIndices.Add(5);
            model.TriangleIndices.Add(0);
            model.TriangleIndices.Add(5);
            model.TriangleIndices.Add(1);
            model.TriangleIndices.Add(1);
            model.TriangleIndices.Add(5);
            model.TriangleIndices.Add(6);
            model.TriangleIndices.Add(1);
            model.TriangleIndices.Add(6);
            model.TriangleIndices.Add(2);
            model.TriangleIndices.Add(2);
            model.TriangleIndices.Add(6);
            model.TriangleIndices.Add(7);
            model.TriangleIndices.Add(2);
            model.TriangleIndices.Add(7);
            model.TriangleIndices.Add(3);
            model.TriangleIndices.Add(3);
            model.TriangleIndices.Add(7);
            model.TriangleIndices.Add(4);
            model.TriangleIndices.Add(3);
            model.TriangleIndices.Add(4);
            model.TriangleIndices.Add(0);
            model.TriangleIndices.Add(6);
            model.TriangleIndices.Add(5);
            model.TriangleIndices.Add(4);
            model.TriangleIndices.Add(6);
            model.TriangleIndices.Add(4);
            model.TriangleIndices.Add(7);

            return model;
        }

        /// <summary>
        /// Uses the same X/Z footprint order as CreateBox's first ring but goes through
        /// ExtrudeWithSides, so each side face gets its own positions instead of sharing the
        /// corners.
        /// </summary>
        public static MeshGeometry3D CreateBoxWithSides(Point3D pos, double width, double height, double depth) {
            return ExtrudeWithSides(new List<Point>() {
                new Point(pos.X, pos.Z),
                new Point(pos.X, pos.Z + height),
                new Point(pos.X + width, pos.Z + height),
                new Point(pos.X + width, pos.Z)
            }, pos.Y, depth);
        }

        /// <summary>
        /// Cylinder whose axis runs along +Z from the origin to (0,0,height).
        /// </summary>
        public static MeshGeometry3D CreateCylinder(double radius, double height, uint sides) {
            return CreateCylinder(radius, new Point3D(0, 0, 0), new Point3D(0, 0, height), sides);
        }

        /// <summary>
        /// Builds a circle of points in the XY plane shifted to pStart, rotates it about pStart so
        /// +Z turns onto the axis, and copies it along the whole axis vector v to get the second
        /// ring; the first ring therefore sits at pStart and the second at pEnd.
        /// </summary>
        public static MeshGeometry3D CreateCylinder(double radius, Point3D pStart, Point3D pEnd, uint sides) {
            Vector3D v0 = Point3D.Subtract(pStart, new Point3D(0, 0, 0));
            Vector3D v = Point3D.Subtract(pEnd, pStart);
            Vector3D vAxisNormalized = Point3D.Subtract(pEnd, pStart);
            vAxisNormalized.Normalize();

            MeshGeometry3D mesh = new MeshGeometry3D();
            // Angle in degrees between neighbouring ring points, e.g. 90 for sides = 4.
            double sliceAngle = 360.0 / sides;

            Vector3D perpendicularVector = new Vector3D(0, 0, 1);
            // AngleBetween returns degrees, the unit AxisAngleRotation3D expects, and rotating
            // about pStart keeps the shifted ring centred on pStart.
            double angleToRotateAroundPerpendicularAxis = Vector3D.AngleBetween(perpendicularVector, v);

            RotateTransform3D rotation = new RotateTransform3D(new AxisAngleRotation3D(
                Vector3D.CrossProduct(perpendicularVector, vAxisNormalized), angleToRotateAroundPerpendicularAxis), pStart);

            List<Point3D> topVertices = new List<Point3D>();
            List<Point3D> bottomVertices = new List<Point3D>();

            // The loop includes 360, so when the steps add up exactly, as for sides = 4 (0, 90,
            // 180, 270, 360), the closing point repeats the first and each ring holds sides + 1
            // points.
            for (double angle = 0.0; angle <= 360.0; angle += sliceAngle) {
                double x = Math.Cos(angle * (Math.PI / 180)) * radius;
                double y = Math.Sin(angle * (Math.PI / 180)) * radius;
                Point3D topVertex = rotation.Transform(Point3D.Add(new Point3D(x, y, 0), v0));
                Point3D bottomVertex = Point3D.Add(topVertex, v);
                topVertices.Add(topVertex);
                bottomVertices.Add(bottomVertex);
            }

            // Point count of one ring: positions 0..n-1 are the first ring and n..2n-1 the second.
            int verticesCount = topVertices.Count;

            Point3DCollection points = mesh.Positions;
            AddPointsToCollection3d(points, topVertices);
            AddPointsToCollection3d(points, bottomVertices);

            // The branches differ only in winding order. The rotation turns +Z onto the axis and
            // keeps the winding, except for an axis straight down: there the cross product is zero,
            // nothing is rotated and the second ring lies below the first. For example, v = (0,0,-1)
            // and v = (0,0,-0.4) take this branch, while v = (3,0,-4) does not.
            if (v.X == 0 && v.Y == 0 && v.Z < 0) {
                //Bottom
                for (int i = 0; i <= verticesCount - 2; i++) {
                    // Fan around position 0 joining each point i to its successor; the i = 0
                    // triangle repeats index 0 and so has no area.
                    mesh.TriangleIndices.Add(0);
                    mesh.TriangleIndices.Add(i);
                    mesh.TriangleIndices.Add(i + 1);
                }

                //Side 1
                for (int i = 0; i <= verticesCount - 2; i++) {
                    // Each step covers the quad between points i and i+1 of the first ring and
                    // their copies i+n and i+n+1 on the second ring, as two triangles.
                    mesh.TriangleIndices.Add(i);
                    mesh.TriangleIndices.Add(i + verticesCount);
                    mesh.TriangleIndices.Add(i + verticesCount + 1);
                    mesh.TriangleIndices.Add(i);
                    mesh.TriangleIndices.Add(i + verticesCount + 1);
                    mesh.TriangleIndices.Add(i + 1);
                }

                //Side 2
                for (int i = verticesCount + 1; i <= verticesCount + verticesCount - 2; i++) {
                    // Fan around position n over the second ring, starting at n+1, so with n = 5
                    // the first triangle is (5, 7, 6).
                    mesh.TriangleIndices.Add(verticesCount);
                    mesh.TriangleIndices.Add(i + 1);
                    mesh.TriangleIndices.Add(i);
                }
            } else {
                //Bottom
                for (int i = 0; i <= verticesCount - 2; i++) {
                    // Same three loops as above, with the last two indices of every triangle
                    // swapped to flip the winding.
                    mesh.TriangleIndices.Add(0);
                    mesh.TriangleIndices.Add(i + 1);
                    mesh.TriangleIndices.Add(i);
                }

                //Side 1
                for (int i = 0; i <= verticesCount - 2; i++) {
                    mesh.TriangleIndices.Add(i);
                    mesh.TriangleIndices.Add(i + verticesCount + 1);
                    mesh.TriangleIndices.Add(i + verticesCount);
                    mesh.TriangleIndices.Add(i);
                    mesh.TriangleIndices.Add(i + 1);
                    mesh.TriangleIndices.Add(i + verticesCount + 1);
                }

                //Side 2
                for (int i = verticesCount + 1; i <= verticesCount + verticesCount - 2; i++) {
                    mesh.TriangleIndices.Add(verticesCount);
                    mesh.TriangleIndices.Add(i);
                    mesh.TriangleIndices.Add(i + 1);
                }
            }

            return mesh;
        }

        /// <summary>
        /// Extrudes a polygon given as X/Z points: positions 0..n-1 form the cap at yBottom+depth
        /// and n..2n-1 the cap at yBottom, and the side walls reuse these same positions. Caps are
        /// fans from the first point, which cover the outline only when every point is visible from
        /// it, as with a convex polygon.
        /// </summary>
        public static MeshGeometry3D Extrude(List<Point> vertices, double yBottom, double depth) {
            MeshGeometry3D model = new MeshGeometry3D();
            int numVertices = vertices.Count;

            // Fewer than three points cannot form a face, so an empty mesh is returned.
            if (numVertices < 3) {
                return model;
            }

            double yTop = yBottom + depth;

            int i = 0;
            for (i = 0; i < numVertices; i++) {
                var vertex = vertices[i];
                model.Positions.Add(new Point3D(vertex.X, yTop, vertex.Y));

                if (i > 1) {
                    model.TriangleIndices.Add(0);
                    model.TriangleIndices.Add(i - 1);
                    model.TriangleIndices.Add(i);
                }
            }

            // offset is n, the first position of the second cap, and i keeps counting on so it
            // always names the position just added. With n = 4 the second cap is 4..7 with
            // triangles (4,6,5) and (4,7,6), reversed against the first cap.
            int offset = i;
            for (int j = 0; j < numVertices; j++) {
                var vertex = vertices[j];
                model.Positions.Add(new Point3D(vertex.X, yBottom, vertex.Y));

                if (j > 1) {
                    model.TriangleIndices.Add(offset);
                    model.TriangleIndices.Add(i);
                    model.TriangleIndices.Add(i - 1);
                }

                i++;
            }

            // One quad per edge between the two caps; the last edge wraps to the start, so with n
            // = 4 and j = 3 the triangles are (3,7,4) and (3,4,0).
            for (int j = 0; j < numVertices; j++) {
                if (j == numVertices - 1) {
                    model.TriangleIndices.Add(j);
                    model.TriangleIndices.Add(numVertices + j);
                    model.TriangleIndices.Add(numVertices);
                    model.TriangleIndices.Add(j);
                    model.TriangleIndices.Add(numVertices);
                    model.TriangleIndices.Add(0);
                } else {
                    model.TriangleIndices.Add(j);
                    model.TriangleIndices.Add(numVertices + j);
                    model.TriangleIndices.Add(numVertices + j + 1);
                    model.TriangleIndices.Add(j);
                    model.TriangleIndices.Add(numVertices + j + 1);
                    model.TriangleIndices.Add(j + 1);
                }
            }

            return model;
        }

        /// <summary>
        /// Layout is n positions for the upper cap, then four per side quad, then n for the lower
        /// cap, 6n in total. Each side quad has its own positions so it shares none with the caps
        /// or its neighbours.
        /// </summary>
        public static MeshGeometry3D ExtrudeWithSides(List<Point> vertices, double yBottom, double depth) {
            MeshGeometry3D model = new MeshGeometry3D();
            int numVertices = vertices.Count;

            if (numVertices < 3) {
                return model;
            }

            double yTop = yBottom + depth;

            int i = 0;
            int j = 0;
            for (i = 0; i < numVertices; i++) {
                var vertex = vertices[i];
                model.Positions.Add(new Point3D(vertex.X, yTop, vertex.Y));

                if (i > 1) {
                    model.TriangleIndices.Add(0);
                    model.TriangleIndices.Add(i - 1);
                    model.TriangleIndices.Add(i);
                }
            }

            for (j = 0; j < numVertices; j++) {
                var vertex = vertices[j];
                model.Positions.Add(new Point3D(vertex.X, yTop, vertex.Y));
                model.Positions.Add(new Point3D(vertex.X, yBottom, vertex.Y));

                if (j == numVertices - 1) {
                    var connectionVertex = vertices[0];
                    model.Positions.Add(new Point3D(connectionVertex.X, yBottom, connectionVertex.Y));
                    model.Positions.Add(new Point3D(connectionVertex.X, yTop, connectionVertex.Y));
                } else {
                    var connectionVertex = vertices[j + 1];
                    model.Positions.Add(new Point3D(connectionVertex.X, yBottom, connectionVertex.Y));
                    model.Positions.Add(new Point3D(connectionVertex.X, yTop, connectionVertex.Y));
                }

                // The upper cap fills positions 0..n-1, so side j starts at n + 4j; with n = 4 and
                // j = 1 that is 8, giving triangles (8,9,10) and (8,10,11).
                int extrudedPartIndex = numVertices + 4 * j;

                model.TriangleIndices.Add(extrudedPartIndex);
                model.TriangleIndices.Add(extrudedPartIndex + 1);
                model.TriangleIndices.Add(extrudedPartIndex + 2);
                model.TriangleIndices.Add(extrudedPartIndex);
                model.TriangleIndices.Add(extrudedPartIndex + 2);
                model.TriangleIndices.Add(extrudedPartIndex + 3);
            }

            // Lower cap starts after the caps and sides, at 5n, e.g. 20 for n = 4.
            int offset = model.Positions.Count;
            for (i = 0; i < numVertices; i++) {
                var vertex = vertices[i];
                model.Positions.Add(new Point3D(vertex.X, yBottom, vertex.Y));

                if (i > 1) {
                    // Fan from the first lower-cap point with the last two indices swapped against
                    // the upper cap, so the two caps face opposite ways.
                    model.TriangleIndices.Add(offset);
                    model.TriangleIndices.Add(offset + i);
                    model.TriangleIndices.Add(offset + i - 1);
                }
            }

            return model;
        }

        /// <summary>
        /// A null collection is silently ignored, while a null points list throws when the foreach
        /// starts.
        /// </summary>
        public static void AddPointsToCollection3d(Point3DCollection collection, List<Point3D> points) {
            if (collection != null) {
                foreach (var point in points) {
                    collection.Add(point);
                }
            }
        }
    }

    /// <summary>
    /// ICommand that runs one delegate and, when a predicate is supplied, uses it to decide whether
    /// the command is enabled.
    /// </summary>
    public class RelayCommand : System.Windows.Input.ICommand {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        [System.Diagnostics.DebuggerStepThrough]
        public bool CanExecute(object parameter) {
            // With no predicate the command is always enabled.
            return _canExecute == null || _canExecute(parameter);
        }

        public event EventHandler CanExecuteChanged {
            // Subscribers go straight to CommandManager.RequerySuggested, so WPF decides when to
            // re-query CanExecute and this class never raises the event itself.
            add { System.Windows.Input.CommandManager.RequerySuggested += value; }
            remove { System.Windows.Input.CommandManager.RequerySuggested -= value; }
        }

        public RelayCommand(Action<object> execute)
            : this(execute, null) {
        }

        /// <summary>
        /// execute is required and checked here; canExecute may be null, which CanExecute reads as
        /// always enabled.
        /// </summary>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute) {
            if (execute == null)
                throw new ArgumentNullException("execute");

            _execute = execute;
            _canExecute = canExecute;
        }

        public void Execute(object parameter) {
            _execute(parameter);
        }
    }
}
