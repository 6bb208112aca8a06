/*
 * Holds one compile-time string constant, an HTTPS address, in a static partial class.
 */
using System.Text.Json;
using Server76.Logic.Managers;
using Server76.Common.Data;

namespace Server76.Logic.Data.WebMessages.Managers;

public static partial class MtxSeedData
{
    /// <summary>
    /// Being const, this value is built into each calling assembly when that assembly is compiled.
    /// </summary>
    public const string CatalogMetadata = "https://titlestorage.bethesda.net/public/957a9cef-bd8d-480d-8595-2305b6d19555/pc/3/522A3259ADE8B756E6D67402E2235DD784D5518C3F9E2964A433F16391E34508/8adbc9c2f82df159ecbdbd2deda7b31e";
}
