/*
 * Data contract for a user as nested in comment entries. Its nickname key is the lower-case
 * "nickname", and all fields, dates included, stay strings.
 */
#region Using Directives

using System.Runtime.InteropServices;
using System.Runtime.Serialization;

#endregion

namespace Syvidor.Daltavia.Stubble.Runtime
{
    [ComVisible(false)]
    [DataContract]
    public class User
    {
        #region Properties

        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "nickname")]
        public string NickName { get; set; }

        [DataMember(Name = "level")]
        public string Level { get; set; }

        [DataMember(Name = "avatar")]
        public string Avatar { get; set; }

        [DataMember(Name = "glops")]
        public string Glops { get; set; }

        [DataMember(Name = "registerDate")]
        public string RegisterDate { get; set; }

        #endregion
    }
}
