/*
 * Binds OpenGL extension functions at runtime. Each static field of GL marked with
 * GLExtensionAttribute is looked up by name through the supplied loader and filled with a delegate
 * of the field's own type. Afterwards GL's debug output hook is installed, so it runs only once
 * all bindings have been attempted.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Syvidor.Daltavia.Stubble;

namespace OpenGL
{
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class GLExtensionAttribute : Attribute
    {
        public string Name { get; set; }
        public bool IsOptional { get; set; }
    }

    internal static class GLExtensionLoader
    {
        public delegate IntPtr LoadDelegate(string name);

        public static void LoadAll(LoadDelegate load)
        {
            var fields = typeof(GL)
                .GetFields(System.Reflection.BindingFlags.Static
                         | System.Reflection.BindingFlags.Public
                         | System.Reflection.BindingFlags.NonPublic);
            if (fields == null)
                throw new InvalidOperationException("The specified type does not have any loadable extensions.");

            foreach (var field in fields)
            {
                var attribute = field.GetCustomAttributes(typeof(GLExtensionAttribute), false)
                                     .OfType<GLExtensionAttribute>()
                                     .FirstOrDefault();
                if (attribute != null)
                {
                    var ptr = load(attribute.Name);
                    // A function the loader cannot find leaves the field unassigned; only
                    // non-optional ones are logged, and nothing is thrown.
                    if (ptr != IntPtr.Zero)
                    {
                        var d = Marshal.GetDelegateForFunctionPointer(ptr, field.FieldType);
                        field.SetValue(null, d);
                    }
                    else if (!attribute.IsOptional)
                    {
                        DemoPlayer.Instance.Log?.Error($"Unable to load GL extension '{attribute.Name}'");
                    }
                }
            }
            GL.HookDebugOutput();
        }
    }
}
