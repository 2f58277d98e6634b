/*
 * Groups up to three external sub-connector elements into one numbered connection. The constructor
 * fills slot one, takes the lowest positive ID not used by any live instance and registers itself
 * in a static list that all instances share. Destroy takes the instance out of that list, which
 * frees its ID for reuse. Each slot setter links the element back to this connector and raises
 * ConnectionChanged. RemoveElement clears slots, destroys the connector once all three are empty
 * and then raises the event.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Misaro.Plot
{
    public class SubConnector
    {
        /// <summary>
        /// Slots 0 to 2 back the three TargetConnectorElement properties, and a null entry means
        /// the slot is free.
        /// </summary>
        private readonly PlotElementExternalSubConnector[] _targetConnectorElements = new PlotElementExternalSubConnector[3];

        public SubConnector(PlotElementExternalSubConnector startConnector)
        {
            TargetConnectorElement1 = startConnector;
            // GetNextId runs before Add, so this instance's own ID, still 0, cannot clash with the
            // search, which starts at 1.
            ConnectionId            = GetNextId();
            CurrentConnectors.Add(this);
        }

        public event EventHandler<SubConnectorEventArgs> ConnectionChanged;

        public uint ConnectionId { get; private set; }

        public PlotElementExternalSubConnector TargetConnectorElement1
        {
            get => _targetConnectorElements[0];
            set
            {
                _targetConnectorElements[0] = value;
                // The assigned element must not be null, because its SubConnection is set to this
                // connector here.
                value.SubConnection         = this;
                 FireChangedEvent(new SubConnectorEventArgs(value, null));
            }
        }

        public PlotElementExternalSubConnector TargetConnectorElement2
        {
            get => _targetConnectorElements[1];
            set
            {
                _targetConnectorElements[1] = value;
                value.SubConnection         = this;
                 FireChangedEvent(new SubConnectorEventArgs(value, null));
            }
        }

        public PlotElementExternalSubConnector TargetConnectorElement3
        {
            get => _targetConnectorElements[2];
            set
            {
                _targetConnectorElements[2] = value;
                value.SubConnection         = this;
                 FireChangedEvent(new SubConnectorEventArgs(value, null));
            }
        }

        /// <summary>
        /// True once at least two of the three slots hold an element; a single element on its own
        /// does not count as connected.
        /// </summary>
        public bool IsConnected => _targetConnectorElements.Count(t => t != null) > 1;

        /// <summary>
        /// Counts upward from 1 until no registered connector uses the value, so with IDs 1 and 3
        /// in use it returns 2.
        /// </summary>
        private uint GetNextId()
        {
            uint lowestId = 1;
            while (CurrentConnectors.Count(sc => sc.ConnectionId == lowestId) != 0)
            {
                lowestId++;
            }

            return lowestId;
        }

        public void RemoveElement(PlotElementExternalSubConnector connectorElement)
        {
            SubConnectorEventArgs args = new SubConnectorEventArgs();
            // An element held in several slots clears each of them. Slot one is reported as the
            // start element, and slots two and three as the target.
            if (connectorElement == TargetConnectorElement1)
            {
                args.StartConnectorElement = connectorElement;
                _targetConnectorElements[0]   = null;
            }
            if (connectorElement == TargetConnectorElement2)
            {
                args.TargetConnectorElement = connectorElement;
                _targetConnectorElements[1] = null;
            }
            if (connectorElement == TargetConnectorElement3)
            {
                args.TargetConnectorElement = connectorElement;
                _targetConnectorElements[2] = null;
            }
            // Destroy runs before the event, so handlers see a connector that is already gone from
            // the registry.
            if (_targetConnectorElements.All(t => t == null)) Destroy();
            FireChangedEvent(args);
        }

        private void FireChangedEvent(SubConnectorEventArgs args)
        {
            ConnectionChanged?.Invoke(this, args);
        }

        private static readonly List<SubConnector> CurrentConnectors = new List<SubConnector>();

        public void Destroy()
        {
            CurrentConnectors.Remove(this);
        }
    }
}
