using Server76.Logic.ESM.Raw;

namespace Server76.Launcher.Bridge;

/// <summary>Small subrecord and name readers the other CreationKitApi pieces share.</summary>
public partial class CreationKitApi : IBridgeApi
{
    /// <summary>Payload of the first subrecord with this tag; null when the body has none.</summary>
    private static byte[]? FindFieldData(byte[] body, string tag)
    {
        foreach (var f in EsmReader.ReadFields(body))
            if (f.Tag == tag) return f.Data;
        return null;
    }

    /// <summary>EditorID of a loaded form; "" for 0 or a form that isn't loaded.</summary>
    private static string Resolve(EsmBrowserApi esm, uint formId) =>
        formId == 0 ? "" : esm.LookupForm(formId)?.EditorId ?? "";

    /// <summary>EditorID of a loaded form, or its FormID in hex when it has none.</summary>
    private static string RefName(EsmBrowserApi esm, uint formId)
    {
        var name = Resolve(esm, formId);
        return name.Length > 0 ? name : formId.ToString("X8");
    }

    /// <summary>The attach-point keyword an OBTS include names by index, in hex; "" when the index
    /// is outside the template's keyword list.</summary>
    private static string AttachLabel(ObtsView view, sbyte attachIndex) =>
        attachIndex >= 0 && attachIndex < view.Keywords.Count ? view.Keywords[attachIndex].ToString("X8") : "";

    /// <summary>A text subrecord: a 4-byte string id that the loaded string tables know resolves
    /// to its text, anything else reads as NUL-terminated UTF-8.</summary>
    private static string ReadTextField(byte[] data)
    {
        if (data.Length == 4 && EsmLocalization.Resolve(BitConverter.ToUInt32(data, 0)) is { } text) return text;
        return ReadZStringField(data);
    }

    /// <summary>NUL-terminated UTF-8 text; the whole field when it has no NUL.</summary>
    private static string ReadZStringField(byte[] data)
    {
        var nul = Array.IndexOf(data, (byte)0);
        return System.Text.Encoding.UTF8.GetString(data, 0, nul < 0 ? data.Length : nul);
    }
}
