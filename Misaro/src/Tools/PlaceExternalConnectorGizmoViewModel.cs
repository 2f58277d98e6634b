/*
 * Builds the marker symbols shown while an external connector is dragged on one floor. It searches
 * the other floors in PlanManager's list for connectors with the dragged connector's cycle and
 * PairingId, and exposes at most two symbols through the bindable Items collection. The search
 * runs once, from the constructor, and Cleanup later drops the floor and connector references.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Misaro.Annotations;
using Misaro.Core;
using Misaro.Plot;

namespace Misaro.Tools;

public class PlaceExternalConnectorGizmoViewModel : INotifyPropertyChanged
{
    private const double SYMBOL_SIZE = 15;

    private PlotElementExternalConnector _draggedConnector;

    private ObservableCollection<ExternalConnectorGizmoSymbol> _items;

    public PlaceExternalConnectorGizmoViewModel(Floor floor, PlotElementExternalConnector draggedConnector)
    {
        // Both fields must be set before Initialize runs, because the search reads them.
        _draggedConnector = draggedConnector;
        Floor = floor;

        Initialize();
    }

    public Floor Floor { get; private set; }

    public ObservableCollection<ExternalConnectorGizmoSymbol> Items
    {
        get => _items;
        set
        {
            _items = value;
            OnPropertyChanged(nameof(Items));
        }
    }

    private void Initialize()
    {
        var floors = PlanManager.Instance.Floors;
        var scale = PlanManager.Instance.ItemScale;

        PlotElementExternalConnector upperConnector = null;
        PlotElementExternalConnector belowConnector = null;

        // If Floor is not in the list, IndexOf gives -1: the first loop is skipped and the second
        // scans every floor.
        var floorIndex = floors.IndexOf(Floor);

        Items = new ObservableCollection<ExternalConnectorGizmoSymbol>();

        // Keeps overwriting on each match, so the result is the match on the nearest earlier
        // floor. For example, with matches on floors 0 and 2 and floorIndex 3, floor 2 wins.
        for (var i = 0; i < floorIndex; i++)
        {
            var con = floors[i].GetExternalConnectors(_draggedConnector?.Cycle).FirstOrDefault(ex => ex.PairingId == _draggedConnector?.PairingId);

            if (con != null)
            {
                upperConnector = con;
            }
        }

        // Stops at the first hit, which is the nearest later floor.
        for (var i = floorIndex + 1; i < floors.Count; i++)
        {
            belowConnector = floors[i].GetExternalConnectors(_draggedConnector?.Cycle).FirstOrDefault(ex => ex.PairingId == _draggedConnector?.PairingId);

            if (belowConnector != null)
            {
                break;
            }
        }

        if (upperConnector != null)
        {
            // Each symbol is drawn at the connector's X and Y, with a fixed 15×15 size and the
            // plan's current item scale.
            Items.Add(new ExternalConnectorGizmoSymbol(upperConnector.X, upperConnector.Y, SYMBOL_SIZE, SYMBOL_SIZE, scale));
        }

        if (belowConnector != null)
        {
            Items.Add(new ExternalConnectorGizmoSymbol(belowConnector.X, belowConnector.Y, SYMBOL_SIZE, SYMBOL_SIZE, scale));
        }
    }

    public void Cleanup()
    {
        Floor = null;
        _draggedConnector = null;
    }

    #region INotify property changed

    public event PropertyChangedEventHandler PropertyChanged;

    [NotifyPropertyChangedInvocator]
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion
}
