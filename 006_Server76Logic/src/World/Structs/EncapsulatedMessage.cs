/*
 * Wraps an outgoing game message as its serialized bytes plus the channel, flag byte and optional
 * callback used to send it. The constructor fills these only when a message is given and the owner
 * id is non-zero; otherwise Message stays null, Channel 1 and MessageFlag 138.
 */
using System;
using System.Collections.Generic;
using Server76.Logic.Common;
using Server76.Logic.Data.Snapshots;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.World.Structs
{
    public class EncapsulatedMessage
    {
        /// <summary>
        /// Static, so one list is shared by every instance.
        /// </summary>
        public static List<byte> channelInUse = new List<byte>();
        public byte Channel { get; set; } = 1;
        public Action Callback { get; set; }
        public byte[] Message { get; set; }
        public bool IgnoreMe { get; set; }
        public byte MessageFlag { get; set; } = 138;
        public MessageType MessageType { get; set; }

        public EncapsulatedMessage(BaseGameNetworkMessage message, ushort ownerClientId, Action callback = null)
        {
            if (message != null && ownerClientId != 0)
            {
                var streamDiag = string.Empty;
                // A component buffer takes priority; if it is null, the ??= below falls back to
                // GetBytes, as it does for every other message.
                if (message.UseComponentBuffer)
                {
                    Message = message.ComponentBuffer;
                }
                else
                {
                    // streamDiag names the stream type only for large transfers, or batched-chunk
                    // when there is no stream, for the verbose log below.
                    if (message is StartLargeDataTransferMsg ld)
                    {
                        streamDiag = ld.DataStream?.GetType().Name ?? "batched-chunk";
                    }
                }

                Message ??= message.GetBytes();
                SetChannelMeta(message, callback);
                // Duel messages are logged at Info with the full byte dump in hex.
                if (message is ActiveDuelClientMsg adm)
                {
                    var ad = adm.ActiveDuelMessage;
                    Logging.Write(LogLevel.Info,
                        "OUT ActiveDuelClientMsg type={0} challenged=0x{1:X8} requester=0x{2:X8} ante={3} cut={4} len={5} channel={6} flags=0x{7:X2} bytes={8}",
                        ad?.DuelMessageType,
                        ad?.ChallengedId ?? 0,
                        ad?.RequesterId ?? 0,
                        ad?.Ante ?? 0,
                        ad?.AnteServerCut ?? 0,
                        Message?.Length ?? 0,
                        Channel,
                        MessageFlag,
                        Message != null ? Convert.ToHexString(Message) : string.Empty);
                }

                Logging.Write(LogLevel.Verbose, "Encapsulated Message for Type {0} ({4}), Length {1}, Channel {2}, Flags {3}", MessageType, Message.Length, Channel, MessageFlag, streamDiag);
            }
        }

        private void SetChannelMeta(BaseGameNetworkMessage message, Action callback)
        {
            Callback = callback;
            MessageType = message.MessageType;
            // Channel 1 from the message is treated as unset and replaced by defaultChannel, which
            // nothing in this class changes from 1.
            Channel = message.Channel != 1
                ? message.Channel
                : defaultChannel;

            // Only a positive flag overrides the default 138; zero keeps it.
            if (message.MessageFlag > 0)
            {
                MessageFlag = message.MessageFlag;
            }
        }

        public override string ToString()
        {
            return ObjectToString.ToString(this);
        }

        private static byte defaultChannel = 1;
    }
}
