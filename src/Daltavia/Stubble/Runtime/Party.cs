/*
 * Data contract for a party entry whose id, name and "web" value are all read from JSON as
 * strings.
 */
#region Using Directives

using System.Runtime.InteropServices;
using System.Runtime.Serialization;

#endregion

namespace Syvidor.Daltavia.Stubble.Runtime
{
    [ComVisible(false)]
    [DataContract]
    public class Party
    {
        #region Properties

        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "web")]
        public string Web { get; set; }

        #endregion
    }
}
