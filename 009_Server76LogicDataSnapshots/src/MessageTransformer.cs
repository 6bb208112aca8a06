/*
 * Maps network message type codes to concrete BaseGameNetworkMessage classes discovered by
 * reflection, then uses that mapping to decode incoming messages and to create outgoing ones.
 * InitMessages must run first to fill both lookup tables, and after Dispose every lookup returns
 * null until InitMessages runs again. FindMessage resolves a MessageType through MessageTypeToId
 * and then MessageTypeIdToType. ParseMessage wraps each message's bytes in a BitStream and hands
 * it to GetMessage, which builds the instance and records how many bits were left unread.
 */
using System.Reflection;
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Messages;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots;
#nullable disable

public static class MessageTransformer
{
    /// <summary>
    /// The same attribute instance is the key here and the value in MessageTypeToId, so the two
    /// tables only stay consistent if both are filled together in InitMessages.
    /// </summary>
    private static readonly Dictionary<MessageTypeId, System.Type> MessageTypeIdToType = new Dictionary<MessageTypeId, System.Type>();
    private static readonly Dictionary<MessageType, MessageTypeId> MessageTypeToId = new Dictionary<MessageType, MessageTypeId>();

    public static BaseGameNetworkMessage GetMessage(
        MessageType messageType,
        BitStream reader,
        int size,
        byte[] packet,
        bool inDevTools)
    {
        BaseGameNetworkMessage instance = null;
        // A message with the default type and an empty payload is treated as PlayerConnectMsg.
        if (messageType == default(MessageType) && size == 0)
            messageType = MessageType.PlayerConnectMsg;
        System.Type message = FindMessage(messageType);
        // An unregistered type yields null, which the Sequence overload of ParseMessage skips.
        if (message != null)
        {
            instance = TypeHelpers.GetInstance<BaseGameNetworkMessage>(message, reader);
            instance.MessageType = messageType;
            instance.SetComponentBuffer(packet);
            if (instance.GetType() == typeof (ExceptionMessage))
                Logging.Write(LogLevel.Error, "Error: Message received has a type but is processed as a null message. Type: {0}", messageType.ToString());
            uint position = reader.Position;
            uint bitLength = reader.BitLength;
            instance.BitPosition = position;
            instance.BitLength = bitLength;
            // For example, with BitLength 64 and Position 50 the remainder is 14, which is over 8,
            // so the message is logged and marked incomplete; up to 8 unread bits pass without a
            // warning.
            instance.BitRemainder = bitLength - position;
            if ((bitLength - position) > 8U)
            {
                Logging.Write(LogLevel.Error, "Warning: Message {0}[0x{4}] did not use up its buffer, used: {1} bits, length: {2} bits, remainder {3} bits", instance.GetType().Name, position, bitLength, bitLength - position, ((uint) messageType).ToString("X4"));
                instance?.MarkIncomplete();
            }
            // Overflow is checked separately, so a message can be marked both incomplete and
            // overflowed.
            if (reader.HasOverFlowed)
                instance.MarkOverflow(reader.TotalRead, bitLength);
        }
        return instance;
    }

    /// <summary>
    /// MessageType comes from GetIdOfType, so T must carry a registered MessageTypeId attribute.
    /// </summary>
    public static T New<T>() where T : BaseGameNetworkMessage, new()
    {
        T obj = new T()
        {
            MessageType = GetIdOfType(typeof(T)),
            Channel = 1,
            MessageFlag = 0
        };
        return obj;
    }

    /// <summary>
    /// Unlike New&lt;T&gt;, this leaves Channel and MessageFlag at their defaults and returns null
    /// for an unknown type.
    /// </summary>
    public static BaseGameNetworkMessage New(MessageType messageType)
    {
        System.Type message = FindMessage(messageType);
        if (message != null)
        {
            BaseGameNetworkMessage instance = TypeHelpers.GetInstance<BaseGameNetworkMessage>(message);
            instance.MessageType = messageType;
            return instance;
        }
        return null;
    }

    public static T New<T>(Action<T> applyAfterCreation) where T : BaseGameNetworkMessage, new()
    {
        T obj = new T()
        {
            MessageType = GetIdOfType(typeof(T)),
            MessageFlag = 0,
            Channel = 1
        };
        // The callback runs after the defaults are set, so it can override Channel or MessageFlag.
        applyAfterCreation(obj);
        return obj;
    }

    public static void Dispose()
    {
        MessageTransformer.MessageTypeIdToType.Clear();
        MessageTransformer.MessageTypeToId.Clear();
    }

    public static System.Type FindMessage(MessageType messageId)
    {
        MessageTypeId messageTypeId;
        System.Type type;
        return MessageTransformer.MessageTypeToId.TryGetValue(messageId, out messageTypeId) && MessageTransformer.MessageTypeIdToType.TryGetValue(messageTypeId, out type) ? type : null;
    }

    /// <summary>
    /// Linear search over the registered types; for an unregistered type FirstOrDefault gives a
    /// pair with a null key, and reading Value then throws.
    /// </summary>
    public static MessageType GetIdOfType(System.Type type) => MessageTransformer.MessageTypeIdToType.FirstOrDefault<KeyValuePair<MessageTypeId, System.Type>>(item => item.Value == type).Key.Value;

    public static bool InitMessages()
    {
        // Returns early if the tables are already filled, so repeated calls do no work.
        if (MessageTransformer.MessageTypeIdToType.Count > 0)
            return true;
        IEnumerable<System.Type> types = Assembly.GetExecutingAssembly().GetTypes().Where<System.Type>(myType => myType.IsClass && !myType.IsAbstract && myType.IsSubclassOf(typeof(BaseGameNetworkMessage)));
        if (types.Any<System.Type>())
        {
            foreach (System.Type key in types)
            {
                MessageTypeId customAttributes = key.GetCustomAttributes<MessageTypeId>().FirstOrDefault<MessageTypeId>();
                // Classes without the attribute are ignored; if two classes share a Value, the
                // first one enumerated keeps it and the later one is not registered.
                if (customAttributes != null && MessageTransformer.MessageTypeToId.TryAdd(customAttributes.Value, customAttributes))
                    MessageTransformer.MessageTypeIdToType.TryAdd(customAttributes, key);
            }
        }
        else
            Logging.Write(LogLevel.Error, "No basegame messages could be found in any of the loaded assemblies. Are all DLL's present in the directory?!");
        return MessageTransformer.MessageTypeIdToType.Count > 0;
    }

    public static IEnumerable<BaseGameNetworkMessage> ParseMessage(Sequence seq, bool inDevTools)
    {
        foreach (UnprocessedMessage unprocessedMessage in seq.UnprocessedMessages)
        {
            BaseGameNetworkMessage gameNetworkMessage = MessageTransformer.ParseMessage(unprocessedMessage, inDevTools);
            if (gameNetworkMessage != null)
                yield return gameNetworkMessage;
        }
    }

    public static BaseGameNetworkMessage ParseMessage(UnprocessedMessage message, bool inDevTools)
    {
        try
        {
            BitStream reader = new BitStream(message.Bytes, false);
            BaseGameNetworkMessage gameNetworkMessage = MessageTransformer.GetMessage(message.Type, reader, message.Bytes.Length, message.Bytes, inDevTools);
            if (gameNetworkMessage != null)
            {
                gameNetworkMessage.Channel = message.Channel;
                gameNetworkMessage.MessageFlag = message.Flags;
            }
            return gameNetworkMessage;
        }
        catch (Exception ex)
        {
            Logging.Write(LogLevel.Error, "Error parsing RMSG - {0}", ex);
            // Any failure while reading or constructing is logged and turned into an
            // ExceptionMessage that keeps the raw bytes, channel, flags and type, so callers still
            // receive a message.
            return new ExceptionMessage()
            {
                Exception = ex,
                Channel = message.Channel,
                ComponentBuffer = message.Bytes,
                MessageFlag = message.Flags,
                MessageType = message.Type
            };
        }
    }

    /// <summary>
    /// Lists every registered type code, which is empty before InitMessages or after Dispose.
    /// </summary>
    public static List<MessageType> GetAllIDs() => MessageTransformer.MessageTypeToId.Keys.ToList<MessageType>();
}
