/*
 * Holds where a script failed, namely the source location, the source text and an optional call
 * stack. It renders them as text for error reporting. The constructor builds MarkedSource at once:
 * the source lines covered by the location, followed by a marker line with carets under the span.
 * ToString joins the location, the tab-indented call stack and the marked source, and leaves out
 * any part that is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using MoonSharp.Interpreter.Debugging;

namespace Syvidor.Daltavia.Stubble.Scripting
{
    [ComVisible(false)]
    public class ExecutionContext
    {
        private readonly IEnumerable<WatchItem> _callstack;
        private readonly SourceCode _code;

        public SourceLocation Location { get; }

        public String MarkedSource { get; private set; }

        /// <summary>
        /// This is rebuilt on every access and is null when the constructor got no call stack,
        /// which also drops the Callstack section from ToString.
        /// </summary>
        public String[] CallstackLines => _callstack?.Select(item => item.ToString()).ToArray();

        public ExecutionContext(SourceLocation location, SourceCode code, IEnumerable<WatchItem> callstack)
        {
            Location = location;
            _code = code;
            _callstack = callstack;

            SetMarkedSource();
        }

        private void SetMarkedSource()
        {
            // A FromLine outside the source leaves MarkedSource null, so ToString prints no Code
            // section.
            if (Location.FromLine < 0 || Location.FromLine >= _code.Lines.Length)
                return;

            var linesToHighlight = 1;
            // A ToLine before FromLine falls back to one line. For example, FromLine 3 with ToLine
            // 5 gives 3 lines.
            if (Location.ToLine >= Location.FromLine)
                linesToHighlight = (Location.ToLine - Location.FromLine + 1);

            // Each line has its trailing carriage returns stripped and gets the platform newline,
            // so the marker line starts on a fresh line.
            var highlightedCode = _code.Lines
                .Skip(Location.FromLine)
                .Take(linesToHighlight)
                .Aggregate(String.Empty, (l, r) => l + r.TrimEnd('\r') + Environment.NewLine);
            if (!highlightedCode.EndsWith(Environment.NewLine))
                highlightedCode += Environment.NewLine;

            // Tabs are counted only in the last highlighted line, up to FromChar, and are copied
            // into the marker so the caret lines up under tab-indented code in the same way.
            var tabsCountBeforeMarker = GetNumberOfTabs(_code.Lines[Location.FromLine + linesToHighlight - 1].Substring(0, Math.Max(0, Location.FromChar)));
            if (Location.FromChar > 0)
            {
                highlightedCode += new String('\t', tabsCountBeforeMarker);
                // The rest of the offset is padded with spaces. For example, FromChar 6 on a line
                // that starts with 2 tabs gives 2 tabs and 4 spaces, then the caret.
                var nbSpaces = Location.FromChar - tabsCountBeforeMarker;
                if (nbSpaces > 0)
                    highlightedCode += new String(' ', nbSpaces);
            }

            highlightedCode += "^";

            // This is the gap between the carets. For FromChar 4 and ToChar 10 the gap is 5, so 4
            // spaces are written and the carets land at columns 4 and 9. Any gap of 1 or less puts
            // the two carets side by side.
            var charsToTheBoundary = Location.ToChar - Location.FromChar - 1;
            if (charsToTheBoundary > 1)
            {
                highlightedCode += new String(' ', charsToTheBoundary - 1);
            }
            highlightedCode += "^";

            MarkedSource = highlightedCode;
        }

        public override String ToString()
        {
            var sb = new StringBuilder();
            if (Location != null)
                sb.AppendLine($"Location: {Location}");
            if (CallstackLines != null)
            {
                sb.AppendLine("Callstack:");
                sb.AppendLine(String.Join(Environment.NewLine, CallstackLines.Select(line => "\t" + line)));
            }
            if (MarkedSource != null)
            {
                sb.AppendLine("Code:");
                sb.AppendLine(MarkedSource);
            }
            return sb.ToString();
        }

        private static Int32 GetNumberOfTabs(String text) => text.Count(ch => ch == '\t');
    }
}
