/*
 * Builds and drops design-review (BCF) packages into a shared outbox folder. Enqueue and Flush
 * feed a single pending request and a one-shot debounce timer, and TimerElapsed hands that request
 * to Publish; TryPublishNow calls Publish straight away on the caller's thread. Publish reads the
 * saved project XML and hashes it together with every referenced snapshot into a fingerprint. It
 * then exports and checks the archive in a private staging folder, writes the manifest, and
 * renames the folder to a ready name made from that fingerprint. The lock on _gate guards the
 * pending, publishing, flush and status fields, and the log has its own static lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

namespace Lanrilor.Bcf.Core
{
    public sealed class BcfOutboxPublisher
    {
        /// <summary>
        /// Name of the environment variable that CreateFromEnvironment reads to get the outbox
        /// root.
        /// </summary>
        public const string ConfigurationName = "LANRILOR_PORTAL_OUTBOX_ROOT";
        /// <summary>
        /// Schema tag written as the first field of every manifest.
        /// </summary>
        public const string ManifestSchema = "lanrilor-bcf-outbox/1";
        public const string BcfZipFileName = "project.bcfzip";
        public const string ManifestFileName = "manifest.json";

        private const int DefaultDebounceMilliseconds = 4000;
        private const int MaxIdentifierLength = 256;
        /// <summary>
        /// Size limit for any snapshot, both on disk and inside the exported archive: 32 × 1024 ×
        /// 1024 = 33,554,432 bytes.
        /// </summary>
        private const long MaxSnapshotBytes = 32L * 1024L * 1024L;
        /// <summary>
        /// Static so that every instance writing to the same log file takes the same lock.
        /// </summary>
        private static readonly object DiagnosticLogGate = new object();
        private static readonly XmlSerializer ProjectSerializer = new XmlSerializer(typeof(BcfProjectStore));

        private readonly string _outboxRoot;
        private readonly string _diagnosticsRoot;
        private readonly string _diagnosticLogPath;
        private readonly int _debounceMilliseconds;
        private readonly bool _enabled;
        private readonly object _gate = new object();
        private Timer _debounceTimer = null;
        /// <summary>
        /// Holds only the newest request; each Enqueue replaces it, so many saves within one
        /// debounce window give a single publish.
        /// </summary>
        private PublishRequest _pending = null;
        /// <summary>
        /// True while TimerElapsed runs Publish outside the lock; while it is set, Enqueue and
        /// Flush do not start the timer, and the finally block reschedules instead.
        /// </summary>
        private bool _publishing = false;
        /// <summary>
        /// Makes the next reschedule use a zero delay instead of the debounce; it is cleared after
        /// each timer-driven publish.
        /// </summary>
        private bool _flushRequested = false;
        private BcfOutboxStatus _status;

        /// <summary>
        /// The debounce and diagnostics paths are resolved before the root is checked, so even a
        /// disabled or failed publisher has a log path in its status. A debounce outside 0 to 60 s
        /// throws out of the constructor, because NormalizeDebounce is not inside the try.
        /// </summary>
        public BcfOutboxPublisher(string configuredRoot, TimeSpan? debounce = null, string diagnosticsRoot = null)
        {
            _debounceMilliseconds = NormalizeDebounce(debounce);
            _diagnosticsRoot = ResolveDiagnosticsRoot(diagnosticsRoot);
            _diagnosticLogPath = Path.Combine(_diagnosticsRoot, "lanrilor-bcf-outbox.log");

            // A blank root leaves _enabled false, so every public entry point returns early.
            if (string.IsNullOrWhiteSpace(configuredRoot))
            {
                _status = NewStatus(BcfOutboxState.Disabled, "LANRILOR_PORTAL_OUTBOX_ROOT non configuré.");
                return;
            }

            try
            {
                _outboxRoot = NormalizeFilesystemRoot(configuredRoot);
                _enabled = true;
                _status = NewStatus(BcfOutboxState.Idle, "Publication portail prête.");
            }
            catch (Exception ex)
            {
                // _enabled stays false here as well, so a bad root disables publishing and the
                // reason goes to the diagnostic log.
                _status = NewStatus(BcfOutboxState.Failed, "Configuration de publication invalide.");
                WriteDiagnostic("Configuration invalide", ex);
            }
        }

        public static BcfOutboxPublisher CreateFromEnvironment()
        {
            return new BcfOutboxPublisher(Environment.GetEnvironmentVariable(ConfigurationName));
        }

        public bool IsEnabled { get { return _enabled; } }

        public BcfOutboxStatus Status
        {
            get
            {
                lock (_gate) return _status;
            }
        }

        /// <summary>
        /// Returns true once a request is queued. Each call restarts the timer with the full
        /// debounce (Change on the existing timer), so publishing waits until the saves stop for
        /// that long. Bad paths set the Failed status and return false.
        /// </summary>
        public bool Enqueue(string storePath, string assetsPath)
        {
            if (!_enabled) return false;

            PublishRequest request;
            try
            {
                request = CreateRequest(storePath, assetsPath);
                lock (_gate)
                {
                    _pending = request;
                    _status = NewStatus(BcfOutboxState.Queued, "Publication BCF planifiée.");
                    if (!_publishing) ScheduleTimerLocked(_debounceMilliseconds);
                }
                return true;
            }
            catch (Exception ex)
            {
                SetFailure("Impossible de planifier la publication BCF.", ex);
                return false;
            }
        }

        /// <summary>
        /// Only speeds up work that is already queued; with no pending request it does nothing.
        /// During a publish it only sets the flag, and TimerElapsed then starts the queued request
        /// at once.
        /// </summary>
        public void Flush()
        {
            if (!_enabled) return;

            lock (_gate)
            {
                if (_pending == null) return;
                _flushRequested = true;
                if (!_publishing) ScheduleTimerLocked(0);
            }
        }

        /// <summary>
        /// Unlike Enqueue, a missing store file makes this return false without changing the
        /// status.
        /// </summary>
        public bool Reconcile(string storePath, string assetsPath)
        {
            if (!_enabled || string.IsNullOrWhiteSpace(storePath) || !File.Exists(storePath)) return false;
            return Enqueue(storePath, assetsPath);
        }

        /// <summary>
        /// Runs Publish on the calling thread and does not touch the pending request, the timer or
        /// the _publishing flag. Failures come back as a Failed status instead of an exception.
        /// </summary>
        public BcfOutboxStatus TryPublishNow(string storePath, string assetsPath)
        {
            if (!_enabled) return Status;
            try
            {
                return Publish(CreateRequest(storePath, assetsPath));
            }
            catch (Exception ex)
            {
                return SetFailure("Publication BCF impossible.", ex);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. It takes the pending request and marks publishing under
        /// the lock, then publishes outside the lock so that Enqueue is not blocked during the
        /// export.
        /// </summary>
        private void TimerElapsed(object state)
        {
            PublishRequest request;
            lock (_gate)
            {
                // The timer is one-shot, so it is released here and ScheduleTimerLocked creates a
                // new one when needed.
                DisposeTimerLocked();
                if (_publishing)
                {
                    _flushRequested = true;
                    return;
                }
                request = _pending;
                _pending = null;
                if (request == null) return;
                _publishing = true;
            }

            try
            {
                Publish(request);
            }
            catch (Exception ex)
            {
                SetFailure("Publication BCF impossible.", ex);
            }
            finally
            {
                lock (_gate)
                {
                    _publishing = false;
                    // A request that arrived during the publish is started here. If Flush was
                    // called in the meantime it starts after 0 ms, otherwise after the normal
                    // debounce.
                    if (_pending != null)
                    {
                        var delay = _flushRequested ? 0 : _debounceMilliseconds;
                        _flushRequested = false;
                        ScheduleTimerLocked(delay);
                    }
                    else
                    {
                        _flushRequested = false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the final status: Skipped (no linked id, same fingerprint already ready or
        /// acknowledged, or another instance won the rename) or Ready. Any other failure deletes
        /// the staging folder and rethrows to the caller.
        /// </summary>
        private BcfOutboxStatus Publish(PublishRequest request)
        {
            SetStatus(BcfOutboxState.Publishing, "Création du paquet BCFZIP.");
            var loaded = LoadProject(request.StorePath);
            var project = loaded.Project;
            // Throws InvalidDataException for a ProjectGuid that is not a GUID, before anything is
            // written to the outbox.
            var projectId = NormalizeProjectGuid(project.ProjectGuid);
            var glideProjectId = NormalizeGlideProjectId(project.GlideProjectId);
            if (string.IsNullOrEmpty(glideProjectId))
            {
                var skipped = SetStatus(BcfOutboxState.Skipped, "Publication ignorée : aucune affaire METRONOME liée.");
                WriteDiagnostic("Publication ignorée : aucune affaire METRONOME liée.");
                return skipped;
            }

            Directory.CreateDirectory(_outboxRoot);
            // Equal source bytes and equal snapshots give an equal fingerprint, so an unchanged
            // project maps to the same ready and ack names and is skipped below.
            var fingerprint = ComputeSourceFingerprint(loaded.XmlBytes, project, request.AssetsPath);
            var readyName = "ready-" + fingerprint;
            var ackName = "sent-" + fingerprint + ".ack";
            // The random 12-hex-character suffix gives each attempt its own staging folder, even
            // when two publishes share a fingerprint.
            var stagingName = ".tmp-" + fingerprint + "-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            var stagingPath = Path.Combine(_outboxRoot, stagingName);
            var readyPath = Path.Combine(_outboxRoot, readyName);
            var ackPath = Path.Combine(_outboxRoot, ackName);

            // A ready folder means the package is still waiting; an ack file means it has already
            // been consumed. Either way there is nothing new to send.
            if (Directory.Exists(readyPath) || File.Exists(ackPath))
            {
                var skipped = SetStatus(BcfOutboxState.Skipped, "Aucun changement BCF à publier.", readyName);
                WriteDiagnostic("Publication ignorée : paquet Ready ou ACK consommateur déjà présent pour l'empreinte " + fingerprint + ".");
                return skipped;
            }

            try
            {
                Directory.CreateDirectory(stagingPath);
                var bcfzipPath = Path.Combine(stagingPath, BcfZipFileName);
                new BcfZipService(request.AssetsPath).Export(bcfzipPath, project, project.Topics);
                ValidateExportedPackage(bcfzipPath, project);
                var bcfzipSha256 = HashFile(bcfzipPath);
                var createdAt = DateTime.UtcNow;
                WriteManifest(stagingPath, projectId, glideProjectId, createdAt, bcfzipSha256);

                try
                {
                    // The ready folder only appears through this rename, after the archive and
                    // manifest are complete, so a reader never sees a half-written package.
                    Directory.Move(stagingPath, readyPath);
                }
                catch (IOException) when (Directory.Exists(readyPath))
                {
                    TryDeleteStagingDirectory(stagingPath);
                    var skipped = SetStatus(BcfOutboxState.Skipped, "Publication identique déjà préparée par une autre instance.", readyName);
                    WriteDiagnostic("Publication concurrente dédupliquée : " + readyName);
                    return skipped;
                }

                var ready = SetStatus(BcfOutboxState.Ready, "Paquet BCFZIP prêt pour le publisher interne.", readyName);
                WriteDiagnostic("Paquet prêt : " + readyName + " | sha256=" + bcfzipSha256);
                return ready;
            }
            catch
            {
                TryDeleteStagingDirectory(stagingPath);
                throw;
            }
        }

        /// <summary>
        /// Reads the whole file into memory with sharing that still lets other processes write or
        /// delete it. The XML is then deserialized from that same byte copy, so the fingerprint
        /// hashes exactly the bytes that were parsed.
        /// </summary>
        private static LoadedProject LoadProject(string storePath)
        {
            byte[] bytes;
            using (var input = new FileStream(storePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var buffer = new MemoryStream())
            {
                input.CopyTo(buffer);
                bytes = buffer.ToArray();
            }

            BcfProjectStore project;
            using (var reader = new MemoryStream(bytes, false))
            {
                project = ProjectSerializer.Deserialize(reader) as BcfProjectStore;
            }

            if (project == null) throw new InvalidDataException("Le projet BCF sauvegardé est illisible.");
            // A null topic list becomes an empty list, so the export and the checks can enumerate
            // it without null tests.
            if (project.Topics == null) project.Topics = new List<BcfTopic>();
            return new LoadedProject(project, bytes);
        }

        /// <summary>
        /// Feeds SHA-256 through a CryptoStream that writes to Stream.Null and returns 64 lowercase
        /// hex characters. Every part is preceded by its length, so moving bytes between parts
        /// changes the hash: "ab"+"c" and "a"+"bc" differ. The references are sorted
        /// case-insensitively, so their order in the topics does not matter. A missing or non-PNG
        /// snapshot throws.
        /// </summary>
        private static string ComputeSourceFingerprint(byte[] xmlBytes, BcfProjectStore project, string assetsPath)
        {
            using (var sha = SHA256.Create())
            using (var stream = new CryptoStream(Stream.Null, sha, CryptoStreamMode.Write))
            {
                WriteHashPart(stream, Encoding.UTF8.GetBytes("lanrilor-bcf-source/1"));
                WriteHashPart(stream, xmlBytes);
                foreach (var snapshotReference in SnapshotReferences(project).OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
                {
                    WriteHashPart(stream, Encoding.UTF8.GetBytes(snapshotReference));
                    using (var input = new FileStream(ValidatedSnapshotPath(assetsPath, snapshotReference), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        ValidatePng(input);
                        input.Position = 0;
                        // The length comes from the stream and the content follows, the same
                        // framing that WriteHashPart uses for byte arrays.
                        WriteHashLength(stream, input.Length);
                        input.CopyTo(stream);
                    }
                }
                // Completes the hash so that sha.Hash can be read.
                stream.FlushFinalBlock();
                return ToHex(sha.Hash);
            }
        }

        /// <summary>
        /// Collects the trimmed snapshot names of all non-null viewpoints in all topics, with
        /// duplicates removed case-insensitively.
        /// </summary>
        private static IEnumerable<string> SnapshotReferences(BcfProjectStore project)
        {
            return (project.Topics ?? new List<BcfTopic>())
                .Where(topic => topic != null)
                .SelectMany(topic => (topic.Viewpoint != null ? new[] { topic.Viewpoint } : Enumerable.Empty<BcfViewpoint>())
                    .Concat(topic.AdditionalViewpoints ?? new List<BcfViewpoint>()))
                .Where(viewpoint => viewpoint != null && !string.IsNullOrWhiteSpace(viewpoint.SnapshotFile))
                .Select(viewpoint => viewpoint.SnapshotFile.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The primary viewpoint comes first, so when an additional viewpoint has the same Guid
        /// (case-insensitive), the primary one is kept.
        /// </summary>
        private static IEnumerable<BcfViewpoint> TopicViewpoints(BcfTopic topic)
        {
            var viewpoints = new List<BcfViewpoint>();
            if (topic != null && topic.Viewpoint != null) viewpoints.Add(topic.Viewpoint);
            if (topic != null && topic.AdditionalViewpoints != null) viewpoints.AddRange(topic.AdditionalViewpoints.Where(viewpoint => viewpoint != null));
            return viewpoints.GroupBy(viewpoint => viewpoint.Guid, StringComparer.OrdinalIgnoreCase).Select(group => group.First());
        }

        /// <summary>
        /// The reference must be a bare file name that ends in .png. "a.png" passes; "sub\a.png"
        /// fails because GetFileName returns "a.png", which is not the same string. The resolved
        /// path must also sit directly in the assets folder and the file must exist.
        /// </summary>
        private static string ValidatedSnapshotPath(string assetsPath, string snapshotReference)
        {
            var fileName = Path.GetFileName(snapshotReference ?? string.Empty);
            if (string.IsNullOrWhiteSpace(fileName) || !string.Equals(fileName, snapshotReference, StringComparison.Ordinal)
                || !string.Equals(Path.GetExtension(fileName), ".png", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Une capture BCF référencée possède un nom invalide.");

            var assetsFull = Path.GetFullPath(assetsPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var snapshotFull = Path.GetFullPath(Path.Combine(assetsFull, fileName));
            if (!string.Equals(Path.GetDirectoryName(snapshotFull)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), assetsFull, StringComparison.OrdinalIgnoreCase)
                || !File.Exists(snapshotFull))
                throw new InvalidDataException("Une capture BCF référencée est absente.");
            return snapshotFull;
        }

        /// <summary>
        /// Needs a readable, seekable stream longer than 8 bytes and no larger than
        /// MaxSnapshotBytes. It checks the fixed eight-byte signature and then fully decodes the
        /// image with data validation on. Any decode error becomes InvalidDataException, so callers
        /// handle a single exception type.
        /// </summary>
        private static void ValidatePng(Stream input)
        {
            if (input == null || !input.CanRead || !input.CanSeek || input.Length <= 8L || input.Length > MaxSnapshotBytes)
                throw new InvalidDataException("Une capture BCF référencée est invalide.");

            input.Position = 0;
            var signature = new byte[8];
            if (input.Read(signature, 0, signature.Length) != signature.Length
                || !signature.SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }))
                throw new InvalidDataException("Une capture BCF référencée n'est pas un PNG valide.");

            input.Position = 0;
            try
            {
                using (var image = Image.FromStream(input, true, true))
                {
                    if (image.RawFormat.Guid != ImageFormat.Png.Guid || image.Width <= 0 || image.Height <= 0)
                        throw new InvalidDataException("Une capture BCF référencée n'est pas un PNG valide.");
                }
            }
            catch (InvalidDataException) { throw; }
            catch { throw new InvalidDataException("Une capture BCF référencée n'est pas un PNG valide."); }
        }

        /// <summary>
        /// Checks the exported archive against the project. It needs bcf.version and project.bcfp,
        /// "&lt;topic&gt;/markup.bcf" for each topic, and "&lt;topic&gt;/&lt;viewpoint&gt;.bcfv"
        /// for each distinct viewpoint. When a viewpoint names a snapshot,
        /// "&lt;topic&gt;/&lt;viewpoint&gt;.png" must also exist and be a valid PNG.
        /// </summary>
        private static void ValidateExportedPackage(string bcfzipPath, BcfProjectStore project)
        {
            using (var package = File.OpenRead(bcfzipPath))
            using (var zip = new ZipArchive(package, ZipArchiveMode.Read, false, Encoding.UTF8))
            {
                if (zip.GetEntry("bcf.version") == null || zip.GetEntry("project.bcfp") == null)
                    throw new InvalidDataException("Le BCFZIP produit est incomplet.");

                foreach (var topic in project.Topics ?? new List<BcfTopic>())
                {
                    if (topic == null || string.IsNullOrWhiteSpace(topic.Guid))
                        throw new InvalidDataException("Le BCFZIP produit contient un sujet invalide.");
                    var prefix = topic.Guid + "/";
                    if (zip.GetEntry(prefix + "markup.bcf") == null)
                        throw new InvalidDataException("Le BCFZIP produit ne contient pas tous les markups.");
                    foreach (var viewpoint in TopicViewpoints(topic))
                    {
                        if (string.IsNullOrWhiteSpace(viewpoint.Guid))
                            throw new InvalidDataException("Le BCFZIP produit contient une vue invalide.");
                        if (zip.GetEntry(prefix + viewpoint.Guid + ".bcfv") == null)
                            throw new InvalidDataException("Le BCFZIP produit ne contient pas toutes les vues.");
                        if (!string.IsNullOrWhiteSpace(viewpoint.SnapshotFile))
                        {
                            var entry = zip.GetEntry(prefix + viewpoint.Guid + ".png");
                            if (entry == null || entry.Length <= 8L || entry.Length > MaxSnapshotBytes)
                                throw new InvalidDataException("Le BCFZIP produit ne contient pas toutes les captures référencées.");
                            // Zip entry streams cannot seek, and ValidatePng needs to seek, so the
                            // entry is first copied into memory; the size check above caps that
                            // copy at 32 MiB.
                            using (var stream = entry.Open())
                            using (var snapshot = new MemoryStream())
                            {
                                stream.CopyTo(snapshot);
                                snapshot.Position = 0;
                                ValidatePng(snapshot);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For a 3-byte array this writes an 8-byte length followed by the 3 bytes, 11 bytes in
        /// total.
        /// </summary>
        private static void WriteHashPart(Stream stream, byte[] bytes)
        {
            WriteHashLength(stream, bytes.Length);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static void WriteHashLength(Stream stream, long value)
        {
            var bytes = BitConverter.GetBytes(value);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Builds the JSON by hand with escaped strings and writes it as UTF-8 without BOM to a
        /// .tmp file. CreateNew fails if a .tmp file already exists. Flush(true) pushes the data to
        /// disk before the rename, so manifest.json only ever appears complete. The sha256 field
        /// holds the archive hash.
        /// </summary>
        private void WriteManifest(string stagingPath, string projectId, string glideProjectId,
            DateTime createdAt, string bcfzipSha256)
        {
            var builder = new StringBuilder();
            builder.AppendLine("{");
            builder.Append("  \"schema\": \"").Append(JsonEscape(ManifestSchema)).AppendLine("\",");
            builder.Append("  \"projectId\": \"").Append(JsonEscape(projectId)).AppendLine("\",");
            builder.Append("  \"glideProjectId\": \"").Append(JsonEscape(glideProjectId)).AppendLine("\",");
            builder.Append("  \"createdAt\": \"").Append(createdAt.ToString("o", CultureInfo.InvariantCulture)).AppendLine("\",");
            builder.Append("  \"sha256\": \"").Append(bcfzipSha256).AppendLine("\",");
            builder.Append("  \"bcfzipFilename\": \"").Append(BcfZipFileName).AppendLine("\"");
            builder.AppendLine("}");

            var temporaryPath = Path.Combine(stagingPath, "manifest.json.tmp");
            var targetPath = Path.Combine(stagingPath, ManifestFileName);
            var bytes = new UTF8Encoding(false).GetBytes(builder.ToString());
            using (var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(bytes, 0, bytes.Length);
                output.Flush(true);
            }
            File.Move(temporaryPath, targetPath);
        }

        private static string HashFile(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                return ToHex(sha.ComputeHash(stream));
            }
        }

        private static string ToHex(byte[] bytes)
        {
            // Lowercase, two digits per byte: 0x0A becomes "0a", and a 32-byte hash becomes 64
            // characters.
            return string.Concat((bytes ?? new byte[0]).Select(value => value.ToString("x2", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Accepts any format Guid.TryParse reads and returns the lowercase hyphenated form, so
        /// "{0F8FAD5B-D9CB-469F-A165-70867728950E}" becomes "0f8fad5b-d9cb-469f-a165-70867728950e".
        /// </summary>
        private static string NormalizeProjectGuid(string value)
        {
            Guid guid;
            if (!Guid.TryParse(value, out guid)) throw new InvalidDataException("Le ProjectGuid BCF est invalide.");
            return guid.ToString("D");
        }

        /// <summary>
        /// A blank value returns an empty string, which Publish treats as "not linked" and skips.
        /// Otherwise at most 256 characters, limited to letters, digits, '-', '_', '.' and ':'.
        /// </summary>
        private static string NormalizeGlideProjectId(string value)
        {
            var normalized = (value ?? string.Empty).Trim();
            if (normalized.Length == 0) return string.Empty;
            if (normalized.Length > MaxIdentifierLength || normalized.Any(character =>
                !char.IsLetterOrDigit(character) && character != '-' && character != '_' && character != '.' && character != ':'))
                throw new InvalidDataException("Le GlideProjectId BCF est invalide.");
            return normalized;
        }

        private static PublishRequest CreateRequest(string storePath, string assetsPath)
        {
            if (string.IsNullOrWhiteSpace(storePath) || string.IsNullOrWhiteSpace(assetsPath))
                throw new ArgumentException("Les chemins du projet BCF sont requis.");
            return new PublishRequest(Path.GetFullPath(storePath), Path.GetFullPath(assetsPath));
        }

        /// <summary>
        /// The root must be absolute, at most 2048 characters, contain no NUL, and not look like a
        /// URL. After trailing separators are removed it must not equal its own volume root: "C:\"
        /// becomes "C:", which equals its root, so it is rejected.
        /// </summary>
        private static string NormalizeFilesystemRoot(string configuredRoot)
        {
            var value = configuredRoot.Trim();
            if (value.IndexOf('\0') >= 0 || value.Length > 2048 || value.IndexOf("://", StringComparison.Ordinal) >= 0)
                throw new ArgumentException("La racine d'outbox doit être un chemin de fichiers interne.");
            if (!Path.IsPathRooted(value)) throw new ArgumentException("La racine d'outbox doit être absolue.");

            var full = Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var root = (Path.GetPathRoot(full) ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.IsNullOrEmpty(full) || string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("La racine d'outbox ne peut pas être la racine d'un volume ou d'un partage.");
            return full;
        }

        private static string ResolveDiagnosticsRoot(string configuredRoot)
        {
            // With no explicit path, the log goes to a fixed folder under the user's local
            // application data.
            if (!string.IsNullOrWhiteSpace(configuredRoot)) return Path.GetFullPath(configuredRoot);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LANRILOR", "BCF Manager", "OutboxState");
        }

        /// <summary>
        /// Null gives 4000 ms; values from 0 to 60000 ms are allowed and rounded up, so 1.2 ms
        /// becomes 2.
        /// </summary>
        private static int NormalizeDebounce(TimeSpan? debounce)
        {
            if (!debounce.HasValue) return DefaultDebounceMilliseconds;
            var milliseconds = debounce.Value.TotalMilliseconds;
            if (milliseconds < 0 || milliseconds > 60000d) throw new ArgumentOutOfRangeException("debounce");
            return (int)Math.Ceiling(milliseconds);
        }

        private static string JsonEscape(string value)
        {
            var builder = new StringBuilder();
            foreach (var character in value ?? string.Empty)
            {
                switch (character)
                {
                    case '\\': builder.Append("\\\\"); break;
                    case '"': builder.Append("\\\""); break;
                    case '\b': builder.Append("\\b"); break;
                    case '\f': builder.Append("\\f"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (character < ' ') builder.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                        else builder.Append(character);
                        break;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Caller must hold _gate. This creates the one-shot timer, or moves its only due time on
        /// the existing one; the Infinite period means it never repeats.
        /// </summary>
        private void ScheduleTimerLocked(int delayMilliseconds)
        {
            if (_debounceTimer == null) _debounceTimer = new Timer(TimerElapsed, null, delayMilliseconds, Timeout.Infinite);
            else _debounceTimer.Change(delayMilliseconds, Timeout.Infinite);
        }

        /// <summary>
        /// Caller must hold _gate. The field is cleared before Dispose, so a later schedule always
        /// creates a new timer.
        /// </summary>
        private void DisposeTimerLocked()
        {
            var timer = _debounceTimer;
            _debounceTimer = null;
            if (timer != null) timer.Dispose();
        }

        /// <summary>
        /// Replaces the status under the lock and returns that same status, which callers pass on
        /// as their result.
        /// </summary>
        private BcfOutboxStatus SetStatus(BcfOutboxState state, string detail, string packageName = null)
        {
            lock (_gate)
            {
                _status = NewStatus(state, detail, packageName);
                return _status;
            }
        }

        private BcfOutboxStatus SetFailure(string detail, Exception exception)
        {
            var status = SetStatus(BcfOutboxState.Failed, detail);
            WriteDiagnostic(detail, exception);
            return status;
        }

        private BcfOutboxStatus NewStatus(BcfOutboxState state, string detail, string packageName = null)
        {
            return new BcfOutboxStatus(state, detail, packageName, _diagnosticLogPath);
        }

        /// <summary>
        /// Each line holds the UTC round-trip timestamp and the message, plus the exception type
        /// name and message when given, separated by " | ".
        /// </summary>
        private void WriteDiagnostic(string message, Exception exception = null)
        {
            try
            {
                lock (DiagnosticLogGate)
                {
                    Directory.CreateDirectory(_diagnosticsRoot);
                    var line = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " | " + (message ?? string.Empty);
                    if (exception != null) line += " | " + exception.GetType().Name + " | " + exception.Message;
                    File.AppendAllText(_diagnosticLogPath, line + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch
            {
                // Diagnostics / Les diagnostics ne doivent jamais bloquer l'outil BCF.
            }
        }

        /// <summary>
        /// Deletes the whole staging folder recursively; errors are ignored so that they do not
        /// hide the exception that caused the cleanup.
        /// </summary>
        private static void TryDeleteStagingDirectory(string stagingPath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(stagingPath) && Directory.Exists(stagingPath))
                {
                    Directory.Delete(stagingPath, true);
                }
            }
            catch
            {
                // Nettoyage optimiste.
            }
        }

        /// <summary>
        /// Holds the store and assets paths, already made absolute by CreateRequest.
        /// </summary>
        private sealed class PublishRequest
        {
            public PublishRequest(string storePath, string assetsPath)
            {
                StorePath = storePath;
                AssetsPath = assetsPath;
            }

            public string StorePath { get; }
            public string AssetsPath { get; }
        }

        /// <summary>
        /// Keeps the parsed project together with the exact bytes it came from, for the
        /// fingerprint.
        /// </summary>
        private sealed class LoadedProject
        {
            public LoadedProject(BcfProjectStore project, byte[] xmlBytes)
            {
                Project = project;
                XmlBytes = xmlBytes;
            }

            public BcfProjectStore Project { get; }
            public byte[] XmlBytes { get; }
        }
    }
}
