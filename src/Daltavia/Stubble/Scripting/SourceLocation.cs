/*
 * Describes a position in a script file as a from and to line and character, where any negative
 * value means undefined. The parameterless constructor sets every field to -1, and the copying
 * constructors chain to it, so a null source leaves all fields undefined. LocationString formats
 * the position for display, and TryGetContent reads the covered text back from disk, using the
 * line numbers as zero-based indexes into the file.
 */
using System.Linq;
using MoonSharp.Interpreter.Debugging;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Syvidor.Daltavia.Stubble.Scripting {
	[ComVisible(false)]
	public class SourceLocation {
		private static bool IsUndefined(int line) { return line < 0; }
		private static bool IsDefined (int line) { return !IsUndefined(line); }
		
		public string LocationString {
			get {
				var locationValues = new[] { FromLine, FromChar, ToLine, ToChar };
				
				// With all four set, the output is in field order: from line, from char, to line,
				// to char, for example (3,5,4,9). With all four at -1 the result is an empty
				// string.
				if (locationValues.All(IsDefined))
					return "(" + string.Join(",", locationValues) + ")";
				
				if (locationValues.All(IsUndefined))
					return string.Empty;
				
				if (IsDefined(FromLine) && IsDefined(FromChar))
					return IsDefined(ToChar)
						       ? string.Format("({0},{1},{2})", FromLine, FromChar, ToChar)
						       : string.Format("({0},{1})", FromLine, FromChar);

				return string.Format("({0})", FromLine);
			}
		}

		public string FullPath { get; internal set; }

		public int FromLine { get; internal set; }

		public int ToLine { get; internal set; }

		public int FromChar { get; internal set; }

		public int ToChar { get; internal set; }

		public SourceLocation(string fullPath, int fromLine, int toLine = -1, int fromChar = -1, int toChar = -1) {
			FullPath = fullPath;
			FromLine = fromLine;
			ToLine = toLine;
			FromChar = fromChar;
			ToChar = toChar;
		}

		public SourceLocation(string fullPath, SourceLocation location) : this() {
			FullPath = fullPath;
			if (location != null) {
				FromLine = location.FromLine;
				ToLine = location.ToLine;
				FromChar = location.FromChar;
				ToChar = location.ToChar;
			}
		}

		public SourceLocation(string fullPath, SourceRef sourceRef) : this() {
			FullPath = fullPath;
			if (sourceRef != null) {
				FromLine = sourceRef.FromLine;
				ToLine = sourceRef.ToLine;
				FromChar = sourceRef.FromChar;
				ToChar = sourceRef.ToChar;
			}
		}

		internal SourceLocation() {
			FromLine = -1;
			ToLine = -1;
			FromChar = -1;
			ToChar = -1;
		}

		public override string ToString() {
			return FullPath + LocationString;
		}

		public bool TryGetContent(out string content) {
			content = null;

			try	{
				// Example: FromLine 2 and ToLine 4 read the lines at indexes 2, 3 and 4. Any
				// failure, such as a null path, a missing file or a character index past the end
				// of a line, lands in the catch and returns false with content left null.
				var lines = File.ReadLines(FullPath).Skip(FromLine).Take(1 + ToLine - FromLine).ToArray();

				if (IsDefined(FromChar))
					lines[0] = lines[0].Substring(FromChar);

				// This runs after FromChar has cut the first line, so on a single-line range
				// ToChar counts from the new start of that line.
				if (IsDefined(ToChar))
					lines[lines.Length - 1] = lines[lines.Length - 1].Substring(0, ToChar);
				
				content = string.Join(Environment.NewLine, lines);
				return true;
			} catch {
				return false;
			}
		}
	}
}
