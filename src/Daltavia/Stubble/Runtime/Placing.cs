/*
 * Data contract for one placing: the party as a nested Party object, plus compo, ranking and year,
 * all as strings.
 */
#region Using Directives

using System.Runtime.InteropServices;
using System.Runtime.Serialization;

#endregion

namespace Syvidor.Daltavia.Stubble.Runtime
{
    [ComVisible(false)]
    [DataContract]
    public class Placing
    {
        #region Properties

        [DataMember(Name = "party")]
        public Party Party { get; set; }

        [DataMember(Name = "compo")]
        public string Compo { get; set; }

        [DataMember(Name = "ranking")]
        public string Ranking { get; set; }

        [DataMember(Name = "year")]
        public string Year { get; set; }

        /// <summary>
        /// This key uses an underscore, "compo_name", unlike the other keys.
        /// </summary>
        [DataMember(Name = "compo_name")]
        public string CompoName { get; set; }

        #endregion
    }
}
