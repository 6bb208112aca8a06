/*
 * Reads a keyword list in two steps: KSIZ stores the count, and a later KWDA reads that many uint
 * values and appends them to Keywords. If KWDA comes without a prior KSIZ, the count is zero and
 * nothing is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Server76.Logic.ESM.ESMProcessor;

namespace Server76.Logic.ESM.SubSignatures;

[Serializable]
public class KSIZ
{
    public uint Keywordcount { get; set; }
    public List<uint> Keywords { get; set; } = new List<uint>();

    public void Load(BinaryReader br, string field, TESForm parent)
    {
        switch (field)
        {
            case "KSIZ":
            {
                Keywordcount = br.ReadUInt32();
                break;
            }
            case "KWDA":
            {
                for (int count = 0; count < Keywordcount; count++)
                {
                    uint keyword = br.ReadUInt32();
                    Keywords.Add(keyword);
                }
                break;
            }
        }
    }
}
