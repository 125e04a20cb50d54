/*
 * Keeps one model document's issues in a local folder as project.xml, with snapshot images in a
 * subfolder. ResolveForDocument derives that folder from a hash of the document path and title. On
 * first use it seeds the folder once from older history locations. A repository built on the
 * folder then loads and saves the store, normalizing it both ways. Saves go through a temporary
 * file and a swap that keeps a .bak copy. Only after a save does the optional outbox publisher get
 * notified, and its failures never reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace Lanrilor.Bcf.Core
{
    /// <summary>Persistance BCF locale.</summary>
    public sealed class ProjectRepository
    {
        private const string StoreFileName = "project.xml";
        /// <summary>
        /// Marker file written after a successful seed; its presence stops any further seeding of
        /// that folder.
        /// </summary>
        private const string LegacySeedMarker = ".legacy-seed-complete";
        private static readonly object LegacySeedLock = new object();
        /// <summary>
        /// Process-wide record of the folders already tried. A folder whose seeding found nothing,
        /// or failed, is not retried until the process restarts.
        /// </summary>
        private static readonly HashSet<string> LegacySeedAttempts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private readonly XmlSerializer _serializer = new XmlSerializer(typeof(BcfProjectStore));
        /// <summary>
        /// May be null; every use goes through a null-conditional call.
        /// </summary>
        private readonly BcfOutboxPublisher _outboxPublisher;

        public ProjectRepository(string rootPath)
            : this(rootPath, BcfOutboxPublisher.CreateFromEnvironment())
        {
        }

        public ProjectRepository(string rootPath, BcfOutboxPublisher outboxPublisher)
        {
            if (string.IsNullOrWhiteSpace(rootPath))
            {
                throw new ArgumentException("Le dossier de stockage BCF est requis.", nameof(rootPath));
            }

            _outboxPublisher = outboxPublisher;
            RootPath = rootPath;
            AssetsPath = Path.Combine(rootPath, "snapshots");
            // Folders are created before reconciling, and reconcile errors are swallowed so
            // construction still succeeds.
            EnsureStorageReady();
            try { _outboxPublisher?.Reconcile(StorePath, AssetsPath); }
            catch { }
        }

        public string RootPath { get; }

        public string AssetsPath { get; }

        public string StorePath => Path.Combine(RootPath, StoreFileName);

        /// <summary>
        /// Null when no publisher was supplied.
        /// </summary>
        public BcfOutboxStatus OutboxStatus => _outboxPublisher?.Status;

        /// <summary>
        /// A missing store file yields a fresh, unsaved store. XML errors in an existing file
        /// propagate to the caller.
        /// </summary>
        public BcfProjectStore LoadOrCreate(string projectName)
        {
            EnsureStorageReady();
            if (!File.Exists(StorePath))
            {
                return new BcfProjectStore { ProjectName = projectName ?? "Projet Navisworks" };
            }

            using (var stream = File.OpenRead(StorePath))
            {
                var store = (BcfProjectStore)_serializer.Deserialize(stream);
                Normalize(store);
                return store;
            }
        }

        /// <summary>
        /// Normalize changes the caller's object in place before it is written.
        /// </summary>
        public void Save(BcfProjectStore store)
        {
            if (store == null)
            {
                throw new ArgumentNullException(nameof(store));
            }

            EnsureStorageReady();
            Normalize(store);
            // Writing to a side file first means project.xml is never left holding half-written
            // XML.
            var temporaryPath = StorePath + ".tmp";
            using (var stream = File.Create(temporaryPath))
            {
                _serializer.Serialize(stream, store);
            }

            if (File.Exists(StorePath))
            {
                // File.Replace swaps in the new file and keeps the previous one as
                // project.xml.bak.
                File.Replace(temporaryPath, StorePath, StorePath + ".bak", true);
            }
            else
            {
                File.Move(temporaryPath, StorePath);
            }
            // The outbox is notified only after the file is in place; its failures do not undo or
            // fail the save.
            try { _outboxPublisher?.Enqueue(StorePath, AssetsPath); }
            catch { /* La sauvegarde locale est prioritaire. */ }
        }

        public void FlushOutbox()
        {
            try { _outboxPublisher?.Flush(); }
            catch { /* Navisworks doit rester utilisable même si la publication est indisponible. */ }
        }

        public string GetSnapshotPath(string snapshotFile)
        {
            EnsureStorageReady();
            // Only the file name part is kept. For example, "sub\\shot.png" becomes "shot.png"
            // inside AssetsPath, and null gives AssetsPath itself.
            var safeName = Path.GetFileName(snapshotFile ?? string.Empty);
            return Path.Combine(AssetsPath, safeName);
        }

        /// <summary>
        /// Called before every load and save, so deleted folders are recreated; CreateDirectory
        /// does nothing when a folder exists.
        /// </summary>
        public void EnsureStorageReady()
        {
            Directory.CreateDirectory(RootPath);
            Directory.CreateDirectory(AssetsPath);
        }

        public static string ResolveForDocument(string documentPath, string documentTitle)
        {
            var localCacheBasePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LANRILOR",
                "BCF Manager",
                "SessionCache");
            return ResolveForDocument(documentPath, documentTitle, localCacheBasePath);
        }

        /// <summary>
        /// Résout un cache local par maquette et copie l'ancien cache partagé au premier accès réussi.
        /// Les fichiers du serveur commun ne sont jamais supprimés automatiquement.
        /// </summary>
        public static string ResolveForDocument(string documentPath, string documentTitle, string localCacheBasePath)
        {
            if (string.IsNullOrWhiteSpace(localCacheBasePath))
            {
                throw new ArgumentException("Le dossier de cache local BCF est requis.", nameof(localCacheBasePath));
            }

            // The path and title are hashed together. A different title for the same path gives a
            // different folder, and two nulls hash the single "|".
            var key = StableKey((documentPath ?? string.Empty) + "|" + (documentTitle ?? string.Empty));
            var localRoot = Path.Combine(localCacheBasePath, key);
            Directory.CreateDirectory(localRoot);
            TrySeedLegacyHistory(localRoot, key, documentPath);
            return localRoot;
        }

        private static void TrySeedLegacyHistory(string localRoot, string key, string documentPath)
        {
            var markerPath = Path.Combine(localRoot, LegacySeedMarker);
            // Checked once without the lock for speed, then again under the lock in case another
            // thread seeded meanwhile.
            if (File.Exists(markerPath) || DirectoryContainsProjectData(localRoot)) return;

            lock (LegacySeedLock)
            {
                if (File.Exists(markerPath) || DirectoryContainsProjectData(localRoot)) return;
                if (!LegacySeedAttempts.Add(localRoot)) return;
                // Candidates are tried in order. The first one that exists and copies without
                // error writes the marker and ends the loop. A failure moves on to the next
                // candidate, whose copy does not overwrite files already copied.
                foreach (var legacyRoot in GetLegacyRoots(documentPath, key))
                {
                    try
                    {
                        // The local folder itself is skipped so it is never copied onto itself.
                        if (string.IsNullOrWhiteSpace(legacyRoot) || string.Equals(Path.GetFullPath(legacyRoot), Path.GetFullPath(localRoot), StringComparison.OrdinalIgnoreCase) || !Directory.Exists(legacyRoot)) continue;
                        CopyLegacyDirectory(legacyRoot, localRoot);
                        File.WriteAllText(markerPath, DateTime.UtcNow.ToString("O"), Encoding.UTF8);
                        return;
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    catch (NotSupportedException) { }
                }
            }
        }

        /// <summary>
        /// Yields the folder beside the document first; for example, "Plans\\site.abc" gives
        /// "Plans\\site.lanrilor-bcf". It then yields a roaming per-user folder named with the same
        /// key. Evaluation is lazy and runs inside the caller's loop.
        /// </summary>
        private static IEnumerable<string> GetLegacyRoots(string documentPath, string key)
        {
            if (!string.IsNullOrWhiteSpace(documentPath))
            {
                string parentFolder = null;
                string fileStem = null;
                try
                {
                    parentFolder = Path.GetDirectoryName(documentPath);
                    fileStem = Path.GetFileNameWithoutExtension(documentPath);
                }
                catch (ArgumentException) { }
                catch (NotSupportedException) { }
                if (!string.IsNullOrWhiteSpace(parentFolder) && !string.IsNullOrWhiteSpace(fileStem))
                    yield return Path.Combine(parentFolder, fileStem + ".lanrilor-bcf");
            }

            yield return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "WE ARE LANRILOR",
                "Navisworks BCF",
                key);
        }

        /// <summary>
        /// Any of these three entries means the folder already holds history, which blocks seeding.
        /// </summary>
        private static bool DirectoryContainsProjectData(string root)
        {
            return File.Exists(Path.Combine(root, StoreFileName)) ||
                File.Exists(Path.Combine(root, "session.xml")) ||
                Directory.Exists(Path.Combine(root, "sessions"));
        }

        /// <summary>
        /// Builds the whole folder tree first, empty folders included, and then copies the files.
        /// Each target path is the source path with the source root prefix stripped and the target
        /// root put in its place.
        /// </summary>
        private static void CopyLegacyDirectory(string sourceRoot, string targetRoot)
        {
            foreach (var directory in Directory.GetDirectories(sourceRoot, "*", SearchOption.AllDirectories))
            {
                var relative = directory.Substring(sourceRoot.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                Directory.CreateDirectory(Path.Combine(targetRoot, relative));
            }

            foreach (var source in Directory.GetFiles(sourceRoot, "*", SearchOption.AllDirectories))
            {
                var fileName = Path.GetFileName(source);
                // Temporary files and write-test files are not carried over.
                if (fileName.StartsWith(".tmp-", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(fileName, ".write-test", StringComparison.OrdinalIgnoreCase) ||
                    fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                var relative = source.Substring(sourceRoot.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var target = Path.Combine(targetRoot, relative);
                var targetFolder = Path.GetDirectoryName(target);
                if (!string.IsNullOrWhiteSpace(targetFolder)) Directory.CreateDirectory(targetFolder);
                // Ne jamais écraser un fichier local existant.
                if (!File.Exists(target)) File.Copy(source, target, false);
            }
        }

        /// <summary>
        /// Returns the first 10 bytes of the SHA-256 hash as 20 hex characters, the same for the
        /// same input on every run.
        /// </summary>
        private static string StableKey(string value)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
                return string.Concat(bytes.Take(10).Select(b => b.ToString("x2")));
            }
        }

        private static void Normalize(BcfProjectStore store)
        {
            // The schema version is raised to at least 7 and never lowered.
            store.SchemaVersion = Math.Max(store.SchemaVersion, 7);
            store.Phase = NormalizePhase(store.Phase);
            if (store.ReportSettings == null) store.ReportSettings = new LanrilorReportSettings();
            if (store.Models == null) store.Models = new System.Collections.Generic.List<LanrilorModelReference>();
            if (store.Companies == null) store.Companies = new System.Collections.Generic.List<LanrilorCompanyReference>();
            if (store.Areas == null) store.Areas = new System.Collections.Generic.List<string>();
            foreach (var company in store.Companies)
            {
                if (company.Lots == null) company.Lots = new System.Collections.Generic.List<string>();
            }
            if (store.Topics == null)
            {
                store.Topics = new System.Collections.Generic.List<BcfTopic>();
            }

            // Runs after Topics is guaranteed non-null and before the per-topic fixes below.
            BcfTopicNumbering.Normalize(store);
            foreach (var topic in store.Topics)
            {
                if (topic.Viewpoint == null) topic.Viewpoint = new BcfViewpoint();
                NormalizeViewpoint(topic.Viewpoint);
                if (string.IsNullOrWhiteSpace(topic.Viewpoint.DisplayName)) topic.Viewpoint.DisplayName = "Vue principale";
                if (topic.AdditionalViewpoints == null) topic.AdditionalViewpoints = new System.Collections.Generic.List<BcfViewpoint>();
                foreach (var item in topic.AdditionalViewpoints)
                {
                    // Secondary viewpoints without an identifier get a new GUID, which then
                    // persists on the next save.
                    if (string.IsNullOrWhiteSpace(item.Guid)) item.Guid = Guid.NewGuid().ToString("D");
                    NormalizeViewpoint(item);
                    if (string.IsNullOrWhiteSpace(item.DisplayName)) item.DisplayName = "Vue secondaire";
                }
                if (topic.Comments == null) topic.Comments = new System.Collections.Generic.List<BcfComment>();
            }
        }

        private static void NormalizeViewpoint(BcfViewpoint viewpoint)
        {
            // A snapshot-only viewpoint always loses its camera; any other viewpoint always gets
            // one.
            if (viewpoint.SnapshotOnly) viewpoint.Camera = null;
            else if (viewpoint.Camera == null) viewpoint.Camera = new BcfCamera();

            if (viewpoint.ComponentGuids == null) viewpoint.ComponentGuids = new System.Collections.Generic.List<string>();
            if (viewpoint.ComponentReferences == null) viewpoint.ComponentReferences = new System.Collections.Generic.List<BcfComponentReference>();
            if (viewpoint.VisibilityExceptions == null) viewpoint.VisibilityExceptions = new System.Collections.Generic.List<BcfComponentReference>();
            if (viewpoint.Coloring == null) viewpoint.Coloring = new System.Collections.Generic.List<BcfColoringGroup>();
            if (viewpoint.ClippingPlanes == null) viewpoint.ClippingPlanes = new System.Collections.Generic.List<BcfClippingPlane>();
            foreach (var group in viewpoint.Coloring)
            {
                if (group.Components == null) group.Components = new System.Collections.Generic.List<BcfComponentReference>();
            }
        }

        private static string NormalizePhase(string value)
        {
            // Input is trimmed and upper-cased, so " pro " becomes "PRO". Empty or unknown phases
            // become "SYN".
            var normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
            switch (normalized)
            {
                case "APS":
                case "APD":
                case "PRO":
                case "DCE":
                case "SYN":
                case "EXE":
                case "DOE":
                    return normalized;
                default:
                    return "SYN";
            }
        }
    }
}
