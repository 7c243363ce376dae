using System;

namespace Syvidor.Daltavia.Stubble.InteropTypes
{
    /// <summary>
    /// Handed in by the demo tool, which compiles the node types itself.
    /// </summary>
    public interface ITypeRetriever
    {
        Type RetrieveType(string typeName);
        object CreateObjectOfType(string typeName);
        void RefreshState();
    }
}
