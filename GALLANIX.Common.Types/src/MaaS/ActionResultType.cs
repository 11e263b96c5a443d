/*
 * Enumerates action outcomes, valued 0 through 3 in declaration order.
 */
namespace GALLANIX.Common.Types.MaaS
{
	public enum ActionResultType
	{
		Success,
		Canceled,
		Error,
		RetryableError
	}
}
