/*
 * Gives C# code access to resources kept by a Lua script run with MoonSharp. Getters look the name
 * up in the global tables meshes, shaders and textures and unwrap the userdata stored there. Bind,
 * unload and print calls forward to global Lua functions of the given names. Each function is
 * looked up on first use and its Closure cached in a field, so later reassignment of that global
 * in the script is not seen.
 */
#region Using Directives

using System.Runtime.InteropServices;

using MoonSharp.Interpreter;

using Syvidor.Daltavia.Stubble.InteropTypes;

#endregion

namespace Syvidor.Daltavia.Stubble.Runtime
{
    [ComVisible(false)]
    public class ResourceAccessor
    {
        #region Properties

        internal Script Script => _script;

        #endregion

        #region Methods

        public ResourceAccessor(Script script)
        {
            _script = script;
        }
        
        public Mesh GetMesh(string name)
        {
            // A null name returns null before any lookup. When the global is missing or not a
            // table, Table is null and so is the result; an entry that is missing, not userdata,
            // or of another C# type also yields null.
            if (name == null) return null;

            return _script.Globals.Get("meshes").Table?.Get(name).UserData?.Object as Mesh;
        }

        public Shader GetShader(string name)
        {
            if (name == null) return null;

            return _script.Globals.Get("shaders").Table?.Get(name).UserData?.Object as Shader;
        }

        public Texture GetTexture(string name)
        {
            if (name == null) return null;

            return _script.Globals.Get("textures").Table?.Get(name).UserData?.Object as Texture;
        }

        public void BindMeshToName(string name, string path)
        {
            EnsureClosure(ref _bindMeshToName, "bind_mesh_to_name");
            _bindMeshToName.Call(name, path);
        }

        public void UnloadMesh(string name)
        {
            EnsureClosure(ref _unloadMesh, "unload_mesh");
            _unloadMesh.Call(name);
        }

        public void BindShaderToName(string name, string vs, string fs)
        {
            EnsureClosure(ref _bindShaderToName, "bind_shader_to_name");
            _bindShaderToName.Call(name, vs, fs);
        }

        public void UnloadShader(string name)
        {
            EnsureClosure(ref _unloadShader, "unload_shader");
            _unloadShader.Call(name);
        }

        public void BindTextureToName(string name, string path)
        {
            EnsureClosure(ref _bindTextureToName, "bind_texture_to_name");
            _bindTextureToName.Call(name, path);
        }

        public void UnloadTexture(string name)
        {
            EnsureClosure(ref _unloadTexture, "unload_texure");
            _unloadTexture.Call(name);
        }

        public void Print(string text)
        {
            EnsureClosure(ref _print, "print");
            // This calls the script's global print function, so the output goes wherever the
            // script has routed print.
            _print.Call(text);
        }

        private void EnsureClosure(ref Closure closure, string closureName)
        {
            // While the global holds no function, Function is null, so the field stays null and
            // the lookup is repeated on the next call.
            if (closure == null)
                closure = _script.Globals.Get(closureName).Function;
        }

        #endregion

        #region Fields

        private readonly Script _script;
        private Closure _bindMeshToName;
        private Closure _unloadMesh;
        private Closure _bindShaderToName;
        private Closure _unloadShader;
        private Closure _bindTextureToName;
        private Closure _unloadTexture;
        private Closure _print;

        #endregion
    }
}
