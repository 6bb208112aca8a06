using Server76.Common.Common;
using System.Linq;
using Server76.Common.Attributes;
using Server76.Logic.Common.FormIDRemapper.FormIndexLists;

namespace Server76.Logic.Common.FormTypes
{
    /// <summary>
    /// This is the basic TES form, all types derive from it. It only contains information found on all forms.
    /// </summary>
    public class TESForm : ObjectToStringBase
    {
        /// <summary>
        /// Must be provided by this constructor or the derived constructor
        /// </summary>
        public FormType FormType { get; set; }

        /// <summary>
        /// The unique identifier of a form object.
        /// </summary>
        public uint FormID { get; set; }

        /// <summary>
        /// The name of the form, ie ExampleASubFormTypeName
        /// </summary>
        public string? EditorID { get; set; }

        /// <summary>
        /// Numeric name of the form
        /// </summary>
        [ToStringExclude]
        public uint Name { get; set; }

        /// <summary>
        /// CK Display Name (used to be a text string resolved with .STRINGS file at runtime)
        /// <para>For backwards compatibility with relatively common use. Not always supplied by FormID extensions</para>
        /// </summary>
        public string? DisplayName { get; set; }

        /// <summary>
        /// The version of the form
        /// </summary>
        [ToStringExclude]
        public ushort FormVersion { get; set; }

        /// <summary>
        /// The flags of the form. Bit field
        /// </summary>
        [ToStringExclude]
        public uint FormFlags { get; set; }

        /// <summary>
        /// Record header of the form
        /// <para>Excludes from Logging</para>
        /// </summary>
        [ToStringExclude]
        public FormHeader Header { get; set; }

        /// <summary>
        /// Basic constructor required to initialize TESForm
        /// </summary>
        public TESForm() { }

        /// <summary>
        /// Basic constructor required to initialize TESForm
        /// </summary>
        public TESForm(FormType formType, uint formID, string editorID,
            uint name,
            string displayName,
            ushort formVersion, uint formFlags)
        {
            // Header is never assigned here, so it stays null until set separately. The
            // parameterless constructor leaves FormType at its default, so callers using that one
            // must set it.
            FormType = formType;
            FormID = formID;
            EditorID = editorID;
            Name = name;
            DisplayName = displayName;
            FormVersion = formVersion;
            FormFlags = formFlags;
        }
    }
}
