/*
 * Holds one navmesh triangle for a cell visual plan: three corner positions plus triangle and
 * cover flags.
 */
using System;
using System.Numerics;
using Server76.Common;
namespace Server76.Logic.ESM.Raw;
public sealed class CellVisualNavTriangle
{
        public Vector3 A { get; set; }

        public Vector3 B { get; set; }

        public Vector3 C { get; set; }

        public TriFlags Flags { get; set; }

        public CoverFlags CoverFlags { get; set; }
}
