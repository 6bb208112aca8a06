/*
 * Sends a 16-bit count followed by that many recipe values, each encoded through the
 * constructible-object index helpers on BitStream.
 */
using System.Collections.Generic;
using Server76.Logic.Common.BitStream;
using Server76.Logic.Data.Snapshots.Structs;

namespace Server76.Logic.Data.Snapshots.Messages;

[MessageTypeId(MessageType.SyncAllRecipesMessage)]
public class SyncAllRecipesMessage : BaseGameNetworkMessage
{
    /// <summary>
    /// Set only when decoding. GetBytes writes Recipes.Count cast to ushort, so this value is
    /// ignored on write.
    /// </summary>
    public ushort RecipeCount { get; set; }

    public List<uint> Recipes { get; set; } = [];

    public SyncAllRecipesMessage(BitStream reader)
        : base(reader)
    {
        RecipeCount = reader.ReadUInt16();
        for (var i = 0; i < RecipeCount; i++)
        {
            Recipes.Add(reader.ReadConstructibleObjectIndex());
        }
    }

    public SyncAllRecipesMessage()
    {
    }

    public override byte[] GetBytes()
    {
        var message = CreateStream();
        message.WriteUInt16((ushort)Recipes.Count);
        foreach (var recipe in Recipes)
        {
            message.WriteConstructibleObjectIndex(recipe);
        }

        return message.GetBytes();
    }
}
