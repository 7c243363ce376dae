/*
 * Data-contract types for JSON results. Result is a base with success and error flags, GroupResult
 * and ProdResult each wrap a single record, and Group and Prod describe the records themselves.
 * Each DataMember name maps a JSON key to a property. Almost every value is kept as a string;
 * Prod.Id is the one parsed numeric view, and Platforms passes through to MultiPlatforms.
 */
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Syvidor.Daltavia.Stubble.Runtime {
	[ComVisible(false)]
	[DataContract]
	public class Result {
		#region Properties
		[DataMember(Name = "success")]
		public bool Success { get; set; }

		[DataMember(Name = "error")]
		public bool Error { get; set; }

		/// <summary>
		/// Has no DataMember, so the data contract serializer neither reads nor writes it; it can
		/// only be set from code.
		/// </summary>
		public System.Exception Exception { get; set; }
		#endregion
	}

	[ComVisible(false)]
	[DataContract]
	public class GroupResult : Result {
		#region Properties
		[DataMember(Name = "group")]
		public Group Group { get; set; }
		#endregion
	}

	[ComVisible(false)]
	[DataContract]
	public class ProdResult : Result {
		#region Properties
		[DataMember(Name = "prod")]
		public Prod Prod { get; set; }
		#endregion
	}

	[ComVisible(false)]
	[DataContract]
	public class Group {
		#region Properties

		[DataMember(Name = "id")]
		public string Id { get; set; }

		[DataMember(Name = "name")]
		public string Name { get; set; }

		[DataMember(Name = "web")]
		public string Web { get; set; }

		[DataMember(Name = "addedUser")]
		public string AddedUser { get; set; }

		[DataMember(Name = "addedDate")]
		public string AddedDate { get; set; }

		[DataMember(Name = "acronym")]
		public string Acronym { get; set; }

		[DataMember(Name = "csdb")]
		public string CSDB { get; set; }

		[DataMember(Name = "zxdemo")]
		public string ZXDemo { get; set; }

		[DataMember(Name = "demozoo")]
		public string DemoZoo { get; set; }

		[DataMember(Name = "prods")]
		public Prod[] Prods { get; set; }

		#endregion
	}

	[ComVisible(false)]
	[DataContract]
	[System.Diagnostics.DebuggerDisplay("{Name} released at {Party.Name} {PartyYear}")]
	public class Prod {
		#region Properties

		[DataMember(Name = "id")]
		public string StrId { get; set; }

		/// <summary>
		/// Parses StrId on each read. "1234" gives 1234, while null, empty or non-numeric text such
		/// as "abc" gives -1, so -1 marks a missing or unparsable id.
		/// </summary>
		public int Id
		{
			get
			{
				int id;
				return int.TryParse(StrId ?? "", out id) ? id : -1;
			}
		}

		[DataMember(Name = "name")]
		public string Name { get; set; }

		[DataMember(Name = "type")]
		public string Type { get; set; }

		[DataMember(Name = "addedUser")]
		public string AddedUserId { get; set; }

		[DataMember(Name = "addedDate")]
		public string AddedDate { get; set; }

		[DataMember(Name = "releaseDate")]
		public string ReleaseDate { get; set; }

		[DataMember(Name = "voteup")]
		public string VoteUp { get; set; }

		[DataMember(Name = "votepig")]
		public string VotePig { get; set; }

		[DataMember(Name = "votedown")]
		public string VoteDown { get; set; }

		[DataMember(Name = "voteavg")]
		public string VoteAvg { get; set; }

		[DataMember(Name = "download")]
		public string Download { get; set; }

		[DataMember(Name = "party_compo")]
		public string PartyCompo { get; set; }

		[DataMember(Name = "party_compo_name")]
		public string PartyCompoName { get; set; }

		[DataMember(Name = "party_place")]
		public string PartyPlace { get; set; }

		[DataMember(Name = "party_year")]
		public string PartyYear { get; set; }

		[DataMember(Name = "cdc")]
		public string Cdc { get; set; }

		[DataMember(Name = "screenshot")]
		public string Screenshot { get; set; }

		[DataMember(Name = "types")]
		public string[] Types { get; set; }

		[DataMember(Name = "platforms")]
		public PseudoPlatformArray MultiPlatforms { get; set; }

		/// <summary>
		/// Reads through MultiPlatforms without a check, so MultiPlatforms must be non-null before
		/// this is read.
		/// </summary>
		public Platform[] Platforms { get { return MultiPlatforms.Platforms; } }

		[DataMember(Name = "placings")]
		public Placing[] Placings { get; set; }

		[DataMember(Name = "groups")]
		public Group[] Groups { get; set; }

		[DataMember(Name = "awards")]
		public Award[] Awards { get; set; }

		[DataMember(Name = "party")]
		public Party Party { get; set; }

		/// <summary>
		/// The key "addeduser" differs from "addedUser" above only in case. The data contract
		/// serializer matches names case-sensitively, so these are two separate JSON fields: a user
		/// id string here and a User object there.
		/// </summary>
		[DataMember(Name = "addeduser")]
		public User AddedUser { get; set; }

		[DataMember(Name = "downloadLinks")]
		public DownloadLink[] DownloadLinks { get; set; }

		[DataMember(Name = "credits")]
		public CreditEntry[] Credits { get; set; }


		[DataMember(Name = "comments")]
		public CommentEntry[] Comments { get; set; }
		#endregion
	}
}
