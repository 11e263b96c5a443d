/*
 * Holds a protocol, server type, friendly name and version, all of which start null. Using
 * nullable enums lets a caller tell an unset value from a set one.
 */
using System;

namespace GALLANIX.Common.Types
{
    public class ServerVersionInfo
    {
        public EmailProtocol? Protocol;
        public EmailServerType? ServerType;
        public String ServerFriendlyName;
        public Version ServerVersionNumber;

        public ServerVersionInfo()
        {
            Protocol = null;
            ServerType = null;
            ServerFriendlyName = null;
            ServerVersionNumber = null;
        }
    }
}
