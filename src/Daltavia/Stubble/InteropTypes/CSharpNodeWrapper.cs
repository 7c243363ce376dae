using System;
using System.Runtime.InteropServices;
using MoonSharp.Interpreter;
using Syvidor.Daltavia.Stubble.Runtime;

namespace Syvidor.Daltavia.Stubble.InteropTypes
{
    /// <summary>
    /// A C# scene node as Lua drives it. The node is any object with public Pins fields inputs and
    /// outputs and the methods Initialize(), Execute(double) and Shutdown(); each is optional.
    /// </summary>
    [ComVisible(false)]
    public class CSharpNodeWrapper
    {
        private readonly PlatformUserData _platform;
        private readonly IPlayerSession _session;
        private object _target;
        private Action _initialize;
        private Action<double> _execute;
        private Action _shutdown;

        public CSharpNodeWrapper(PlatformUserData platform, IPlayerSession session)
        {
            _platform = platform;
            _session = session;
        }

        /// <summary>
        /// Setting a node hands it the player's platform, session and log through its fields of
        /// those types.
        /// </summary>
        public object Target
        {
            get => _target;
            set
            {
                _target = value;
                value.SetAnyFieldOrProperty(_platform);
                value.SetAnyFieldOrProperty(_session);
                if (DemoPlayer.Instance.Log != null)
                    value.SetAnyFieldOrProperty(DemoPlayer.Instance.Log);
                _initialize = value.GetMethodDelegateOrDefault("Initialize");
                _execute = value.GetMethodDelegateOrDefault<double>("Execute");
                _shutdown = value.GetMethodDelegateOrDefault("Shutdown");
            }
        }

        public Pins inputs => _target?.GetPublicFieldOrDefault<Pins>("inputs");

        public Pins outputs => _target?.GetPublicFieldOrDefault<Pins>("outputs");

        public void initialize() => _initialize?.Invoke();

        public void execute(double time) => _execute?.Invoke(time);

        public void shutdown() => _shutdown?.Invoke();

        /// <summary>
        /// Sets the named input, converting a Lua number to the pin's type; nil sets null.
        /// </summary>
        public void set_input(string name, DynValue value)
        {
            var pin = (Pin)inputs[name];
            pin.Value = value.IsNil() ? null : value.ToObject(pin.DataType);
        }

        public object get_output(string name) => ((Pin)outputs[name]).Value;
    }
}
