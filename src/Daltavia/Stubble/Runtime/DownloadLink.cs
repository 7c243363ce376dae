/*
 * Data contract for a download link: a type string and a link string, read from the JSON keys of
 * the same names.
 */
#region Using Directives

using System.Runtime.InteropServices;
using System.Runtime.Serialization;

#endregion

namespace Syvidor.Daltavia.Stubble.Runtime
{
    [ComVisible(false)]
    [DataContract]
    public class DownloadLink
    {
        #region Properties

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "link")]
        public string Link { get; set; }

        #endregion
    }
}
