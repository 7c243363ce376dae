/*
 * Creates C# objects by type name on behalf of scripts, wraps each in a CSharpNodeWrapper and
 * records it under the name it was requested with. After UpdateTypes lets the type retriever
 * refresh its state, UpdateNodes walks every recorded wrapper, gives it a fresh instance from the
 * retriever and copies over the input pin values that still fit. Every wrapper receives this
 * manager's single PlayerSession and whatever Platform holds at the moment the node is created, so
 * Platform should be set before the first create_node_from_type call.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Interop;

using Syvidor.Daltavia.Stubble.Runtime;

#endregion

namespace Syvidor.Daltavia.Stubble.InteropTypes
{
    [ComVisible(false)]
    public class CSharpInstanceManager
    {
        private readonly ITypeRetriever _typeRetriever;

        /// <summary>
        /// Keyed by the exact type name string passed in, so the same type requested under two
        /// different spellings lands in two separate lists.
        /// </summary>
        private readonly Dictionary<string, List<CSharpNodeWrapper>> _createdNodes
            = new Dictionary<string, List<CSharpNodeWrapper>>();

        internal PlatformUserData Platform { get; set; }

        private readonly IPlayerSession _session = new PlayerSession();

        public CSharpInstanceManager(ITypeRetriever typeRetriever = null)
        {
            _typeRetriever = typeRetriever;
        }

        #region Node Management

        /// <summary>
        /// The retriever is asked first and Type.GetType is the fallback; when neither finds the
        /// type an ArgumentException is thrown. The type needs a public parameterless constructor
        /// for Activator.CreateInstance.
        /// </summary>
        public CSharpNodeWrapper create_node_from_type(string typeName)
        {
            Type t = _typeRetriever?.RetrieveType(typeName);
            // fallback
            if (t == null)
            {
                t = Type.GetType(typeName);
            }
            if (t == null)
                throw new ArgumentException($"Unable to create node from unknown type '{typeName}'.");
            object target = Activator.CreateInstance(t);

            CSharpNodeWrapper node = new CSharpNodeWrapper(Platform, _session)
                                     {
                                         Target = target
                                     };
            RegisterNode(typeName, node);
            return node;
        }

        public void UpdateTypes()
        {
            _typeRetriever?.RefreshState();
        }
        /// <summary>
        /// Updates node logic.
        /// </summary>
        public void UpdateNodes()
        {
            // New instances come from the retriever's CreateObjectOfType, so without a retriever
            // this throws instead of silently doing nothing.
            if (_typeRetriever == null) throw new InvalidOperationException("Cannot update types because no type retriever was given when creating the object.");
            foreach (var nodesForType in _createdNodes)
            {
                var nodeType = nodesForType.Key;
                foreach (var node in nodesForType.Value)
                    UpdateNodeTarget(node, nodeType);
            }
        }

        #endregion

        #region Helper Methods

        private void UpdateNodeTarget(CSharpNodeWrapper node, string nodeType)
        {
            // The old pins are taken before Target is replaced, and node.inputs is read again
            // afterwards as the copy destination. initialize runs last so it sees the carried-over
            // values.
            Pins pins = node.inputs;
            node.Target = _typeRetriever.CreateObjectOfType(nodeType);
            UpdatePins(node.inputs, pins);
            node.initialize();
        }

        private void RegisterNode(string typeName, CSharpNodeWrapper node)
        {
            List<CSharpNodeWrapper> nodes;
            if (!_createdNodes.TryGetValue(typeName, out nodes))
            {
                nodes = new List<CSharpNodeWrapper>();
                _createdNodes[typeName] = nodes;
            }
            nodes.Add(node);
        }

        private static void UpdatePins(Pins targetPins, Pins sourcePins)
        {
            if (targetPins == null || sourcePins == null) return;
            foreach (KeyValuePair<string, Pin> keyValuePair in targetPins)
            {
                string pinName = keyValuePair.Key;
                Pin targetPin = keyValuePair.Value;
                if (sourcePins.ContainsKey(pinName))
                {
                    var sourcePin = (Pin)sourcePins[pinName];
                    // A value moves only when the new pin's type accepts the old one. An int pin
                    // replaced by an int pin keeps its value, while a pin whose type changed from
                    // double to int keeps whatever the new instance gave it. Pins with no
                    // same-named predecessor are left alone.
                    if (targetPin.DataType.IsAssignableFrom(sourcePin.DataType))
                        targetPin.Value = sourcePin.Value;
                }
            }
        }

        #endregion

    }
}
