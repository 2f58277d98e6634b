/*
 * Holds lightweight parent and child references used when walking plot trees, each paired with the
 * port or pipe that links it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Misaro.Plot
{
    public struct PlotParent
    {
        public PlotElement Parent { get; }
        public ConnectionPort PortOnParent { get; }

        public PlotParent(PlotElement parent, ConnectionPort portOnParent)
        {
            Parent = parent;
            PortOnParent = portOnParent;
        }

        public static PlotParent Empty()
        {
            return new PlotParent(null, null);
        }
    }

    public struct PlotChild
    {
        public PlotChild(PlotElement child, IPipe connection)
        {
            // Assigning a default value first initializes the struct, so the auto-property setters
            // can be called in the constructor.
            this = new PlotChild();
            Element = child;
            Connector = connection;
        }

        public IPipe Connector{ get; set; }

        public PlotElement Element { get; set; }

        public IEnumerable<PlotChild> GetChildren()
        {
            // A child with no element has no children.
            return Element != null ? Element.GetChildren() : Enumerable.Empty<PlotChild>();
        }

        public void AddPipe(IPipe additionalPipe)
        {
            // An existing combined connector is extended in place; otherwise the current connector
            // and the new pipe are wrapped into a new combined connector.
            if (Connector is CombinedPlotConnector cpPipe)
            {
                cpPipe.AddPipe(additionalPipe);
            }
            else
            {
                Connector = new CombinedPlotConnector(Connector, additionalPipe);
            }
        }
    }
}
