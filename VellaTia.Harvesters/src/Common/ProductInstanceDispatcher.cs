using System;
using System.Collections.Generic;

namespace VellaTia.Common
{
    public class ProductInstanceDispatcher<T> : IProductInstanceDispatcher<T>
    {
        private readonly Dictionary<string, Func<Uri, T>> _factories = new Dictionary<string, Func<Uri, T>>(StringComparer.OrdinalIgnoreCase);

        public void Register(string scheme, Func<Uri, T> create)
        {
            _factories[scheme] = create;
        }

        /// <summary>
        /// The default of T (null) when no factory is registered for the scheme.
        /// </summary>
        public T Resolve(Uri productInstance)
        {
            Func<Uri, T> create;
            return _factories.TryGetValue(productInstance.Scheme, out create) ? create(productInstance) : default(T);
        }
    }
}
