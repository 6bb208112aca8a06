/*
 * Record of a FormID, an owner and a flags byte, with FormID marked as the data-annotation key.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Server76.Logic.ESM
{
    public class OwnerStruct()
    {
        [Key]
        public uint FormID { get; set; }

        public uint Owner { get; set; }

        public byte Flags { get; set; }
    }
}
