/*
 * Builds a character-to-form-id table from "ChalkLetter_" STAT records, then spawns one object per
 * character to write text in the world. Init fills the shared static table and must run before
 * Generate, otherwise every character counts as unmapped and nothing is spawned. Generate places
 * glyphs left to right, 14 units apart along X, starting half the glyph width left of the given
 * position.
 */
using System.Linq;
using System.Numerics;
using Server76.Common.Common;
using Server76.Logic.Services.ServiceClasses;
using Server76.Logic.World.Managers;

namespace Server76.Logic.World.Helpers
{
    public static class WordSalad
    {
        public static void Init(WorldStateService world)
        {
            var letters = world.DataService.Query<ESM.Signatures.STAT>(item => item.EditorId != null && item.EditorId.StartsWith("ChalkLetter_")).ToList();
            foreach (var letter in letters)
            {
                var edid = letter.EditorId;
                
                // Used for capital H2
                if (edid.Contains("H2"))
                {
                    // The renamed id falls into the lower-case branch below and is stored under
                    // 'H', replacing any earlier entry for that key.
                    edid = "ChalkLetter_Lower_H";
                }
                
                // The prefix is 18 characters, so length 19 means exactly one trailing character,
                // used as the key without upper-casing, e.g. "ChalkLetter_Upper_Q" gives 'Q';
                // "ChalkLetter_Upper_Question" is longer and reaches the later branch.
                if (edid.StartsWith("ChalkLetter_Upper_") && edid.Length == 19)
                {
                    characters[edid[^1]] = letter.FormID;
                }
                else if (edid.StartsWith("ChalkLetter_Lower_") && edid.Length == 19)
                {
                    // Only lower-case names with exactly one character after the 18-character
                    // prefix are used. The last character, upper-cased, is the key, so lookups are
                    // case-insensitive.
                    characters[char.ToUpperInvariant(edid[^1])] = letter.FormID;
                }
                else if (edid.StartsWith("ChalkLetter_Math_"))
                {
                    // Strips the prefix, e.g. "ChalkLetter_Math_7" leaves "7", which is stored
                    // under '7'.
                    var mathEdid = edid["ChalkLetter_Math_".Length..];
                    if (mathEdid.Length == 1 && char.IsDigit(mathEdid[0]))
                    {
                        characters[mathEdid[0]] = letter.FormID;
                    }
                    else if (mathEdid == "Add")
                    {
                        characters['+'] = letter.FormID;
                    }
                    else if (mathEdid == "Subtract")
                    {
                        characters['-'] = letter.FormID;
                    }
                    else if (mathEdid == "Multiply")
                    {
                        characters['*'] = letter.FormID;
                    }
                    else if (mathEdid == "Divide")
                    {
                        characters['/'] = letter.FormID;
                    }
                }
                else if (edid == "ChalkLetter_Upper_Question")
                {
                    characters['?'] = letter.FormID;
                }
                else if (edid == "ChalkLetter_Line_01")
                {
                    // Subtract also writes '-', so whichever of the two records the query yields
                    // later wins.
                    characters['-'] = letter.FormID;
                }
            }
        }

        public static void Generate(WorldStateService world, Vector3 position, bool standing, string text, uint locationId, bool invert = false)
        {
            // Lying glyphs are turned 90 degrees about Y, converted to radians.
            var rotation = standing
                ? Vector3.Zero
                : new Vector3(0, 90, 0) * (MathF.PI / 180);
            
            if (invert)
            {
                rotation += new Vector3(0, 0, 180) * (MathF.PI / 180);
                // The extra 180 degrees about Z turns each glyph around, and the reversed string
                // places the last character first.
                text = new string(text.Reverse().ToArray());
            }
            
            // Only mapped characters count toward the width, but unmapped ones still advance the
            // cursor below, e.g. "AB C" gives drift 42 while the cursor moves 56.
            float drift = text.Count(c => characters.ContainsKey(char.ToUpperInvariant(c))) * 14;

            // Center the text around our position
            position += new Vector3(-drift / 2, 0, 0);
            
            foreach (var letter in text)
            {
                // Lookup upper-cases the character, so 'a' and 'A' share a glyph; unmapped
                // characters leave a 14-unit gap.
                if (!characters.TryGetValue(char.ToUpperInvariant(letter), out var character))
                {
                    position.X += 14;
                    continue;
                }

                // Create entity that belongs to us
                var entityID = world.PoolService.GetFreeID(PoolTypes.ENTITY);
                world.ObjectManager.CreateAndSpawnObject(entityID, character, character, 1f, rotation, position, locationId);
                position.X += 14;
            }
        }

        /// <summary>
        /// Init never clears this table, so calling it again only overwrites existing keys.
        /// </summary>
        private static readonly Dictionary<char, uint> characters = [];
    }
}
