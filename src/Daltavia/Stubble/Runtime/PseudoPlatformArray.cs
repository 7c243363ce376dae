/*
 * Reads a JSON object whose platforms are keyed by number, mapping only the keys "68", "77" and
 * "157" to properties. Platforms returns the non-null ones in that order, so an object with just
 * "77" yields a one-element array.
 */
#region Using Directives

using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

#endregion

namespace Syvidor.Daltavia.Stubble.Runtime
{
    [ComVisible(false)]
    [DataContract]
    public class PseudoPlatformArray
    {
        #region Properties

        [DataMember(Name = "68")]
        public Platform _68 { get; set; }

        [DataMember(Name = "77")]
        public Platform _77 { get; set; }

        [DataMember(Name = "157")]
        public Platform _157 { get; set; }

        public Platform[] Platforms => 
            new[] { _68, _77, _157 }.Where(p => p != null).ToArray();

        #endregion
    }
}
