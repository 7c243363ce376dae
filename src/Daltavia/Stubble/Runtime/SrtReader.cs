/*
 * Parses SubRip subtitle text into a Subtitles collection with a three-state line machine. An
 * index line is skipped, the next line gives start and end times, and the lines after that are
 * text until a blank line closes the entry. Times are stored as seconds, and a final entry without
 * a trailing blank line is still kept if it has an end time and text.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

#endregion

namespace Syvidor.Daltavia.Stubble.Runtime
{
    [ComVisible(false)]
    public class SrtReader
    {
        #region Enums

        private enum ReaderState
        {
            Index,
            Timecodes,
            Text
        }

        #endregion

        #region Static Fields

        /// <summary>
        /// SRT timecodes put milliseconds after a comma, as in 00:00:01,500, and the German culture
        /// accepts the comma as its decimal separator.
        /// </summary>
        private static readonly CultureInfo TimespanParseFormatInfo = CultureInfo.GetCultureInfo("de-de");

        #endregion

        #region Public Methods and Operators

        public Subtitles Load(Stream stream)
        {
            var list = new List<SubtitleEntry>();
            // Disposing the reader also closes the stream the caller passed in.
            using (var reader = new StreamReader(stream))
            {
                ReaderState state = ReaderState.Index;
                SubtitleEntry nextEntry = new SubtitleEntry();

                string nextLine;
                while ((nextLine = reader.ReadLine()) != null)
                {
                    switch (state)
                    {
                        // The index number is never parsed; whatever line arrives in this state is
                        // consumed as the index.
                        case ReaderState.Index:
                            state = ReaderState.Timecodes;
                            break;
                        case ReaderState.Timecodes:
                            FillTimecodes(nextEntry, nextLine);
                            state = ReaderState.Text;
                            break;
                        case ReaderState.Text:
                            // A blank line ends the entry only once text exists. A blank line
                            // directly after the timecodes sets Text to "" through AddLineTo, so
                            // the next blank line closes an entry with empty text.
                            if (string.IsNullOrEmpty(nextLine) && nextEntry.Text != null)
                            {
                                list.Add(nextEntry);
                                nextEntry = new SubtitleEntry();
                                state = ReaderState.Index;
                            }
                            else
                            {
                                AddLineTo(nextEntry, nextLine);
                            }
                            break;
                    }
                }
                // An entry cut off after its timecodes with no text is dropped here, as is the
                // empty entry started after the last blank line, since its End is still 0.
                if (nextEntry.IsValid)
                    list.Add(nextEntry);
            }

            return new Subtitles(list.AsReadOnly());
        }

        #endregion

        #region Methods

        private void FillTimecodes(SubtitleEntry entry, string timecodes)
        {
            // For "00:00:01,000 --> 00:00:04,500", the text before the first space is the start
            // and the text after the last space is the end, giving Start 1.0 and End 4.5.
            string startString = timecodes.Substring(0, timecodes.IndexOf(' '));
            string endString = timecodes.Substring(timecodes.LastIndexOf(' ') + 1);
            TimeSpan startSpan = TimeSpan.Parse(startString, TimespanParseFormatInfo);
            TimeSpan endSpan = TimeSpan.Parse(endString, TimespanParseFormatInfo);
            entry.Start = startSpan.TotalSeconds;
            entry.End = endSpan.TotalSeconds;
        }

        private static void AddLineTo(SubtitleEntry nextEntry, string line)
        {
            // Each line has <br> turned into a newline and is trimmed, and successive lines are
            // joined with "\n".
            line = line.Replace("<br>", "\n").Trim();
            if (nextEntry.Text == null)
            {
                nextEntry.Text = line;
            }
            else
            {
                nextEntry.Text = nextEntry.Text + "\n" + line;
            }
        }

        #endregion
    }
}
