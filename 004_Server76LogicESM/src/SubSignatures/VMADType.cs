namespace Server76.Logic.ESM.SubSignatures
{
    /// <summary>
    /// Type byte of a script property. 11 to 17 are arrays of the type ten below. The other names
    /// are further spellings of the same values that callers use.
    /// </summary>
    public enum VMADType : byte
    {
        None = 0,
        Object = 1,
        lenstring = 2,
        int32 = 3,
        floatvalue = 4,
        boolvalue = 5,
        /// <summary>A member of a struct; read as a struct.</summary>
        ScriptPropertyStruct1 = 6,
        ScriptPropertyStruct2 = 7,
        ArrayofObjects = 11,
        Arrayoflenstrings = 12,
        Arrayofint32 = 13,
        Arrayoffloats = 14,
        Arrayofbools = 15,
        ArrayofScriptPropertyStructs = 17,

        OBJECT = Object, Form = Object, vmObj = Object,
        String = lenstring,
        Int = int32, Int32 = int32, INT = int32, Integer = int32, vmInt = int32, vtInt = int32,
        Float = floatvalue, FLOAT = floatvalue, vmFloat = floatvalue,
        Bool = boolvalue, BOOL = boolvalue, Boolean = boolvalue, vmBool = boolvalue,
        StructMember = ScriptPropertyStruct1,
        Struct = ScriptPropertyStruct2,
        ArrayOfObject = ArrayofObjects, ArrayObject = ArrayofObjects, ObjectArray = ArrayofObjects,
        FormidArray = ArrayofObjects, vmObj_Array = ArrayofObjects,
        StringArray = Arrayoflenstrings,
        ArrayOfInt = Arrayofint32, IntArray = Arrayofint32,
        FloatArray = Arrayoffloats,
        BoolArray = Arrayofbools,
        ArrayOfStruct = ArrayofScriptPropertyStructs, ArrayOfStructs = ArrayofScriptPropertyStructs,
        Array_of_Struct = ArrayofScriptPropertyStructs, StructArray = ArrayofScriptPropertyStructs,
        StructList = ArrayofScriptPropertyStructs, ScriptArray = ArrayofScriptPropertyStructs,
        ScriptList = ArrayofScriptPropertyStructs, vmStruct_Array = ArrayofScriptPropertyStructs,
    }
}
