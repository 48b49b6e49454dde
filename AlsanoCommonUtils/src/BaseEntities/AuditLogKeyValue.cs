using System.Collections.Generic;

namespace Alsano.CommonUtils.BaseEntities
{
	/// <summary>
	/// Maps a key id to a list of values for audit lookups.
	/// </summary>
	public record AuditLogKeyValue:IEntityRefId<string>, IEntityWithId<string>
	{
		public string Id { get; set; }
		public List<string> Values { get; set; } // List of values for this key
	}

}
