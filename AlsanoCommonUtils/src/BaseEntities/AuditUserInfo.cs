namespace Alsano.CommonUtils.BaseEntities
{
	/// <summary>
	/// The user an audited action is recorded for.
	/// </summary>
	public class AuditUserInfo
	{
		public string UserId { get; set; }
		public string Username { get; set; }
		public bool BOUser { get; set; }
	}
}
