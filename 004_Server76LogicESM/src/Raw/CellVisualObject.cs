/*
 * Describes one placed reference in a cell visual plan: reference and base form identity,
 * transform, model and material-swap data, optional light values, and derived flags and display
 * labels.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Server76.Common;
namespace Server76.Logic.ESM.Raw;
public sealed class CellVisualObject
{
    public UInt32 ReferenceFormId { get; set; }

        public String ReferenceSignature { get; set; }

        public String ReferenceEditorId { get; set; }

        public UInt32 BaseFormId { get; set; }

        public String BaseSignature { get; set; }

        public String BaseEditorId { get; set; }

        public Vector3 Position { get; set; }

        public Vector3 Rotation { get; set; }

        public Single Scale { get; set; } = 1.0f;

        /// <summary>
        /// Readonly field: callers add to the one list; an object with none counts as
        /// non-renderable in CellVisualPlan.Summary.
        /// </summary>
        public readonly List<String> ModelPaths = new List<String>();

        public UInt32 ReferenceMaterialSwapId { get; set; }
        public UInt32 BaseMaterialSwapId { get; set; }
        /// <summary>
        /// Pairs of strings appended by callers; the list itself cannot be replaced.
        /// </summary>
        public readonly List<(String, String)> MaterialSubstitutions = new List<(String, String)>();

        public String RaceSkeletonPath { get; set; }

        /// <summary>
        /// True only when a skeleton path is set and non-empty.
        /// </summary>
        public Boolean IsModularRobot => !String.IsNullOrEmpty(RaceSkeletonPath);

        public Vector3? LightColor { get; set; }

        public Single LightRadius { get; set; }

        /// <summary>
        /// Both labels go through CellVisualPlan.Describe, so a zero form id shows as
        /// "&lt;unresolved&gt;".
        /// </summary>
        public String ReferenceText => CellVisualPlan.Describe(ReferenceSignature, ReferenceFormId, ReferenceEditorId);

        public String BaseText => CellVisualPlan.Describe(BaseSignature, BaseFormId, BaseEditorId);

        /// <summary>
        /// Exact, case-sensitive match on the reference signature.
        /// </summary>
        public Boolean IsActorReference => String.Equals(ReferenceSignature, "ACHR", StringComparison.Ordinal);

        public Boolean IsCocMarker => BaseFormId == 0x32;
}
