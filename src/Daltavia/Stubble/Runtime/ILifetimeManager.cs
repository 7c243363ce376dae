namespace Syvidor.Daltavia.Stubble.Runtime
{
    /// <summary>
    /// Creates, judges and destroys the one object a session entry holds.
    /// </summary>
    public interface ILifetimeManager<TObject>
    {
        TObject Object { get; }
        bool IsStale(TObject obj);
        TObject CreateObject();
        void DestroyObject();
    }

    /// <summary>
    /// The same manager without its object type, so an entry can be destroyed whatever it holds.
    /// </summary>
    public interface ILifetimeManager
    {
        object Object { get; }
        bool IsStale(object obj);
        object CreateObject();
        void DestroyObject();
    }
}
