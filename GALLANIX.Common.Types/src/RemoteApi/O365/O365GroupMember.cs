/*
 * Links a group's object id to the object id of one of its members.
 */
using System;

namespace GALLANIX.Common.Types.RemoteApi.O365 {
    public class O365GroupMember {
        public Guid GroupObjectId { get; set; }
        public Guid GroupMemberObjectId { get; set; }
    }
}
