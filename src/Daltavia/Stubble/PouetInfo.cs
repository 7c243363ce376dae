using System.Runtime.InteropServices;

namespace Syvidor.Daltavia.Stubble
{
    /// <summary>
    /// What pouet.net says of the demo, as the launcher shows it.
    /// </summary>
    [ComVisible(false)]
    public class PouetInfo
    {
        public string Placement { get; set; }
        public string Party { get; set; }
        public string PouetUrl { get; set; }
        public int UpVotes { get; set; }
        public int DownVotes { get; set; }
        public int Piggies { get; set; }
        public bool IsMeteorikNominee { get; set; }
        public bool IsMeteorikWinner { get; set; }
    }
}
