/*
 * Shared types for a file run: counters returned after a run, a glob-based exclusion matcher and
 * concurrency settings. ExcludeMatcher sorts each pattern once into name, folder or path lists,
 * and callers then test folders and files separately. TransferOptions.Create keeps the semaphore
 * size equal to the thread count.
 */
using System.Text.Json;
using System.IO.Compression;
using System.Security.Cryptography;


namespace LanmeLia.Core.Files
{
    public class RunResult
    {
        public int New { get; set; }
        public int Changed { get; set; }
        public int Deleted { get; set; }
        public int Errors { get; set; }
        public long UploadedBytes { get; set; }
        public long ScannedFiles { get; set; }
        /// <summary>
        /// Starts as a fresh instance, so readers need no null check unless it is replaced.
        /// </summary>
        public CatalogStats Stats { get; set; } = new CatalogStats();
        public bool CatalogSaved { get; set; }
        public string Message { get; set; } = "";
    }

    public sealed class ExcludeMatcher
    {
        readonly List<System.Text.RegularExpressions.Regex> _names = new List<System.Text.RegularExpressions.Regex>();
        readonly List<System.Text.RegularExpressions.Regex> _folders = new List<System.Text.RegularExpressions.Regex>();
        readonly List<System.Text.RegularExpressions.Regex> _paths = new List<System.Text.RegularExpressions.Regex>();

        public ExcludeMatcher(IEnumerable<string> patterns)
        {
            foreach (string raw in patterns)
            {
                // Backslashes become forward slashes so both pattern styles match alike, and blank
                // lines and lines starting with # are skipped.
                string p = raw.Trim().Replace('\\', '/');
                if (p.Length == 0 || p[0] == '#') continue;
                if (p.EndsWith('/')) _folders.Add(Glob(p.TrimEnd('/')));
                else if (p.Contains('/')) _paths.Add(Glob(p.TrimStart('/')));
                else _names.Add(Glob(p));
            }
        }

        static System.Text.RegularExpressions.Regex Glob(string g)
        {
            // Escape turns * into \*, so ** is replaced first and spans slashes, while * and ?
            // stop at a slash; "*.log" becomes "^[^/]*\.log$".
            string rx = "^" + System.Text.RegularExpressions.Regex.Escape(g).Replace("\\*\\*", ".*").Replace("\\*", "[^/]*").Replace("\\?", "[^/]") + "$";
            return new System.Text.RegularExpressions.Regex(rx, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.Compiled);
        }

        /// <summary>
        /// Path patterns were normalized to forward slashes, so rel must use them too in order to
        /// match.
        /// </summary>
        public bool Folder(string name, string rel) { return _folders.Any((System.Text.RegularExpressions.Regex r) => r.IsMatch(name)) || _paths.Any((System.Text.RegularExpressions.Regex r) => r.IsMatch(rel)); }

        public bool File(string name, string rel) { return _names.Any((System.Text.RegularExpressions.Regex r) => r.IsMatch(name)) || _paths.Any((System.Text.RegularExpressions.Regex r) => r.IsMatch(rel)); }
    }
    public sealed class TransferOptions
    {
        public int Threads { get; init; } = 4;
        public TimeSpan MaxOutage { get; init; } = TimeSpan.FromMinutes(30);
        public TimeSpan CheckpointEvery { get; init; } = TimeSpan.FromMinutes(10);
        public SemaphoreSlim Slots { get; init; } = new SemaphoreSlim(4);
        public int MaxStoreRejects { get; init; } = 25;
        public static TransferOptions Create(int threads)
        {
            // Out-of-range counts are pulled into 1..64, so 0 gives 1 and 100 gives 64, and Slots
            // gets the same size.
            threads = Math.Clamp(threads, 1, 64);
            return new TransferOptions { Threads = threads, Slots = new SemaphoreSlim(threads) };
        }
    }
}
