/*
 * Attribute that carries a MessageType value, set by its constructor and changeable afterwards.
 */
using System;

namespace Server76.Logic.Data.Snapshots.Structs
{
    public class MessageTypeId : System.Attribute
    {
        public MessageType Value { get; set; }

        public MessageTypeId(MessageType id)
        {
            Value = id;
        }

        override public string ToString()
        {
            // The text form is the value cast to uint, written as decimal digits.
            return ((uint)Value).ToString();
        }
    }
}
