/*
 * A MoonSharp Script subclass that sends debug print output to the log and serialises code loading
 * and function calls behind one lock. Interpreter errors on either path are logged, wrapped in
 * StubbleScriptException and rethrown. Calling a global function by a name that is not a function
 * returns null instead of failing.
 */
using System;
using System.Runtime.InteropServices;
using MoonSharp.Interpreter;
using Syvidor.Daltavia.Stubble.InteropTypes;

namespace Syvidor.Daltavia.Stubble.Scripting {
	[ComVisible(false)]
	public class StubbleScript : Script {
		readonly object _syncObj = new object();
		readonly ILog _log;

		public StubbleScript(ILog log) {
			this._log = log;

			Options.DebugPrint = AppendToOutput;
		}

		public DynValue CallFunctionThreadsafeIfAvailable(string funcName, params object[] args) {
			var func = Globals.Get(funcName);

			if (func != null && func.Type == DataType.Function) {
				return CallThreadSafe(func, args);
			}
			return null;

		}

		public String RunThreadSafe(string code, Table globalTable = null, string codeFriendlyName = null) {
			// Errors raised inside CallThreadSafe are logged there and come out as
			// StubbleScriptException, which is not an InterpreterException, so this catch does not
			// log them a second time.
			try {
				// Loading and calling share one lock; the nested lock taken in CallThreadSafe
				// re-enters on the same thread, which C# monitors allow.
				lock (_syncObj) {
					var func = LoadString(code, globalTable, codeFriendlyName);
					return CallThreadSafe(func).ToPrintString();
				}
			} catch (InterpreterException ex) {
				var excep = new StubbleScriptException(ex, this);
				_log.Error(excep.Message);
				throw excep;
			}
		}

		DynValue CallThreadSafe(DynValue function, params object[] args) {
			try {
				lock (_syncObj) {
					return Call(function, args);
				}
			} catch (InterpreterException ex) {
				var excep = new StubbleScriptException(ex, this);
				_log.Error(excep.ToString());
				throw excep;
			}
		}

		void AppendToOutput(string text) {
			_log.Message(text);
		}
	}
}
