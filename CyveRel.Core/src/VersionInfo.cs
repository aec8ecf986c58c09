/*
 * One published release: its version text, download URL, SHA-256 text and release notes.
 */
namespace CyveRel.Core;

public sealed record VersionInfo(string Version, string Url, string Sha256, string Notes);
