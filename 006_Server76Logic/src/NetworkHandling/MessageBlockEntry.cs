/*
 * Pairs message bytes with callbacks that RollingRMSGWindow hands out once, at first send.
 */
using System.Collections.Generic;

namespace Server76.Logic.NetworkHandling
{
    public class MessageBlockEntry
    {
        public byte[] MessageData { get; set; }
        public List<System.Action> Callbacks { get; set; } = new List<System.Action>();
    }
}
