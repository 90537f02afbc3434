using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
	/// <summary>
	/// An activation code to apply.
	/// </summary>
	[DataContract]
	public class LicenceApplyRequest
	{
		[DataMember(Name = "code")]
		public string Code { get; set; }
	}

	/// <summary>
	/// Asks to turn offline activation on or off.
	/// </summary>
	[DataContract]
	public class LicenceOfflineRequest
	{
		[DataMember(Name = "offline")]
		public bool Offline { get; set; }
	}

	/// <summary>
	/// What applying a code did, and the licence state after it.
	/// </summary>
	[DataContract]
	public class LicenceApplyResponse
	{
		[DataMember(Name = "error")]
		public string Error { get; set; }
		[DataMember(Name = "message")]
		public string Message { get; set; }
		[DataMember(Name = "status")]
		public LicenceStatusResponse Status { get; set; }
	}
}
