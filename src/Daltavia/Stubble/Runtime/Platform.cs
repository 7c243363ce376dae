/*
 * Data contract for a platform's name, icon and slug, each read from the JSON key of the same
 * lower-case name.
 */
#region Using Directives

using System.Runtime.InteropServices;
using System.Runtime.Serialization;

#endregion

namespace Syvidor.Daltavia.Stubble.Runtime
{
    [ComVisible(false)]
    [DataContract]
    public class Platform
    {
        #region Properties

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "icon")]
        public string Icon { get; set; }

        [DataMember(Name = "slug")]
        public string Slug { get; set; }

        #endregion
    }
}
