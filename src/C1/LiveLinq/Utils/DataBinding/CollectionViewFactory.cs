using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;

namespace C1.LiveLinq.Utils.DataBinding
{
    /// <summary>
    /// Returns collection views for basic underlying collection objects.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class CollectionViewFactory : ICollectionViewFactory, IEnumerable
    {
        /// <summary>
        /// Returns collection views for basic underlying collection objects.
        /// </summary>
        public CollectionViewFactory(ICollectionView view)
        {
            this.view = view;
        }

        public IEnumerator GetEnumerator()
        {
            return this.view.GetEnumerator();
        }
        private readonly ICollectionView view;

        public ICollectionView CreateView()
        {
            // A CollectionView is handed out as is; any other ICollectionView is wrapped in a
            // proxy.
            return view is CollectionView ? view : new CollectionViewProxy(view);
        }

        /// <summary>
        /// Create a factory from a view.
        /// </summary>
        public static ICollectionViewFactory Create(ICollectionView view)
        {
            return new CollectionViewFactory(view);
        }
    }
}
