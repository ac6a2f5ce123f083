namespace LanmeLia.Core.Files;

/// Counts over a catalog snapshot: what the UI shows without streaming every
/// entry across to the web side.
public class CatalogStats
{
    public static CatalogStats Of(Catalog cat)
    {
        var s = new CatalogStats();
        foreach (var e in cat.Files.Values)
        {
            var v = e.Latest;
            // An entry with no latest version is left out entirely, older versions included.
            if (v == null) continue;
            if (e.IsOld) { s.OldFiles++; s.OldBytes += v.Size; }
            else { s.LiveFiles++; s.LiveBytes += v.Size; }
            // Every element of V except the final one counts as an old version, so an entry with a
            // single version adds nothing here.
            for (int i = 0; i < e.V.Count - 1; i++)
            {
                s.OldVersions++;
                s.OldVersionBytes += e.V[i].Size;
            }
        }
        return s;
    }

    public long LiveFiles { get; set; }
    public long LiveBytes { get; set; }
    public long OldFiles { get; set; }
    public long OldBytes { get; set; }
    public long OldVersions { get; set; }
    public long OldVersionBytes { get; set; }
}
