/*
 * Supplies shared WPF materials for the 3D plot. Each one is built the first time its static
 * property is read and then kept in a static field. Later reads return that same instance, so
 * every model using a material shares one object, and a change to it shows on all of them. The
 * metal looks stack a diffuse base colour and a specular highlight in a MaterialGroup. The duct
 * and floor looks are single diffuse materials whose brush opacity makes them see-through.
 */
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Misaro.Plot3D {
    public class MaterialManager {
        private static MaterialGroup _copper;
        public static MaterialGroup Copper {
            get {
                if (_copper == null) {
                    _copper = new MaterialGroup();
                    _copper.Children.Add(new DiffuseMaterial(new SolidColorBrush(Colors.DarkGoldenrod)));
                    // A specular power of 85 gives a small, sharp highlight over the diffuse base.
                    _copper.Children.Add(new SpecularMaterial(new SolidColorBrush(Colors.Wheat), 85));
                }
                return _copper;
            }
        }

        private static DiffuseMaterial _pipeBlue;
        public static DiffuseMaterial PipeBlue
        {
            get
            {
                if (_pipeBlue == null)
                {
                    _pipeBlue = new DiffuseMaterial(new SolidColorBrush(Colors.RoyalBlue));
                }
                return _pipeBlue;
            }
        }

        private static DiffuseMaterial _duct;
        public static DiffuseMaterial Duct {
            get {
                if (_duct == null) {
                    // An opacity of 0.5 on the brush makes duct surfaces half transparent.
                    _duct = new DiffuseMaterial(new SolidColorBrush(Colors.LightGray)
                    {
                        Opacity = 0.5
                    });
                }
                return _duct;
            }
        }

        private static MaterialGroup _blueMetal;
        public static MaterialGroup BlueMetal {
            get {
                if (_blueMetal == null) {
                    _blueMetal = new MaterialGroup();
                    _blueMetal.Children.Add(new DiffuseMaterial(new SolidColorBrush(Colors.LightSteelBlue)));
                    _blueMetal.Children.Add(new SpecularMaterial(new SolidColorBrush(Colors.AliceBlue), 85));
                }
                return _blueMetal;
            }
        }

        private static MaterialGroup _grayMetal;
        public static MaterialGroup GrayMetal {
            get {
                if (_grayMetal == null) {
                    _grayMetal = new MaterialGroup();
                    _grayMetal.Children.Add(new DiffuseMaterial(new SolidColorBrush(Colors.Silver)));
                    var specularBrush = new SolidColorBrush(Colors.Wheat);
                    // Dimming the specular brush to 0.7 softens the highlight compared with
                    // Copper, which uses the same Wheat colour at full strength.
                    specularBrush.Opacity = 0.7;
                    _grayMetal.Children.Add(new SpecularMaterial(specularBrush, 85));
                }
                return _grayMetal;
            }
        }

        private static DiffuseMaterial _floor;
        public static DiffuseMaterial Floor {
            get {
                if (_floor == null) {
                    _floor = new DiffuseMaterial(new SolidColorBrush(Colors.LightSteelBlue) { Opacity = 0.15 });
                }
                return _floor;
            }
        }

        private static DiffuseMaterial _floorBack;
        public static DiffuseMaterial FloorBack {
            get {
                if (_floorBack == null) {
                    // Uses the same colour as Floor, but with opacity 0.1 instead of 0.15, so it
                    // renders fainter.
                    _floorBack = new DiffuseMaterial(new SolidColorBrush(Colors.LightSteelBlue) { Opacity = 0.1 });
                }
                return _floorBack;
            }
        }
    }
}
