/*
 * Remote request carrying network credentials and a typed body. The non-generic form fixes the
 * body type to int.
 */
using System.Net;
using GALLANIX.Common.Types;

namespace GALLANIX.Common.Types.RemoteApi.O365 {
    public class O365Request<TBody> : IRemoteRequest<NetworkCredential, TBody> {
        public NetworkCredential Credentials { get; set; }
        public TBody Body { get; set; }
    }

    public class O365Request : O365Request<int> {
    }

}
