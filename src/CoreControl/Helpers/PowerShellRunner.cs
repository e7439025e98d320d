using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace CoreControl.Helpers;

/// <summary>
/// Helpers for output of PowerShell started with -EncodedCommand, which writes its errors to
/// stderr as CLIXML when the output is redirected.
/// </summary>
public static class PowerShellRunner
{
    private const string Marker = "#< CLIXML";

    /// <summary>
    /// Turns a "#&lt; CLIXML" block into its plain error lines (the &lt;S S="Error"&gt; strings with
    /// their _x000A_-style escapes decoded) and leaves any other text as it is.
    /// </summary>
    public static string StripCliXml(string text)
    {
        int marker = text.IndexOf(Marker, StringComparison.Ordinal);
        if (marker < 0) return text;
        int start = text.IndexOf("<Objs", marker, StringComparison.Ordinal);
        int end = text.LastIndexOf("</Objs>", StringComparison.Ordinal);
        if (start < 0 || end < start) return text;
        end += "</Objs>".Length;

        string errors;
        try
        {
            errors = string.Concat(XElement.Parse(text[start..end]).Elements()
                .Where(e => e.Name.LocalName == "S" && (string?)e.Attribute("S") == "Error")
                .Select(e => XmlConvert.DecodeName(e.Value)));
        }
        catch (XmlException) { return text; }

        return (text[..marker] + errors.TrimEnd() + text[end..]).Trim();
    }
}
