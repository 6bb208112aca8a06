/*
 * Collects what is known about one cell for display: its identity and optional grid coordinates,
 * placed objects, navmesh triangles and free-form notes. Summary turns these into a short
 * multi-line text. The two Describe overloads produce one uniform label format, used by the
 * summary and by CellVisualObject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;
using Server76.Common;
namespace Server76.Logic.ESM.Raw;
public sealed class CellVisualPlan
{
    public UInt32 CellFormId { get; set; }

        public String CellSignature { get; set; }

        public String CellEditorId { get; set; }

        public UInt32 WorldSpaceFormId { get; set; }

        /// <summary>
        /// Nullable so an unset coordinate can be told apart from cell 0.
        /// </summary>
        public Int32? CellX { get; set; }

        public Int32? CellY { get; set; }

        public readonly List<CellVisualObject> Objects = new List<CellVisualObject>();

        public readonly List<CellVisualNavTriangle> Navmesh = new List<CellVisualNavTriangle>();

        public readonly List<String> Notes = new List<String>();

        /// <summary>
        /// Rebuilt from the current lists on every read; an object counts as renderable when it has
        /// at least one model path, and the final line break is trimmed.
        /// </summary>
        public String Summary
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine($"Cell: {Describe(CellSignature, CellFormId, CellEditorId)}");
                sb.AppendLine($"Placed refs: {Objects.Count}");
                sb.AppendLine($"Placed NPC refs: {Objects.Count(o => o.IsActorReference)}");
                sb.AppendLine($"Renderable model refs: {Objects.Count(o => o.ModelPaths.Count != 0)}");
                sb.AppendLine($"Model paths: {Objects.Sum(o => o.ModelPaths.Count)}");
                sb.AppendLine($"Navmesh triangles: {Navmesh.Count}");
                return sb.ToString().TrimEnd();
            }
        }

        /// <summary>
        /// Prints the signature, the form id as 8 hex digits and the editor id in quotes only when
        /// not blank: id 0x1A2B with editor id Foo gives SIG 0x00001A2B "Foo". A null form gives
        /// "&lt;unresolved&gt;".
        /// </summary>
        public static String Describe(TESForm form)
        {
            return form == null ? "<unresolved>" : $"{form.Signature} 0x{form.FormId:X8}{(String.IsNullOrWhiteSpace(form.EditorId) ? "" : " \"" + form.EditorId + "\"")}";
        }

        /// <summary>
        /// Same format from loose values; a zero form id counts as unresolved and a null signature
        /// prints as ????.
        /// </summary>
        public static String Describe(String signature, UInt32 formId, String editorId)
        {
            return formId == 0 ? "<unresolved>" : $"{signature ?? "????"} 0x{formId:X8}{(String.IsNullOrWhiteSpace(editorId) ? "" : " \"" + editorId + "\"")}";
        }
}
