/*
 * Describes one file found in a remote listing by its relative path, size and modification time.
 */
namespace LanmeLia.Core.Files.Plain;

/// <summary>
/// In the OneDrive listing, MUtc is DateTime.MinValue when no fileSystemInfo came back.
/// </summary>
public readonly record struct PlainRemote(string Rel, long Size, DateTime MUtc);
