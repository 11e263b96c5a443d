/*
 * Serializable data contract holding one string item, which starts empty rather than null.
 */
using System;
using System.Runtime.Serialization;

namespace GALLANIX.Common.Types
{
    [Serializable]
    [DataContract]
    public class Alias
    {
        [DataMember]
        public string item { get; set; }

        public Alias()
        {
            item = "";
        }
    }
}
