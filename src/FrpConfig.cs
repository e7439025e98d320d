/*
 * Supplies the FRP token from assembly metadata embedded at build time, falling back to a
 * placeholder.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace CoreControl.Services;

public static class FrpConfig
{
    // Fallback when no FrpToken assembly metadata was embedded at publish time.
    private const string DefaultToken = "YOUR_FRP_TOKEN";

    public static string FrpToken
    {
        get
        {
            var asm = Assembly.GetExecutingAssembly();
            foreach (var attr in asm.GetCustomAttributes<AssemblyMetadataAttribute>())
            {
                // The first FrpToken entry with a non-empty value wins, and the attributes are
                // read again on every get.
                if (attr.Key == "FrpToken" && !string.IsNullOrEmpty(attr.Value))
                    return attr.Value;
            }
            return DefaultToken;
        }
    }
}
