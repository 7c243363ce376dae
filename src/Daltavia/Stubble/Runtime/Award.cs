/*
 * Data contract for one award entry read from JSON. Each property maps to the key in its
 * DataMember name, and every value, ids included, is kept as a string.
 */
#region Using Directives

using System.Runtime.InteropServices;
using System.Runtime.Serialization;

#endregion

namespace Syvidor.Daltavia.Stubble.Runtime
{
    [ComVisible(false)]
    [DataContract]
    public class Award
    {
        #region Properties

        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "prodid")]
        public string ProdId { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "category")]
        public string Category { get; set; }

        #endregion
    }
}
