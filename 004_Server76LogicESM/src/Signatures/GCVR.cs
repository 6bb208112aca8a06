/*
 * Holds a landscape-textures form id, but Load is empty, so no field is parsed and
 * Landscapetextures keeps its default unless something else sets it.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;

namespace Server76.Logic.ESM.Signatures;

public class GCVR : TESForm
{
    public GCVR() : base()
    {
    }

    public GCVR(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }

    public uint Landscapetextures { get; set; }

    public override void Load()
    {
    }


}
