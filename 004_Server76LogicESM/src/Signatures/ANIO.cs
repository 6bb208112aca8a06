/*
 * Reads an animation-object record: Load walks the subrecords in order, storing the editor id and
 * the BNAM string. Model subrecords are passed to a shared MODL loader, and anything else is
 * reported and skipped.
 */
using Server76.Common;
using Server76.Logic.ESM.ESMProcessor;
using Server76.Logic.ESM.SubSignatures;
using Server76.Logic.Services.ServiceClasses;
using System;
using System.Collections.Generic;
using System.IO;

namespace Server76.Logic.ESM.Signatures;

public class ANIO : TESForm
{
    public string? Unloadevent { get; set; }

    public MODL Modelgroup { get; set; } = new();

    public ANIO() : base() { }

    public ANIO(string signature, BinaryReader reader, long baseOffset)
      : base(signature, reader, baseOffset)
    { }

    public override void Load()
    {
      List<FieldData> fields = GetFields();
      for (int i = 0; i < fields.Count; i++)
      {
        var field = fields[i];
        switch (field.Signature)
        {
          case "EDID":
            EditorId = field.Reader.ReadNullTerminatedString();
            break;
          case "BNAM":
            Unloadevent = field.Reader.ReadNullTerminatedString();
            break;
          // Model tags all load into the same Modelgroup instance; any other tag is reported to
          // ESMImporter and consumed by its length.
          default:
            if (MODL.Tags.Contains(field.Signature))
            {
              Modelgroup.Load(field.Reader, field.Signature, this);
              break;
            }
            ESMImporter.ReportMissingField(field.Signature, Signature);
            field.Reader.ReadBytes(field.Length);
            break;
        }
        field.Check();
      }
    }
  }
