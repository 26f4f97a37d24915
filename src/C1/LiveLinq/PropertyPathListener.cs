using System.Collections.Generic;
using System.ComponentModel;
using C1.LiveLinq.Listeners;
using C1.LiveLinq.LiveViews;

namespace C1.LiveLinq
{
    /// <summary>
    /// Listens along a property path from each row: every object on the path that raises
    /// <see cref="INotifyPropertyChanged"/> is watched, the watch follows the path when an object on
    /// it is replaced, and a change is reported (with the row as sender) when it happens at the
    /// given depth or deeper.
    /// </summary>
    internal sealed class PropertyPathListener : PropertyChangeListener<ViewRow>
    {
        private readonly PropertyPath _path;
        private readonly int _firstReportedDepth;
        private readonly bool _allPropertiesOfEnd;
        private readonly Dictionary<ViewRow, Chain> _chains = new Dictionary<ViewRow, Chain>();

        internal PropertyPathListener(PropertyPath path, int firstReportedDepth, bool allPropertiesOfEnd)
        {
            _path = path;
            _firstReportedDepth = firstReportedDepth;
            _allPropertiesOfEnd = allPropertiesOfEnd;
        }

        public override void StartListening(ViewRow row)
        {
            if (row == null || _chains.ContainsKey(row))
                return;
            var chain = new Chain(this, row);
            _chains.Add(row, chain);
            chain.Attach(0, row);
        }

        public override void StopListening(ViewRow row)
        {
            Chain chain;
            if (row == null || !_chains.TryGetValue(row, out chain))
                return;
            chain.Detach(0);
            _chains.Remove(row);
        }

        public override void Clear()
        {
            foreach (var chain in _chains.Values)
                chain.Detach(0);
            _chains.Clear();
        }

        public override IEnumerable<string> GetListeningProperties()
        {
            foreach (var property in _path)
                yield return property.Name;
        }

        /// <summary>The objects on the path of one row, object i being reached by the first i steps.</summary>
        private sealed class Chain
        {
            private readonly PropertyPathListener _owner;
            private readonly ViewRow _row;
            private readonly object[] _objects;
            private readonly PropertyChangedEventHandler[] _handlers;

            internal Chain(PropertyPathListener owner, ViewRow row)
            {
                _owner = owner;
                _row = row;
                _objects = new object[owner._path.Length + 1];
                _handlers = new PropertyChangedEventHandler[owner._path.Length + 1];
            }

            /// <summary>Watches the objects from the given depth on, starting with that object.</summary>
            internal void Attach(int depth, object value)
            {
                for (var i = depth; i < _objects.Length && value != null; i++)
                {
                    _objects[i] = value;
                    var notifying = value as INotifyPropertyChanged;
                    if (notifying != null)
                    {
                        var level = i;
                        _handlers[i] = (s, e) => OnChanged(level, e.PropertyName);
                        notifying.PropertyChanged += _handlers[i];
                    }
                    if (i < _owner._path.Length)
                        value = _owner._path[i].GetValue(value);
                }
            }

            /// <summary>Stops watching the objects from the given depth on.</summary>
            internal void Detach(int depth)
            {
                for (var i = depth; i < _objects.Length; i++)
                {
                    var notifying = _objects[i] as INotifyPropertyChanged;
                    if (notifying != null && _handlers[i] != null)
                        notifying.PropertyChanged -= _handlers[i];
                    _objects[i] = null;
                    _handlers[i] = null;
                }
            }

            private void OnChanged(int depth, string propertyName)
            {
                var anyProperty = string.IsNullOrEmpty(propertyName);
                if (depth < _owner._path.Length)
                {
                    var step = _owner._path[depth];
                    if (!anyProperty && propertyName != step.Name)
                        return;
                    // The rest of the path now starts from another object.
                    Detach(depth + 1);
                    Attach(depth + 1, step.GetValue(_objects[depth]));
                }
                else if (!_owner._allPropertiesOfEnd)
                    return;
                if (depth >= _owner._firstReportedDepth)
                    _owner.OnPropertyChanged(_row, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
