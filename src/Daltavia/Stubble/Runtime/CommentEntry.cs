/*
 * Data contract for one comment in JSON. It holds the commenting user as a nested User object and
 * keeps the rating and added date as plain strings without parsing.
 */
#region Using Directives

using System.Runtime.InteropServices;
using System.Runtime.Serialization;

#endregion

namespace Syvidor.Daltavia.Stubble.Runtime
{
    [ComVisible(false)]
    [DataContract]
    public class CommentEntry
    {
        #region Properties

        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "user")]
        public User User { get; set; }

        [DataMember(Name = "comment")]
        public string Comment { get; set; }

        [DataMember(Name = "rating")]
        public string Rating { get; set; }

        [DataMember(Name = "addedDate")]
        public string AddedDate { get; set; }

        #endregion
    }
}
