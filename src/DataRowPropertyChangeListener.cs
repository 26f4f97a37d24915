/*
 * Reports column changes of tracked DataRow items as PropertyChanged events named after the
 * column, with the row as sender. One weak listener subscribes to each DataTable's ColumnChanged
 * once, however many of its rows are tracked. A per-table count kept in the table's
 * ExtendedProperties decides when to attach and detach. _items records each row's table at start
 * so the count can be lowered on stop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using C1;
using C1.LiveLinq.Listeners;
using C1.LiveLinq.Listeners.Weak;

internal sealed class DataRowPropertyChangeListener<T0> : PropertyChangeListener<T0>
    where T0 : DataRow
{
    private readonly WeakListener<DataTable> _tableListener;
    /// <summary>
    /// Private key object, so counts stored on the same table by different listener instances never
    /// collide.
    /// </summary>
    private readonly object _dataTableAsKey = new object();
    /// <summary>
    /// Keeps the table each row had when tracking began; StopListening and Util_Tables use it
    /// instead of reading the row again.
    /// </summary>
    private readonly Dictionary<DataRow, DataTable> _items = new Dictionary<DataRow, DataTable>();

    public DataRowPropertyChangeListener()
    {
        this._tableListener = EventWeakListener.Create<DataTable, DataColumnChangeEventHandler, DataColumnChangeEventArgs>(
            (t, h) => t.ColumnChanged += h,
            (t, h) => t.ColumnChanged -= h,
            Util_OnDataColumnChanged,
            h => (sender, e) => h(sender, e));
    }

    private void Util_OnDataColumnChanged(object sender, DataColumnChangeEventArgs e)
    {
        // The table event fires for every row, so changes to untracked rows of the same table are
        // ignored.
        if (!this._items.ContainsKey(e.Row))
            return;

        OnPropertyChanged(e.Row, new PropertyChangedEventArgs(e.Column.ColumnName));
    }

    private IEnumerable<DataTable> Util_Tables()
    {
        return this._items.Select(p => p.Value).Distinct();
    }

    public override void StartListening(T0 a)
    {
        // Adding a row twice throws, which keeps the per-table count equal to the number of
        // tracked rows.
        if (this._items.ContainsKey(a))
            throw new InvalidOperationException();

        if (a.Table == null)
            throw new ArgumentException(EMCommon.RowListener_TableIsNull);

        var count = 0;

        // Example: rows r1 and r2 of one table; r1 attaches and stores 1, then r2 finds 1 and
        // stores 2.
        if (a.Table.ExtendedProperties.Contains(_dataTableAsKey))
        {
            count = (int)a.Table.ExtendedProperties[_dataTableAsKey];
        }
        else
        {
            // attach on behalf of this table
            this._tableListener.StartListening(a.Table);
        }
        a.Table.ExtendedProperties[_dataTableAsKey] = ++count;

        this._items.Add(a, a.Table);
    }

    public override void StopListening(T0 a)
    {
        DataTable table;

        if (this._items.TryGetValue(a, out table))
        {
            var count = (int)table.ExtendedProperties[_dataTableAsKey];
            // Continuing the example, stopping r1 stores 1; stopping r2 sees 1, detaches and
            // removes the key. An untracked row is ignored.
            if (count == 1)
            {
                // we should detach from the table
                this._tableListener.StopListening(table);
                table.ExtendedProperties.Remove(_dataTableAsKey);
            }
            else
            {
                table.ExtendedProperties[_dataTableAsKey] = --count;
            }
            this._items.Remove(a);
        }
    }

    public override void Clear()
    {
        // Tables are read from _items before it is cleared, so every counter key gets removed.
        this._tableListener.Clear();
        foreach (var table in this.Util_Tables())
        {
            table.ExtendedProperties.Remove(_dataTableAsKey);
        }

        this._items.Clear();
    }

    public override IEnumerable<string> GetListeningProperties()
    {
        // Empty until a row is tracked, since names come only from the tables of tracked rows.
        return this.Util_Tables()
            .SelectMany(table => table.Columns.Cast<DataColumn>(), (table, column) => column.ColumnName)
            .Distinct();
    }
}
