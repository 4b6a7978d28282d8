using System;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.ComponentModel;


#pragma warning disable 1591

namespace SQLite
{
	[Flags]
	public enum SQLiteOpenFlags
	{
		ReadOnly = 0x00000001,
		ReadWrite = 0x00000002,
		Create = 0x00000004,

		NoMutex = 0x00008000,
		FullMutex = 0x00010000,
		SharedCache = 0x00020000,
		PrivateCache = 0x00040000,
		ProtectionComplete = 0x00100000,
		ProtectionCompleteUnlessOpen = 0x00200000,
		/// <summary>
		/// Equals ProtectionComplete | ProtectionCompleteUnlessOpen (0x100000 | 0x200000), so a
		/// HasFlag test for either of those is also true for this value; compare exact values
		/// instead.
		/// </summary>
		ProtectionCompleteUntilFirstUserAuthentication = 0x00300000,
		ProtectionNone = 0x00400000
	}
	
	[Flags]
	public enum CreateFlags
	{
		None = 0,
		ImplicitPK = 0x1,    // create a primary key for field called 'Id' (Orm.ImplicitPkName)
		ImplicitIndex = 0x2,    // create an index for fields ending in 'Id' (Orm.ImplicitIndexSuffix)

		AllImplicit = 0x3,     // do both above

		AutoIncPK = 0x4     // force PK field to be auto inc
	}
}
