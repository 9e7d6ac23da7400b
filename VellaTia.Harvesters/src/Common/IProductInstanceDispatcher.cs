using System;

namespace VellaTia.Common
{
    /// <summary>
    /// Maps the scheme of a product instance URI to the factory of its reader.
    /// </summary>
    public interface IProductInstanceDispatcher<T>
    {
        void Register(string scheme, Func<Uri, T> create);

        T Resolve(Uri productInstance);
    }
}
