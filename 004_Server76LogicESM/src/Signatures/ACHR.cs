/*
 * Declares ACHR as a REFR with no fields or parsing of its own; both constructors defer entirely
 * to the REFR constructors.
 */
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.Services.ServiceClasses;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.IO;
using Server76.Common;

namespace Server76.Logic.ESM.Signatures;
public class ACHR : REFR
{
    public ACHR()
    {
        
    }
    public ACHR(string signature, BinaryReader reader, long baseOffset) : base(signature, reader, baseOffset)
    {
    }
}
