/*
 * Generic request shape that pairs read-only credentials of type TCredentials with a body of type
 * TBody.
 */
namespace GALLANIX.Common.Types.RemoteApi
{
	public interface IRemoteRequest<TCredentials, TBody>
	{
		TCredentials Credentials { get; }
		TBody Body { get; }
	}
}
