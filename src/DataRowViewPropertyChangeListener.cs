/*
 * Tracks DataRowView items through an inner DataRow listener keyed by each view's Row. It rewrites
 * the sender of each row notification back to the view that was registered for that row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using C1.LiveLinq.Listeners;

internal class DataRowViewPropertyChangeListener<T0> : PropertyChangeListener<T0>
    where T0 : DataRowView
{
    private readonly DataRowPropertyChangeListener<DataRow> _dataRowListener;
    private readonly Dictionary<DataRow, T0> _map;

    public DataRowViewPropertyChangeListener()
    { 
        this._dataRowListener = new DataRowPropertyChangeListener<DataRow>();
        this._map = new Dictionary<DataRow, T0>();

        this._dataRowListener.PropertyChanged += (sender, e) =>
            {
                // Every row the inner listener reports was added to _map alongside it, so the
                // lookup finds the view.
                var data = (DataRowView)_map[sender as DataRow];
                OnPropertyChanged(data, e);
            };
    }

    public override void StartListening(T0 a)
    {
        // Only one view per row can be tracked; a second view on the same row throws.
        if (this._map.ContainsKey(a.Row))
            throw new InvalidOperationException();

        this._dataRowListener.StartListening(a.Row);
        this._map.Add(a.Row, a);
    }

    public override void StopListening(T0 a)
    {
        // An untracked view passes through without effect, since both calls ignore unknown rows.
        this._dataRowListener.StopListening(a.Row);
        this._map.Remove(a.Row);
    }

    public override void Clear()
    {
        this._dataRowListener.Clear();
        this._map.Clear();
    }

    public override IEnumerable<string> GetListeningProperties()
    {
        return this._dataRowListener.GetListeningProperties();
    }
}
