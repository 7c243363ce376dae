/*
 * Keeps per-session objects under string keys, storing for each key the lifetime manager that
 * created the object rather than the object itself. GetOrCreate returns the stored object unless
 * the caller's staleness check rejects it, in which case the old object is destroyed and replaced.
 * Set and Remove destroy any managed object before the key is dropped or overwritten. Creation
 * failures are logged and yield the type's default value instead of throwing.
 */
#region Using Directives

using System;
using System.Collections.Generic;

#endregion

namespace Syvidor.Daltavia.Stubble.Runtime
{
    internal class PlayerSession : IPlayerSession
    {
        /// <summary>
        /// Resolved on each access, so DemoPlayer.Instance is only touched when an error is logged.
        /// </summary>
        private ILog Log => DemoPlayer.Instance.Log;

        private readonly Dictionary<string, object> _sessionDict = new Dictionary<string, object>();

        #region Public Methods

        public TObject GetOrCreate<TObject>(string key)
            where TObject : new()
        {
            return GetOrCreate(key, () => new TObject(), null, null);
        }

        public TObject GetOrCreate<TObject>(string key, Func<TObject> factory, Func<TObject, bool> isStale = null,
            Action<TObject> destroy = null)
        {
            return GetOrCreate(key, new LifeTimeManager<TObject>(factory, isStale, destroy));
        }

        public TObject GetOrCreate<TObject>(string key, Func<TObject, bool> isStale, Action<TObject> destroy = null)
            where TObject : new()
        {
            return GetOrCreate(key, new LifeTimeManager<TObject>(() => new TObject(), isStale, destroy));
        }

        public TObject GetOrCreate<TObject>(string key, ILifetimeManager<TObject> mgr)
        {
            TObject obj = default(TObject);
            try
            {
                ILifetimeManager<TObject> lfMgr;
                if (TryGet(key, out lfMgr))
                {
                    // The caller's manager judges the stored object. When it is stale, the old
                    // object is destroyed and the caller's manager takes over the key; otherwise
                    // the stored object is returned and the caller's manager is discarded unused.
                    if (mgr.IsStale(lfMgr.Object))
                    {
                        lfMgr.DestroyObject();
                        obj = mgr.CreateObject();
                        _sessionDict[key] = mgr;
                    }
                    else
                    {
                        obj = lfMgr.Object;
                    }
                }
                else
                {
                    // Also reached when the key holds a value of another type, since TryGet only
                    // matches ILifetimeManager<TObject>; that value is overwritten.
                    obj = mgr.CreateObject();
                    _sessionDict[key] = mgr;
                }
            }
            catch (Exception e)
            {
                // If CreateObject or DestroyObject throws, the dictionary keeps whatever it held
                // at that point and default(TObject) is returned.
                Log.Error("Unable to create instance of type " + typeof(TObject).Name + ": " + e.Message);
            }

            return obj;
        }

        public bool TryGet<TObject>(string key, out TObject res)
        {
            object val;
            if (_sessionDict.TryGetValue(key, out val) && val is TObject)
            {
                res = (TObject)val;
                return true;
            }
            res = default(TObject);
            return false;
        }

        public void Set<TObject>(string key, TObject value)
        {
            // Removing first destroys any object already under the key, so the GetOrCreate that
            // follows always takes its create branch and stores value.
            Remove(key);
            GetOrCreate(key, () => value);
        }

        public bool Remove(string key)
        {
            ILifetimeManager manager;
            // The non-generic ILifetimeManager view lets any stored manager destroy its object
            // whatever its type argument. The key is removed even when no manager was found, and
            // the return value says whether the key existed.
            if (TryGet(key, out manager))
                manager.DestroyObject();
            return _sessionDict.Remove(key);
        }

        public bool ContainsKey(string key)
        {
            return _sessionDict.ContainsKey(key);
        }

        #endregion
    }
}
