/*
 * Bit flags for entity message actions. Each member except None is one power of two, so members
 * can be combined.
 */
using System;

namespace GALLANIX.Common.Types.SignalR
{
	[Flags]
	public enum EntityMessageActionType
	{
		None = 0,
		Create = 1,
		Read = 2,
		Update = 4,
		Delete = 8
	}
}
