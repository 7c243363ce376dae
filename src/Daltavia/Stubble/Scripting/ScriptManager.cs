/*
 * Wraps one StubbleScript interpreter plus a REPL bound to it. The constructor seeds Lua tables of
 * enum values, and the public methods run code, call global functions and register CLR types as
 * globals. AcceptNewCode is the reload path: it runs new code under a fresh chunk name, re-reads
 * the global run_frame and initialize_scope functions, then reapplies the execution scope. Setting
 * ExecutionScope looks up a global table by name; only when that table differs from the one held
 * in PlatformUserData does it store the table and call initialize_scope. PlatformUserData must
 * therefore be assigned before any scope is set.
 */
using System;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Debugging;
using System.Runtime.InteropServices;
using Syvidor.Daltavia.Stubble.InteropTypes;
using Syvidor.Daltavia.Stubble.Runtime;

namespace Syvidor.Daltavia.Stubble.Scripting {
	[ComVisible(false)]
	public class ScriptManager {
		#region Private members

		readonly StubbleScript _script;
		readonly MoonSharp.Interpreter.REPL.ReplInterpreter _repl;
		readonly ILog _log;

		Closure _runFrameClosure;
		Closure _initializeScopeClosure;
		int _generatedCodeIteration;
		string _executionScope;
		string _latestCode;
		IStubbleDebugger _debugger;

		#endregion


		public string ExecutionScope {
			get { return _executionScope; }
			set {
				_executionScope = value;
				
				// The message is logged only when the resolved table actually changed, so
				// assigning the same name again stays quiet.
				if (SetExecutionScope(GetGlobalTable(value)))	{
					_log.Message("New execution scope: " + value);
				}
			}
		}


		public string LatestCode { get { return _latestCode; } }


		public bool ForceContinuousDebuggerRefresh {
			get {
				return _debugger != null ? _debugger.ForceContinuousRefresh : false;
			}
			
			// DebuggerEnabled on the script is set even when no debugger is attached; only the
			// refresh flag needs one.
			set {
				if (_debugger != null) {
					_debugger.ForceContinuousRefresh = value;
				}
				
				_script.DebuggerEnabled = value;
			}
		}


		public bool HasAttachedDebugger { get { return _debugger != null; } }
		public ExecutionContext CurrentExecutionContext { get { return _debugger == null ? null : _debugger.CurrentExecutionContext; } }


		internal PlatformUserData PlatformUserData { get; set; }
		

		public ScriptManager(ILog log) {
			_log = log;

			_script = new StubbleScript(log);

			_repl = new MoonSharp.Interpreter.REPL.ReplInterpreter(this._script);
			_repl.HandleClassicExprsSyntax = true;
			_repl.HandleDynamicExprs = true;

			MoonSharp.Interpreter.Script.WarmUp();
			
			_script.DoString("BlendMode = { None = 0, Add = 1, Alpha = 2, Premultiplied = 3, Modulate = 4 }");
			
			
			_script.DoString("WrapMode = { Repeat = 10497, MirroredRepeat = 33648, Clamp = 33071 }");
			_script.DoString("InterpolationMode = { Linear = 9729, Mipmap = 9987, Nearest = 9728 }");
		}

		/// <summary>
		/// Casts the current loader to ScriptLoaderBase. When no loader is passed, the script's
		/// existing loader must derive from it, or the cast throws InvalidCastException.
		/// </summary>
		public void PrepareToManageScriptState(string[] scriptLoaderModulePaths, MoonSharp.Interpreter.Loaders.ScriptLoaderBase scriptLoader = null) {
			if (scriptLoader != null)
				_script.Options.ScriptLoader = scriptLoader;
			
			((MoonSharp.Interpreter.Loaders.ScriptLoaderBase)_script.Options.ScriptLoader).ModulePaths = scriptLoaderModulePaths;
		}


		public void AttachDebugger(IStubbleDebugger debugger) {
			_debugger = debugger;
			_script.AttachDebugger(debugger);
		}


		public bool CallRunFrame() {
			// Needs a global run_frame from earlier code. For a missing closure CallClosure
			// returns null, and reading Boolean from null throws.
			return CallClosure(_runFrameClosure).Boolean;
		}
		
		public void Shutdown() {
			// Both functions are optional: names that are not global functions are skipped, so a
			// script may define either, both or neither.
			_script.CallFunctionThreadsafeIfAvailable("shutdown");
			_script.CallFunctionThreadsafeIfAvailable("stubble_shutdown");
		}

		public void AcceptNewCode(string code) {
			_latestCode = code;
			// The counter makes each chunk name unique, for example stubble_dump1 and then
			// stubble_dump2. StubbleScriptException looks up the most recent chunk by that name.
			_script.RunThreadSafe(code, null, "stubble_dump" + (++_generatedCodeIteration));
			// Closures must be refreshed before the scope is reapplied, because reapplying may
			// call the new initialize_scope.
			UpdateClosures();
			UpdateExecutionScope();
		}


		#region Public methods

		public DynValue Evaluate(string code) {
			return _repl.Evaluate(code);
		}

		public DynValue RunFile(string filepath) {
			return _script.DoFile(filepath);
		}
		public DynValue RunCode(string code) {
			return _script.DoString(code);
		}

		public DynValue CallFunction(string function, params object[] args) {
			return _script.CallFunctionThreadsafeIfAvailable(function, args);
		}
		
		public Table GetGlobalTable(string tableName) {
			var obj = _script.Globals.Get(tableName);
			// Yields null when the global is missing or is not a table.
			return obj == null ? null : obj.Table;
		}

		public void SetGlobalTableVariable(string tableName, string variableName, object value) {
			var table = GetGlobalTable(tableName);
			// Does nothing when the named table does not exist.
			if (table != null) {
				var dyn = DynValue.FromObject(_script, value);
				table.Set(variableName, dyn);
			}
		}

		public void RegisterUserDataType(Type type, string name = null, object value = null) {
			UserData.RegisterType(type);
			// Without a value, the type needs a parameterless constructor, because
			// Activator.CreateInstance builds the instance that becomes the global. The global is
			// named after the type unless a name is given.
			var obj = UserData.Create(value ?? Activator.CreateInstance(type));
			SetGlobal(name ?? type.Name, obj);
		}


		/// <summary>
		/// Only registers the type for marshalling; unlike the non-generic overload it creates no
		/// global.
		/// </summary>
		public void RegisterUserDataType<TType>() {
			UserData.RegisterType<TType>();
		}


		public void RegisterStaticUserDataType(Type type, string name = null) {
			UserData.RegisterType(type);
			var obj = UserData.CreateStatic(type);
			SetGlobal(name ?? type.Name, obj);
		}

		public void RegisterStaticUserDataType<TType>() {
			RegisterStaticUserDataType(typeof(TType));
		}		
		
		public ResourceAccessor CreateResourceAccessor() {
			return new ResourceAccessor(_script);
		}

		#endregion

		#region Helper methods

		void UpdateExecutionScope() {
			if (ExecutionScope != null) {
				// Assigning the property to itself runs the setter again and re-resolves the table
				// by name among the new globals. If the new code replaced the scope table, it
				// counts as changed and initialize_scope runs.
				ExecutionScope = ExecutionScope;
			}
		}

		void UpdateClosures() {
			// A name that is not defined as a function leaves its closure null, and CallClosure
			// then returns null instead of calling it.
			_runFrameClosure = _script.Globals.Get("run_frame").Function;
			_initializeScopeClosure = _script.Globals.Get("initialize_scope").Function;
		}

		void SetGlobal(string name, DynValue value) {
			_script.Globals.Set(name, value);
		}

		bool SetExecutionScope(Table executionScopeTable) {
			if (PlatformUserData.execution_scope != executionScopeTable) {
				PlatformUserData.execution_scope = executionScopeTable;
				CallClosure(_initializeScopeClosure);
				return true;
			}
			return false;
		}


		DynValue CallClosure(Closure closure) {
			try {
				return (closure == null) ? null : closure.Call();
			} catch (InterpreterException ex) {
				// Wrapping the error lets its message carry the location in the original source
				// file.
				throw new StubbleScriptException(ex, _script);
			}
		}

		#endregion
	}
}
