/*
 * Parses INI-style text into a default section plus named sections, each a map from string keys to
 * string values. Load reads the stream line by line. Lines starting with "#" are skipped,
 * bracketed lines open a new named section, and every other line goes to the section opened last
 * as a key=value pair. Keys that appear before any header land in DefaultSection. A repeated key
 * keeps its last value, while a repeated section header makes Dictionary.Add throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Syvidor.Daltavia.Stubble.Runtime {
	[ComVisible(false)]
	public class IniReader {
		public class Section : IEnumerable<KeyValuePair<string, string>> {
			readonly Dictionary<string, string> _dict = new Dictionary<string, string>(); 

			public bool ContainsKey(string key) {
				return _dict.ContainsKey(key);
			}

			public string this[string key] {
				get { return GetOrDefault(key); }
				set { 
					_dict[key] = value;
				}
			}

			/// <summary>
			/// Returns null when the key is absent, and the indexer getter uses it too, so reading
			/// a missing key never throws.
			/// </summary>
			public string GetOrDefault(string key) {
				string value;
				_dict.TryGetValue(key, out value);
				return value;
			}

			public IEnumerator<KeyValuePair<string, string>> GetEnumerator() {
				return _dict.GetEnumerator();
			}

			IEnumerator IEnumerable.GetEnumerator() {
				return _dict.GetEnumerator(); // Same as above, really
			}
		}

		readonly Dictionary<string, Section> _namedSections = new Dictionary<string, Section>();

		public Section DefaultSection { get; private set; }


		public IniReader() {
			DefaultSection = new Section();
		}


		public void Load(Stream iniStream) {
			var currentSection = DefaultSection;
			
			// Disposing the reader also closes iniStream, so the caller cannot reuse the stream
			// after Load.
			using (var reader = new StreamReader(iniStream)) {
				string line;
				while ((line = reader.ReadLine()) != null) {
					// This is tested before Trim, so only a "#" in the very first column skips a
					// line. An indented "#" line is trimmed and then parsed like any other line.
					if (!line.StartsWith("#")) {
						line = line.Trim();

						if (line.StartsWith("[") && line.EndsWith("]")) {
							currentSection = AddSection(line);
						} else {
							AddValueToSection(currentSection, line);
						}
					}
				}
			}
		}


		public Section GetSectionOrDefault(string name) {
			Section section;
			_namedSections.TryGetValue(name, out section);
			return section;
		}


		Section AddSection(string name) {
			// Strips the brackets, so "[video]" becomes "video". A name already present makes Add
			// throw ArgumentException.
			string sectionName = name.Substring(1, name.Length - 2);
			var section = new Section();
			_namedSections.Add(sectionName, section);
			return section;
		}


		static void AddValueToSection(Section section, string line) {
			int eqIdx = line.IndexOf('=');
			// Requiring eqIdx > 0 drops lines with no "=" and lines that start with "=", so an
			// empty key is never stored. Blank lines fall out here too. Example: "width = 640"
			// gives key "width" and value "640". Only the first "=" splits, so "a=b=c" gives value
			// "b=c".
			if (eqIdx > 0) {
				string key = (line.Substring(0, eqIdx)).Trim();
				string value = line.Substring(1 + eqIdx).Trim();
				section[key] = value;
			}
		}
	}
}
