/*
 * Envelope describing an action on an entity. FromObject names the entity after the compile-time
 * type T rather than the runtime type of data. It leaves EntityId, Action and Message at their
 * defaults.
 */
using System;

namespace GALLANIX.Common.Types.SignalR
{
    public class EntityMessage
    {
        public Guid EntityId { get; set; }
        public string EntityName { get; set; }
        public string EntityNamespace { get; set; }

        public EntityMessageActionType Action { get; set; }

        public string Message { get; set; }
        public Object Data { get; set; }

        public static EntityMessage FromObject<T>(T data)
        {
            var type = typeof(T);
            return new EntityMessage()
            {
                EntityNamespace = type.Namespace,
                EntityName = type.Name,
                Data = data
            };
        }
    }
}
