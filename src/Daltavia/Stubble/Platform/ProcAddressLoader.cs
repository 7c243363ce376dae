/*
 * Loads a native library when constructed, throwing ArgumentException if the module handle comes
 * back zero. It then looks up exported functions by name from that module and frees the module on
 * Dispose.
 */
#region Using Directives

using System;

#endregion

namespace Syvidor.Daltavia.Stubble.Platform
{
    internal class ProcAddressLoader : IDisposable
    {
        #region Properties

        private bool IsHandleValid => _moduleHandle != IntPtr.Zero;

        #endregion

        #region Constructors and Destructors

        public ProcAddressLoader(string library)
        {
            _moduleHandle = WindowsAPI.LoadLibrary(library);
            if (!IsHandleValid)
            {
                throw new ArgumentException($"Unable to load library {library}.");
            }
        }

        #endregion

        #region Public Methods

        public IntPtr GetProcAddress(string procName)
        {
            // Returns IntPtr.Zero rather than calling the API when no module is loaded.
            return !IsHandleValid ? IntPtr.Zero : WindowsAPI.GetProcAddress(_moduleHandle, procName);
        }

        public void Dispose()
        {
            if (IsHandleValid)
            {
                WindowsAPI.FreeLibrary(_moduleHandle);
            }
        }

        #endregion

        #region Fields

        private readonly IntPtr _moduleHandle;

        #endregion
    }
}
