/*
 * Holds one browsed path with its CatVersion, deletion time, version count and latest flag.
 */
namespace LanmeLia.Core.Files
{
    public record BrowseItem(string Path, CatVersion Version, bool IsOld, DateTime? DeletedAt, int VersionCount, bool IsLatest);
}
