// Stand-in for the Visualize host's named collection (Bunkspeed.Common.Base.Collections.VizCollection).
using System.Collections.Generic;
using Bunkspeed.Common.Base.Diagnostics;

namespace Bunkspeed.Common.Base.Collections
{
    /// <summary>Items by name; the plug-in's shader, texture, material and profile collections derive from it.</summary>
    public class VizCollection<T>
    {
        private readonly Dictionary<string, T> _items = new Dictionary<string, T>();

        /// <summary>The item of that name, or default (null) for an unknown or null name.</summary>
        public T Get(string name)
        {
            T item;
            return name != null && _items.TryGetValue(name, out item) ? item : default(T);
        }

        public bool Has(string name) => name != null && _items.ContainsKey(name);

        public void Add(string name, T item)
        {
            Add(name, item, null);
        }

        /// <summary>Adds the item; on a name already held it keeps the first one and logs a warning.</summary>
        public void Add(string name, T item, ILog log)
        {
            if (_items.ContainsKey(name))
            {
                (log ?? LogManager.GetLogger(GetType().Name)).Warning("'" + name + "' is already in the collection; the first one is kept.");
                return;
            }

            _items.Add(name, item);
        }

        /// <summary>Sets the item of that name, replacing any held one.</summary>
        public void Update(string name, T item)
        {
            _items[name] = item;
        }
    }
}
