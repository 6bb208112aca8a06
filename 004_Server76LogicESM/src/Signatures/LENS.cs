/*
 * Declares a lens form whose Load reads nothing, so its three properties keep their default
 * values.
 */
using System.ComponentModel.DataAnnotations;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Common;
using Server76.Logic.Services.ServiceClasses;
using System.Runtime.CompilerServices;

namespace Server76.Logic.ESM.Signatures;

/// <summary>
/// LENS
/// Fallout 76 LENS_ID
/// </summary>
public class LENS : TESForm
{
    public LENS ()
    {
    }

    public LENS (string signature, BinaryReader reader, long baseOffset) : base (signature, reader, baseOffset)
    {
    }

    public float Colorinfluence { get; set; }

    public float Fadedistanceradiusscale { get; set; }

    public uint Count { get; set; }

    /// <summary>
    /// The body is empty: no subfield is read, EDID included, so EditorId is not set here.
    /// </summary>
    public override void Load ()
    {
    }
}
