/*
 * Immutable remote result that pairs credentials with a typed value, both set only in the
 * constructor. The non-generic form has an int result that is always zero, so it carries just the
 * credentials.
 */
using System.Net;
using GALLANIX.Common.Types;

namespace GALLANIX.Common.Types.RemoteApi.O365 {
    public class O365Response<TResult> : IRemoteResponse<NetworkCredential, TResult> {
        public NetworkCredential Credentials { get; private set; }
        public TResult Result { get; private set; }

        public O365Response(NetworkCredential credentials, TResult result) {
            this.Credentials = credentials;
            this.Result = result;
        }

    }

    public class O365Response : O365Response<int> {

        public O365Response(NetworkCredential credentials)
            : base(credentials, default(int)) {

        }

    }
}
