using System;

namespace Syvidor.Daltavia.Stubble.Runtime
{
    /// <summary>
    /// Objects kept by key across node instances, each under a lifetime manager.
    /// </summary>
    public interface IPlayerSession
    {
        TObject GetOrCreate<TObject>(string key) where TObject : new();
        TObject GetOrCreate<TObject>(string key, Func<TObject> factory, Func<TObject, bool> isStale = null, Action<TObject> destroy = null);
        void Set<TObject>(string key, TObject value);
        bool Remove(string key);
        bool ContainsKey(string key);
    }
}
