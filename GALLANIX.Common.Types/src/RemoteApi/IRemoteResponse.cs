/*
 * Generic response shape that pairs read-only credentials of type TCredentials with a result of
 * type TResult.
 */
namespace GALLANIX.Common.Types.RemoteApi
{
	public interface IRemoteResponse<TCredentials, TResult>
	{
		TCredentials Credentials { get; }
		TResult Result { get; }
	}
}
