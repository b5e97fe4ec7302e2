/*
 * Holds one entry parsed from a directory listing: its name, size, owner, group, permissions, type
 * and raw line. The listing parsers fill both times directly through their internal UTC fields.
 */
using System;

namespace SolvaFen.Client
{
	public class DirItem : EventArgs
	{
		/// <summary>
		/// Reading converts to local time only when Zone is ZoneLocal. Setting stores the value as
		/// given, with no conversion.
		/// </summary>
		public DateTime	ModificationTime
		{
			get
			{
				if (Zone == TimezonesEnum.ZoneLocal)
					return ModificationTimeUtc.ToLocalTime();
				else
					return ModificationTimeUtc;
			}
			set
			{
				ModificationTimeUtc = value;
			}
		}
		public DateTime	AccessTime
		{
			get
			{
				if (Zone == TimezonesEnum.ZoneLocal)
					return AccessTimeUtc.ToLocalTime();
				else
					return AccessTimeUtc;
			}
			set
			{
				AccessTimeUtc = value;
			}
		}
		public string	Name = "";
		public string	AdditionalName = "";
		public string	FullLine = "";
		public long		Size = 0;
		public string	Owner = "";
		public string	Group = "";
		public string	Permissions = "";
		internal DateTime		ModificationTimeUtc = new DateTime(1970,1,1);
		internal DateTime		AccessTimeUtc = new DateTime(1970,1,1);
		public object	Tag = null;
		public string	Extra1 = "";
		public string	Extra2 = "";
		public string	Extra3 = "";
		public DirItemTypes Type = DirItemTypes.Unknown;
		internal TimezonesEnum	Zone;
	}
}
