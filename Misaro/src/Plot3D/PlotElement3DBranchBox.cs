/*
 * Builds the 3D model of a branch box from its 2D plot element. Each port gets a short stub, and a
 * gray metal block is sized to enclose all port positions. Draw runs once from the constructor and
 * stores the result in Content.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;

using Misaro.Plot;
using Misaro.Utils;

namespace Misaro.Plot3D {
    internal class PlotElement3DBranchBox : PlotElement3D {
        public PlotElement3DBranchBox(PlotElementBranchBox branchBox)
            : base(branchBox) {
            Draw();
        }

        private void Draw() {
            // If the element is not a branch box, nothing is drawn and Content stays unset.
            var pelem =
                PlotElement2D as PlotElementBranchBox;
            if (pelem != null) {
                var portLength = 4.0;
                var height = 7.0;
                var modGroup = new Model3DGroup();
                //Kimmen den Einwirfskästen ein wenig größer machen.
                var tl = new Point(double.PositiveInfinity, double.PositiveInfinity);
                var br = new Point(double.NegativeInfinity, double.NegativeInfinity);
                // Each port gets a 4-unit stub along its direction, and its position widens the
                // bounding box. tl starts at positive infinity and br at negative infinity, so the
                // first port sets both corners.
                foreach (var port in pelem.Ports) {
                    var p = port.Position;
                    var v = TransformHelper.GetVectorFromDirection(port.Direction) * portLength;
                    CreatePort(modGroup, p.X, p.Y, p.X + v.X, p.Y + v.Y);
                    if (p.X < tl.X) {
                        tl.X = p.X;
                    }
                    if (p.Y < tl.Y) {
                        tl.Y = p.Y;
                    }
                    if (p.X > br.X) {
                        br.X = p.X;
                    }
                    if (p.Y > br.Y) {
                        br.Y = p.Y;
                    }
                }

                var points = new List<Point>();
                var rect = new Rect(tl, br);
                // Grows the box by 3 on every side. For example, ports at (0,0) and (10,4) give a
                // rect from (-3,-3) to (13,7).
                rect.Inflate(3, 3);
                points.Add(rect.BottomLeft);
                points.Add(rect.BottomRight);
                points.Add(rect.TopRight);
                points.Add(rect.TopLeft);

                // The corner ring is extruded with height 7 and a base offset of -3.5, which is
                // minus half the height.
                modGroup.Children.Add(new GeometryModel3D(
                            Preview3D.ExtrudeWithSides(points, -(height / 2), height),
                            MaterialManager.GrayMetal
                        ));

                Content = modGroup;
            }
        }
    }
}
