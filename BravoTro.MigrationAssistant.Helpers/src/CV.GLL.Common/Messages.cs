using System;
using System.Text;
using BravoTro.MigrationAssistant.Helpers.Storage;

namespace CV.GLL.Common
{
    /// <summary>
    /// A message sent over the pipe between the assistant and its MAPI helper.
    /// </summary>
    public interface IMessage
    {
    }

    /// <summary>
    /// Asks the other end to run Action with Data, or tells it the result of one; MessageId lets
    /// the sender match the reply to its request.
    /// </summary>
    public class ActionMessage : IMessage
    {
        public string Action { get; set; }
        public string Data { get; set; }
        public Guid MessageId { get; set; }
    }

    /// <summary>
    /// The bytes that go over the pipe: the message as XML (StorageHelper's serialization), in UTF-8.
    /// </summary>
    public static class MessageSerializers
    {
        public static byte[] SerializeMessage(IMessage message)
        {
            return Encoding.UTF8.GetBytes(StorageHelper.SerializeData(message));
        }

        public static IMessage DeserializeMessage(byte[] message)
        {
            return StorageHelper.DeserializeString<ActionMessage>(Encoding.UTF8.GetString(message));
        }
    }

    /// <summary>
    /// Carries an object as the Data of an ActionMessage: its XML serialization in Base64.
    /// </summary>
    public static class Base64SerializationExtensions
    {
        public static string SerializeToBase64(this object data)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(StorageHelper.SerializeData(data)));
        }

        public static T DeserializeFromBase64<T>(this string data)
        {
            return StorageHelper.DeserializeString<T>(Encoding.UTF8.GetString(Convert.FromBase64String(data)));
        }
    }
}
