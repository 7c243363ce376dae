/*
 * Turns a MoonSharp InterpreterException into an exception that reports where the error lies in
 * the file the code came from. The chunk name is parsed from the decorated message and matched
 * against the script's loaded sources. The location is taken from the top call-stack frame or, if
 * there is none, from the same message. When the chunk name is not a rooted path, the chunk text
 * is scanned upward from the error line for a "-- #FILE# " marker, and that marker's line index is
 * subtracted from the reported lines.
 */
using System.Collections.Generic;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Debugging;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Syvidor.Daltavia.Stubble.Scripting {
	[ComVisible(false)]
	public class StubbleScriptException : Exception {
		/// <summary>
		/// Matches messages such as "chunk:(12,4-7): text" or "chunk:(12,4-13,7): text". It
		/// captures the chunk name, the from line and char, and an optional end made of an optional
		/// end line plus an end char. Singleline lets the message part span newlines.
		/// </summary>
		private static readonly Regex DecorationParser = new Regex("^(?<chunk>.+):\\((?<fromLine>\\d+),(?<fromChar>\\d+)(-((?<toLine>\\d+),)?(?<toChar>\\d+))?\\): (?<message>.+)$", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
		const string ChunkGroupName = "chunk";
		const string FromLineName = "fromLine";
		const string FromCharName = "fromChar";
		const string ToLineName = "toLine";
		const string ToCharName = "toChar";
		const string Pattern = "^(?<chunk>.+):\\((?<fromLine>\\d+),(?<fromChar>\\d+)(-((?<toLine>\\d+),)?(?<toChar>\\d+))?\\): (?<message>.+)$";
		
		readonly ExecutionContext _executionCtxt;

		public SourceLocation OriginalExceptionLocation { get; private set; }
		public SourceLocation GeneratedScriptLocation { get; private set; }
		public SourceCode Chunk { get; private set; }

		public override string Message {
			// Shows the file path followed by the location string, for example "main.lua(3,5): "
			// and then the inner message.
			get { return string.Format("{0}: {1}", OriginalExceptionLocation, InnerException.Message); }
		}


		public StubbleScriptException(InterpreterException innerException, Script script)
			: base(string.Empty, innerException) {
			Chunk = GetChunkCodeOrDefault(innerException, script);
			var exceptionLocation = GetExceptionLocationOrDefault(innerException);
			int idx = 0;

			// The null check inside the argument together with the && short-circuit means
			// Chunk.Name is read only when a chunk was found. Otherwise the path and offset come
			// from the marker scan, which returns "<Generated>" and 0 when there is no chunk.
			var originalFilePath = IsValidFilePath(Chunk != null ? Chunk.Name : null) && Path.IsPathRooted(Chunk.Name) 
				  ? Chunk.Name 
			                 : GetOriginalFileAndLineIndex(Chunk, exceptionLocation, out idx);

			OriginalExceptionLocation = new SourceLocation(originalFilePath, exceptionLocation);

			// Update source locations to relative location of script
			OriginalExceptionLocation.FromLine -= idx;
			// A range on one line leaves the end line undefined (-1), and it stays so.
			if (OriginalExceptionLocation.ToLine >= 0)
				OriginalExceptionLocation.ToLine -= idx;


			// The generated-chunk location and the execution context exist only when the chunk was
			// found; otherwise ToString prints the message alone.
			if (Chunk != null) {
				GeneratedScriptLocation = new SourceLocation(Chunk.Name, exceptionLocation);
				_executionCtxt = new ExecutionContext(this.GeneratedScriptLocation, Chunk, innerException.CallStack);
			}
		}

		public override string ToString() {
			var result = new System.Text.StringBuilder();
			result.AppendLine(Message);

			if (_executionCtxt != null)
				result.AppendLine(_executionCtxt.ToString());

			return result.ToString();
		}

		static bool IsValidFilePath(string path) {
			return path != null && path.IndexOfAny(Path.GetInvalidPathChars()) < 0;
		}

		static SourceCode GetChunkCodeOrDefault(InterpreterException interpreterException, Script script) {
			var chunkName = GetChunkName(interpreterException);
			return GetChunkCodeOrDefault(script, chunkName);
		}

		static string GetChunkName(InterpreterException exception) {
			// When the whole match fails, the group reports no success, so an undecorated message
			// yields a null chunk name.
			var group = DecorationParser.Match(exception.DecoratedMessage).Groups[ChunkGroupName];
			if (!group.Success) return null;
			return group.Value;
		}


		static SourceLocation GetExceptionLocationOrDefault(InterpreterException exception) {
			if (exception.CallStack != null) {
				// The first call-stack frame is taken as the error site.
				var watchItem = exception.CallStack.FirstOrDefault();
				if (watchItem != null)
					return new SourceLocation(null, watchItem.Location);
			}

			return ExtractLocationFromExceptionMessage(exception.DecoratedMessage);
		}

		static SourceLocation ExtractLocationFromExceptionMessage(string message) {
			var match = DecorationParser.Match(message);

			if (match.Success) {
				var groups = match.Groups;
				var fromLine = groups[FromLineName];
				var fromChar = groups[FromCharName];
				var toLine = groups[ToLineName];
				var toChar = groups[ToCharName];
				var loc = new SourceLocation();
				if (fromLine.Success) loc.FromLine = Int32.Parse(fromLine.Value);
				if (fromChar.Success) loc.FromChar= Int32.Parse(fromChar.Value);
				if (toLine.Success)   loc.ToLine  = Int32.Parse(toLine.Value);
				if (toChar.Success)   loc.ToChar  = Int32.Parse(toChar.Value);
				return loc;
			}

			return null;
		}

		static SourceCode GetChunkCodeOrDefault(Script script, string chunkName) {
			return GetSourceCodes(script)
				.LastOrDefault(code => code.Name == chunkName);
		}

		static string GetOriginalFileAndLineIndex(SourceCode code, SourceLocation exceptionLocation, out int lineIdx) {
			string originalFile = "<Generated>";
			lineIdx = 0;
			if (code != null && exceptionLocation != null) {
				// Walks upward from the error line, including it, and stops at the nearest "--
				// #FILE# " marker. It also stops at an "-- #ENDFILE#" marker, which places the
				// error outside any embedded file and keeps "<Generated>" with offset 0. Example:
				// the marker "-- #FILE# fx/main.lua" at index 40 and an error at 52 give path
				// fx/main.lua and lineIdx 40.
				for (var i = exceptionLocation.FromLine; i >= 0; i--) {
					var thisLine = code.Lines[i];
					if (thisLine.StartsWith("-- #FILE# ")) {
						originalFile = code.Lines[i].Substring("-- #FILE# ".Length).TrimEnd(new[] { '\r', '\n', ' ', '\t' });
						lineIdx = i;
						break;
					} else if (thisLine.StartsWith("-- #ENDFILE#")) {
						break;
					}
				}
			}

			return originalFile;
		}

		static IEnumerable<SourceCode> GetSourceCodes(Script script) {
			for (var i = 0; i < script.SourceCodeCount; i++) {
				yield return script.GetSourceCode(i);
			}
		}
	}
}
