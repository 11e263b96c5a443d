/*
 * Contract for models that expose a read-only Guid identifier through Id.
 */
using System;

namespace GALLANIX.Common.Types.MaaS
{
	public interface IMaaSModel
	{
		Guid Id { get; }
	}
}
