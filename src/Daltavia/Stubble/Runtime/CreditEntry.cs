/*
 * Data contract pairing a credited user, read as a nested object, with a role string under the
 * JSON keys "user" and "role".
 */
#region Using Directives

using System.Runtime.InteropServices;
using System.Runtime.Serialization;

#endregion

namespace Syvidor.Daltavia.Stubble.Runtime
{
    [ComVisible(false)]
    [DataContract]
    public class CreditEntry
    {
        #region Properties

        [DataMember(Name = "user")]
        public CreditedUser User { get; set; }

        [DataMember(Name = "role")]
        public string Role { get; set; }

        #endregion
    }
}
