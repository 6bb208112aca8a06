/*
 * Encodes the hacking game's state: a guess count, a counted list of words with their positions,
 * then a counted list of short garbage strings. Each count is read before its items. GameWord
 * reads and writes one word entry inside the same stream, so its layout is part of this message's
 * layout. A trailing byte appears only when the garbage list is not empty.
 */
using Server76.Common.Attributes;
using Server76.Logic.Data.Snapshots.Structs;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;

namespace Server76.Logic.Data.Snapshots.Messages;
[MessageTypeId(MessageType.HackingGameNet_GameStateMessage)]
public class HackingGameNetGameStateMessage : BaseGameNetworkMessage
{
    public byte Guesses { get; set; }
    [ToStringExclude]
    public List<GameWord> GameWords { get; set; }
    [ToStringExclude]
    public ushort GameWordCount { get; set; }
    [ToStringExclude]
    public List<string> GeneratedGarbageChars { get; set; }
    [ToStringExclude]
    public ushort GarbageWordsCount { get; set; }

    public HackingGameNetGameStateMessage(BitStream reader) : base(reader)
    {
        Guesses = reader.ReadByte();
        GameWordCount = reader.ReadUInt16();
        GameWords = new List<GameWord>();

        for (int i = 0; i < GameWordCount; i++)
            GameWords.Add(new GameWord(reader));

        GarbageWordsCount = reader.ReadUInt16();
        GeneratedGarbageChars = new(GarbageWordsCount);
        for (int i = 0; i < GarbageWordsCount; i++)
            GeneratedGarbageChars.Add(reader.ReadString(1u));
        // The byte after the garbage list is read and thrown away, but only when at least one
        // entry was read. GetBytes writes a zero in that spot under the same condition.
        if (GarbageWordsCount > 0)
            reader.ReadByte();
    }

    public HackingGameNetGameStateMessage()
    {
        GameWords = new List<GameWord>();
        GeneratedGarbageChars = new List<string>();
    }

    public override byte[] GetBytes()
    {
        var writer = CreateStream();

        writer.WriteByte(Guesses);
        // The counts come from the lists, not from GameWordCount or GarbageWordsCount, so those
        // two properties matter only after reading. A list with more than 65535 entries wraps its
        // ushort count.
        writer.WriteUInt16((ushort)GameWords.Count);

        foreach (var gameWord in GameWords)
            gameWord.WriteBytes(writer);

        writer.WriteUInt16((ushort)GeneratedGarbageChars.Count);

        foreach (var garbageWord in GeneratedGarbageChars)
            writer.WriteString(garbageWord);

        if (GeneratedGarbageChars.Count > 0)
            writer.WriteByte(0);

        return writer.GetBytes();
    }
}

/// <summary>
/// Holds one game word and its ushort position. It is read and written in place, inside the parent
/// message's stream, between the word count and the garbage list.
/// </summary>
public class GameWord : ObjectToStringBase
{
    public string Word { get; set; }
    public ushort Position { get; set; }

    public GameWord(BitStream reader)
    {
        Word = reader.ReadNullTerminatedString();
        Position = reader.ReadUInt16();
    }

    public GameWord() { }

    public GameWord(string word, ushort position)
    {
        Word = word;
        Position = position;
    }

    public void WriteBytes(BitStream writer)
    {
        writer.WriteBitMsgStringAligned(Word);
        writer.WriteUInt16(Position);
    }
}
