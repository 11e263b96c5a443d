/*
 * Bit flags for action types. Composite members such as RU, CRUD and LicenseAdmin are sums of
 * single bits, so combined rights can be tested with bitwise AND.
 */
using System;

namespace GALLANIX.Common.Types.MaaS
{
	[Flags]
	public enum ActionType
	{
		None = 0,
		//Crud
		Create = 1,
		Read = 2,
		Update = 4,
		RU = Read + Update,
		Delete = 8,
		CRUD = Create + Read + Update + Delete,
		SyncCProvider = 16,
		/// <summary>
		/// Evaluates to 32, a bit of its own; CProviderAdmin therefore totals 63 (32 + 16 + 15),
		/// and LicenseAdmin totals 194.
		/// </summary>
		ProcessCProviderActions = SyncCProvider + 16,
		CProviderAdmin = ProcessCProviderActions + SyncCProvider + CRUD,
		AssignLicense = 64,
		UnassignLicense = 128,
		LicenseAdmin = AssignLicense + UnassignLicense + Read,
		ResetCPUserPassword = 256
	}
}
