/*
 * Carries the value of one script property. The property reader fills only the member or list that
 * matches the property's type, so the rest stay null, zero or false. Nested structures reuse
 * Properties and ScriptArray recursively.
 */
using System;
using System.Collections.Generic;

namespace Server76.Logic.ESM.SubSignatures
{
	[Serializable]
	public class PropertyDataStruct
	{
        public VMADObjectData ObjectData { get; set; }
        public string LenStringData { get; set; }
        public int Int32Data { get; set; }
		public float FloatData { get; set; }
		public bool BooleanData { get; set; }
		public List<VMAD.VmadPropertyStruct> Properties { get; set; }
		public List<VMAD.VmadDataStruct> ObjectDataArray { get; set; }
		public List<string> LenStringDataArray { get; set; }
		public List<int> Int32DataArray { get; set; }
		public List<float> FloatDataArray { get; set; }
		public List<bool> BooleanDataArray { get; set; }
		public List<VMAD.ScriptpropertiesStruct> ScriptArray { get; set; }
	}
}
