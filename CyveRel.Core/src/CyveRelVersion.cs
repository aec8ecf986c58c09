/*
 * Version of this build, as a const, so other assemblies get the text compiled in at their own
 * build time.
 */
namespace CyveRel.Core;

public static class CyveRelVersion
{
    public const string Current = "0.1.0";
}
