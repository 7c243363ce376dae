/*
 * Data contract for a credited user's JSON fields. Unlike User, it reads the nickname from the key
 * "nickName" with a capital N, and all values, including level and register date, stay strings.
 */
#region Using Directives

using System.Runtime.InteropServices;
using System.Runtime.Serialization;

#endregion

namespace Syvidor.Daltavia.Stubble.Runtime
{
    [ComVisible(false)]
    [DataContract]
    public class CreditedUser
    {
        #region Properties

        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "nickName")]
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
