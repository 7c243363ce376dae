/*
 * Holds at most one TObject instance, built by the supplied create delegate and torn down by the
 * destroy delegate. CreateObject stores its result in Object, and DestroyObject hands the current
 * value to destroy and then resets it to default. Staleness is decided only by the isStale
 * delegate, which by default never reports stale; destroy defaults to doing nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace Syvidor.Daltavia.Stubble.Runtime {
	[ComVisible(false)]
	public class LifeTimeManager<TObject> : ILifetimeManager<TObject>, ILifetimeManager {
		readonly Func<TObject> _create;
		readonly Func<TObject, bool> _isStale;
		readonly Action<TObject> _destroy;
		TObject _object;

		public LifeTimeManager(Func<TObject> create, Func<TObject, bool> isStale = null, Action<TObject> destroy = null) {
			_create = create;
			_isStale = isStale ?? (_ => false);
			_destroy = destroy ?? (_ => { });
			_object = default(TObject);
		}

		public TObject Object { get { return _object; } }

		public bool IsStale(TObject obj) {
			return _isStale(obj);
		}

		public TObject CreateObject() {
			return _object = _create();
		}

		public void DestroyObject() {
			// Destroy is called even if CreateObject never ran, in which case it receives
			// default(TObject).
			_destroy(_object);
			_object = default(TObject);
		}

		object ILifetimeManager.Object { get { return Object; } }
		bool ILifetimeManager.IsStale(object obj) { return IsStale((TObject) obj); }
		object ILifetimeManager.CreateObject() { return CreateObject(); }
	}
}
