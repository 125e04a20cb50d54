/*
 * Keeps one directory of issue registers on disk, each made of a project.xml store beside a
 * session.xml manifest, either directly in DocumentRoot or nested under sessions/<project
 * key>/<session guid>. Public entry points normalize the project, take _gate, then choose between
 * opening a listed session, recovering a root store, adopting an unregistered root store, or
 * creating a new one. Every path ends in CreateWorkspace, and later saves come back through Save
 * and ReplaceStore into PersistWorkspaceCore, which re-reads the manifest to check that the
 * project and phase are unchanged. The store is always written before the manifest, and a nested
 * folder that fails midway is deleted.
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
    public sealed class BcfSessionService
    {
        /// <summary>
        /// The manifest's file name, looked for in DocumentRoot and in any folder below
        /// SessionsRoot.
        /// </summary>
        public const string SessionManifestFileName = "session.xml";
        public const string SessionsFolderName = "sessions";
        /// <summary>
        /// Reserved session id for a root project.xml that has no manifest; OpenSessionCore checks
        /// for it before searching manifests.
        /// </summary>
        public const string LegacySessionId = "legacy-root";
        /// <summary>
        /// ValidateManifest raises any lower stored version to this value, so manifests are always
        /// written at version 1 or above.
        /// </summary>
        private const int SessionSchemaVersion = 1;
        /// <summary>
        /// Upper bound on the trimmed project id length, enforced by NormalizeProjectId.
        /// </summary>
        private const int MaxIdentifierLength = 256;

        /// <summary>
        /// Every public method takes this lock before touching files, and the Core methods assume
        /// it is already held; Monitor is re-entrant, so OpenOrCreateForProject can call
        /// ListSessions while holding it.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// May be null; CreateRepository then builds repositories with a null publisher.
        /// </summary>
        private readonly Func<BcfOutboxPublisher> _publisherFactory;
        /// <summary>
        /// Both serializers are built once and reused for every read and write.
        /// </summary>
        private readonly XmlSerializer _manifestSerializer = new XmlSerializer(typeof(BcfSessionManifest));
        private readonly XmlSerializer _storeSerializer = new XmlSerializer(typeof(BcfProjectStore));

        public BcfSessionService(string documentRoot)
            : this(documentRoot, BcfOutboxPublisher.CreateFromEnvironment)
        {
        }

        public BcfSessionService(string documentRoot, Func<BcfOutboxPublisher> publisherFactory)
        {
            if (string.IsNullOrWhiteSpace(documentRoot)) throw new ArgumentException("Le dossier de sessions BCF est requis.", "documentRoot");
            // Resolving to a full path keeps the StorageRoot comparisons with DocumentRoot, and
            // the prefix check on SessionsRoot, consistent for relative inputs.
            DocumentRoot = Path.GetFullPath(documentRoot);
            SessionsRoot = Path.Combine(DocumentRoot, SessionsFolderName);
            _publisherFactory = publisherFactory;
            // Only the root is created here; SessionsRoot appears only when a nested session is
            // first written.
            Directory.CreateDirectory(DocumentRoot);
        }

        public string DocumentRoot { get; }
        public string SessionsRoot { get; }

        public IReadOnlyList<BcfSessionInfo> ListSessions(string metronomeProjectId = null)
        {
            // A blank filter means no project filtering; a non-blank one must pass
            // NormalizeProjectId, which throws on control characters or more than 256 characters.
            var requestedProjectId = string.IsNullOrWhiteSpace(metronomeProjectId) ? null : NormalizeProjectId(metronomeProjectId);
            lock (_gate)
            {
                var sessions = ReadManifestSessions().ToList();
                var rootHasManifest = File.Exists(Path.Combine(DocumentRoot, SessionManifestFileName));
                // A root project.xml with no manifest is shown as the legacy entry only when no
                // listed session already lives at DocumentRoot, so the same folder is never listed
                // twice.
                if (!rootHasManifest && !sessions.Any(info => string.Equals(info.StorageRoot, DocumentRoot, StringComparison.OrdinalIgnoreCase)))
                {
                    var legacy = ReadLegacyInfo();
                    if (legacy != null) sessions.Add(legacy);
                }
                // Newest opening first, then newest update, then name. Because a legacy store with
                // no project id carries an empty MetronomeProjectId, it is dropped whenever a
                // project filter is given.
                return sessions
                    .Where(info => requestedProjectId == null || string.Equals(info.MetronomeProjectId, requestedProjectId, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(info => info.LastOpenedAtUtc)
                    .ThenByDescending(info => info.UpdatedAtUtc)
                    .ThenBy(info => info.SessionName, StringComparer.CurrentCultureIgnoreCase)
                    .ToList()
                    .AsReadOnly();
            }
        }

        public BcfSessionWorkspace OpenOrCreateForProject(BcfSessionProject project, string defaultSessionName = null)
        {
            var normalized = NormalizeProject(project);
            lock (_gate)
            {
                // The first listed session is the one opened most recently for this project.
                var current = ListSessions(normalized.MetronomeProjectId).FirstOrDefault();
                if (current != null)
                    return OpenSessionCore(current.SessionId, normalized.MetronomeProjectId);

                // Reached only when nothing is listed, for example when the root manifest cannot
                // be read or belongs to another project but the root project.xml, or its .bak, is
                // bound to this one.
                var recovered = RecoverRootStoreForProjectCore(normalized, defaultSessionName);
                if (recovered != null) return recovered;

                var legacyStore = ReadLegacyStore();
                // An unregistered root store is adopted only when it is unbound and has no topics;
                // otherwise it is left untouched and a new session is made.
                if (legacyStore != null && string.IsNullOrWhiteSpace(legacyStore.GlideProjectId) && legacyStore.Topics.Count == 0)
                    return AdoptLegacySessionCore(normalized, defaultSessionName);

                // forceNested is false, so the new session takes DocumentRoot itself when the root
                // holds neither project.xml nor session.xml.
                return StartNewSessionCore(normalized, defaultSessionName, false);
            }
        }

        /// <summary>Ouvre le registre unique du projet sans proposer la création d’une variante locale.</summary>
        public BcfSessionWorkspace OpenSharedRegisterForProject(BcfSessionProject project, string defaultSessionName = null)
        {
            var normalized = NormalizeProject(project);
            lock (_gate)
            {
                // Unlike OpenOrCreateForProject, this prefers the session with the most topics,
                // then the latest update, then the latest opening, so the richest register wins
                // over the one opened last.
                var shared = ListSessions(normalized.MetronomeProjectId)
                    .OrderByDescending(info => info.TopicCount)
                    .ThenByDescending(info => info.UpdatedAtUtc)
                    .ThenByDescending(info => info.LastOpenedAtUtc)
                    .FirstOrDefault();
                if (shared != null) return OpenSessionCore(shared.SessionId, normalized.MetronomeProjectId);

                var recovered = RecoverRootStoreForProjectCore(normalized, defaultSessionName);
                if (recovered != null) return recovered;

                var legacyStore = ReadLegacyStore();
                if (legacyStore != null && string.IsNullOrWhiteSpace(legacyStore.GlideProjectId) && legacyStore.Topics.Count == 0)
                    return AdoptLegacySessionCore(normalized, defaultSessionName);

                return StartNewSessionCore(normalized, defaultSessionName, false);
            }
        }

        public BcfSessionWorkspace StartNewSession(BcfSessionProject project, string sessionName = null)
        {
            var normalized = NormalizeProject(project);
            lock (_gate) return StartNewSessionCore(normalized, sessionName, false);
        }

        /// <summary>Ouvre un registre distinct par phase (sessions, manifeste et snapshots isolés).</summary>
        public BcfSessionWorkspace OpenSharedRegisterForPhase(
            BcfSessionProject project, string phase, string legacyPhase = "SYN")
        {
            // Both phases go through BcfPhases.Require before any file is read; the plain ==
            // comparison further down relies on the values it returns.
            phase = BcfPhases.Require(phase);
            legacyPhase = BcfPhases.Require(legacyPhase);
            var normalized = NormalizeProject(project);
            lock (_gate)
            {
                // ListSessions already hides manifests whose PhaseReady is false, so a half-built
                // phase copy is never matched here and a new copy is started.
                var sessions = ListSessions(normalized.MetronomeProjectId);
                var current = sessions
                    .Where(info =>
                    {
                        // ReadManifest throws on a manifest it cannot validate, which makes this
                        // call fail rather than skip that session.
                        var manifest = ReadManifest(info.StorageRoot);
                        return manifest != null && manifest.PhaseReady && string.Equals(manifest.Phase, phase, StringComparison.Ordinal);
                    })
                    .OrderByDescending(info => info.UpdatedAtUtc)
                    .FirstOrDefault();
                if (current != null) return OpenSessionCore(current.SessionId, normalized.MetronomeProjectId);

                BcfSessionWorkspace workspace;
                // Only the legacy phase ("SYN" by default) inherits existing content; every other
                // phase starts with an empty store in its own nested folder.
                if (phase == legacyPhase)
                {
                    // Le registre existait avant la phase : réutiliser le plus
                    // fourni des registres sans phase pour ne pas le dédoubler.
                    var legacy = sessions
                        .Where(info => string.IsNullOrWhiteSpace(ReadManifest(info.StorageRoot)?.Phase))
                        .OrderByDescending(info => info.TopicCount)
                        .ThenByDescending(info => info.UpdatedAtUtc)
                        .FirstOrDefault();
                    // Falls back to the root project.xml when no phase-less session exists or its
                    // store cannot be read.
                    var legacyStore = legacy == null ? null : TryReadStore(Path.Combine(legacy.StorageRoot, "project.xml"));
                    if (legacyStore == null)
                        legacyStore = TryReadStore(Path.Combine(DocumentRoot, "project.xml"));
                    // Content is copied only when the source store's GlideProjectId matches this
                    // project; BindingsMatch treats a blank id as no match.
                    if (legacyStore != null && BindingsMatch(legacyStore.GlideProjectId, normalized.MetronomeProjectId))
                    {
                        // The copy is created with PhaseReady false, so if copying assets or
                        // replacing the store throws, the folder stays hidden from listing until
                        // it is deleted below.
                        workspace = StartNewSessionCore(normalized, "Registre BCF — " + phase, true, phase);
                        try
                        {
                            // The assets are copied from the chosen session folder, or from
                            // DocumentRoot when no session was chosen. The source folder and store are
                            // never modified, because the copy lives in a fresh folder.
                            CopyPhaseAssets(Path.Combine(legacy?.StorageRoot ?? DocumentRoot, "snapshots"), workspace.Repository.AssetsPath);
                            legacyStore.Phase = phase;
                            // ReplaceStore goes through PersistWorkspaceCore, which accepts it because
                            // the manifest's phase and the store's Phase now agree.
                            workspace.ReplaceStore(legacyStore);
                        }
                        catch
                        {
                            TryDeleteNewSession(workspace.Info.StorageRoot);
                            throw;
                        }
                    }
                    else
                        workspace = StartNewSessionCore(normalized, "Registre BCF — " + phase, true, phase);
                }
                else
                    workspace = StartNewSessionCore(normalized, "Registre BCF — " + phase, true, phase);

                // La phase est stockée aussi dans le store et le manifeste :
                // le store reste auto-portant même s'il est exporté d'un dossier de session.
                workspace.Store.Phase = phase;
                // Re-read from disk because PersistWorkspaceCore may have rewritten the manifest
                // during ReplaceStore.
                var phaseManifest = ReadManifest(workspace.Info.StorageRoot);
                phaseManifest.Phase = phase;
                // Setting PhaseReady is the step that makes the copy visible to ListSessions and
                // openable by OpenSessionCore.
                phaseManifest.PhaseReady = true;
                WriteManifest(workspace.Info.StorageRoot, phaseManifest);
                workspace.Save();
                return workspace;
            }
        }

        public BcfSessionWorkspace OpenSession(string sessionId, string expectedMetronomeProjectId = null)
        {
            if (string.IsNullOrWhiteSpace(sessionId)) throw new ArgumentException("L'identifiant de session est requis.", "sessionId");
            var expected = string.IsNullOrWhiteSpace(expectedMetronomeProjectId) ? null : NormalizeProjectId(expectedMetronomeProjectId);
            // The id is trimmed before lookup; matching against manifest ids ignores case.
            lock (_gate) return OpenSessionCore(sessionId.Trim(), expected);
        }

        public BcfSessionWorkspace AdoptLegacySession(BcfSessionProject project, string sessionName = null)
        {
            var normalized = NormalizeProject(project);
            lock (_gate) return AdoptLegacySessionCore(normalized, sessionName);
        }

        public BcfSessionImportResult ImportBcfZip(BcfSessionProject project, string bcfZipPath, string sessionName = null)
        {
            var normalized = NormalizeProject(project);
            // The path is checked before the lock is taken, so a missing file never creates a
            // folder.
            if (string.IsNullOrWhiteSpace(bcfZipPath) || !File.Exists(bcfZipPath)) throw new FileNotFoundException("La session BCFZIP à importer est introuvable.", bcfZipPath);
            lock (_gate)
            {
                var sessionId = Guid.NewGuid().ToString("D");
                // Imports always go into a new nested folder, never into DocumentRoot, even when
                // the root is free.
                var sessionRoot = NewSessionRoot(normalized.MetronomeProjectId, sessionId);
                EnsureSessionRootIsSafe(sessionRoot);
                Directory.CreateDirectory(sessionRoot);
                try
                {
                    var repository = CreateRepository(sessionRoot);
                    // BcfZipService writes the archive's images straight into the new session's
                    // assets folder, which is why the folder must exist first.
                    var import = new BcfZipService(repository.AssetsPath).Import(bcfZipPath);
                    var store = CreateStore(normalized);
                    // ProjectGuid is copied only when the archive's ProjectId parses as a GUID;
                    // otherwise the store keeps the value CreateStore gave it.
                    if (Guid.TryParse(import.ProjectId, out var projectGuid)) store.ProjectGuid = projectGuid.ToString("D");
                    // The store keeps this project's binding, so imported topics always join the
                    // chosen project whatever project the archive named.
                    store.Topics = import.Topics.ToList();
                    var now = DateTime.UtcNow;
                    var manifest = NewManifest(sessionId, normalized, SessionDisplayName(sessionName, normalized.ProjectName), now, false);
                    repository.Save(store);
                    WriteManifest(sessionRoot, manifest);
                    return new BcfSessionImportResult(CreateWorkspace(manifest, sessionRoot, repository, store), import.Warnings);
                }
                catch
                {
                    // Any failure removes the whole new folder, including images already
                    // extracted, and the original exception is rethrown.
                    TryDeleteNewSession(sessionRoot);
                    throw;
                }
            }
        }

        internal void Save(BcfSessionWorkspace workspace)
        {
            if (workspace == null) throw new ArgumentNullException("workspace");
            lock (_gate) PersistWorkspaceCore(workspace, workspace.Store, false);
        }

        internal void ReplaceStore(BcfSessionWorkspace workspace, BcfProjectStore store)
        {
            if (workspace == null) throw new ArgumentNullException("workspace");
            if (store == null) throw new ArgumentNullException("store");
            lock (_gate) PersistWorkspaceCore(workspace, store, true);
        }

        private void PersistWorkspaceCore(BcfSessionWorkspace workspace, BcfProjectStore store, bool replaceWorkspaceStore)
        {
            // Example: a workspace bound to "p-1" and a store whose GlideProjectId is " P-1 "
            // pass, because the store id is trimmed and the comparison ignores case; a blank or
            // different id throws before anything is written.
            var expectedProjectId = NormalizeProjectId(workspace.Info.MetronomeProjectId);
            var storeProjectId = (store.GlideProjectId ?? string.Empty).Trim();
            if (!string.Equals(expectedProjectId, storeProjectId, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Le projet METRONOME de la session ne peut pas être modifié. Ouvrez ou créez la session du projet cible.");
            var manifest = ReadManifest(workspace.Info.StorageRoot);
            if (manifest == null) throw new InvalidDataException("Le manifeste de session est absent.");
            // Une copie de phase a son propre dossier et son propre manifeste :
            // un store dont la phase diffère est donc forcément un tiroir périmé.
            if (!string.IsNullOrWhiteSpace(manifest.Phase) &&
                !string.Equals(manifest.Phase, BcfPhases.Require(store.Phase), StringComparison.Ordinal))
                throw new InvalidOperationException("La phase du registre ne peut pas changer. Ouvrez la session de la phase cible.");
            // Catches a folder whose manifest was replaced by another session or project while
            // this workspace was open.
            if (!string.Equals(manifest.SessionId, workspace.Info.SessionId, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(manifest.MetronomeProjectId, expectedProjectId, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Le manifeste de session ne correspond pas au projet chargé.");
            // The store is saved first, so UpdatedAtUtc in the manifest is only advanced after the
            // store write succeeded.
            workspace.Repository.Save(store);
            // A null store name keeps the manifest's name. An empty one reaches
            // NormalizeProjectName in WriteManifest and throws after the store has already been
            // written.
            manifest.ProjectName = store.ProjectName ?? manifest.ProjectName;
            manifest.UpdatedAtUtc = DateTime.UtcNow;
            WriteManifest(workspace.Info.StorageRoot, manifest);
            if (replaceWorkspaceStore) workspace.SetStore(store);
            // Info is rebuilt from the fresh manifest, so the topic count and timestamps seen by
            // callers follow every save.
            workspace.Info = ToInfo(manifest, workspace.Info.StorageRoot, store.Topics.Count);
        }

        private BcfSessionWorkspace RecoverRootStoreForProjectCore(BcfSessionProject project, string sessionName)
        {
            // Recovery runs only when the root already has a manifest; a root without one is
            // handled by the legacy adoption path.
            if (!File.Exists(Path.Combine(DocumentRoot, SessionManifestFileName))) return null;
            var storePath = Path.Combine(DocumentRoot, "project.xml");
            // project.xml is tried first, then project.xml.bak; the first readable file bound to
            // this project wins.
            foreach (var candidatePath in new[] { storePath, storePath + ".bak" })
            {
                var recoveredStore = TryReadStore(candidatePath);
                if (recoveredStore == null || !BindingsMatch(recoveredStore.GlideProjectId, project.MetronomeProjectId)) continue;
                return StartRecoveredSessionCore(project, sessionName, recoveredStore);
            }
            return null;
        }

        /// <summary>
        /// Copies a recovered root store into a new nested session and leaves the root files
        /// untouched.
        /// </summary>
        private BcfSessionWorkspace StartRecoveredSessionCore(BcfSessionProject project, string sessionName, BcfProjectStore recoveredStore)
        {
            var sessionId = Guid.NewGuid().ToString("D");
            var sessionRoot = NewSessionRoot(project.MetronomeProjectId, sessionId);
            EnsureSessionRootIsSafe(sessionRoot);
            Directory.CreateDirectory(sessionRoot);
            try
            {
                // Blank fields and the fallback name used by ReadLegacyStore are replaced with the
                // caller's project values; fields that are already filled are kept.
                if (string.IsNullOrWhiteSpace(recoveredStore.ProjectName) ||
                    string.Equals(recoveredStore.ProjectName, "Projet Navisworks", StringComparison.OrdinalIgnoreCase))
                    recoveredStore.ProjectName = project.ProjectName;
                if (string.IsNullOrWhiteSpace(recoveredStore.ProjectCode)) recoveredStore.ProjectCode = project.ProjectCode;
                if (string.IsNullOrWhiteSpace(recoveredStore.Operation)) recoveredStore.Operation = project.Operation;
                var now = DateTime.UtcNow;
                var manifest = NewManifest(sessionId, project, SessionDisplayName(sessionName, recoveredStore.ProjectName), now, false);
                var repository = CreateRepository(sessionRoot);
                // Only images named by the recovered topics are copied from the root snapshots
                // folder.
                CopySnapshotCache(Path.Combine(DocumentRoot, "snapshots"), repository.AssetsPath, recoveredStore);
                repository.Save(recoveredStore);
                WriteManifest(sessionRoot, manifest);
                return CreateWorkspace(manifest, sessionRoot, repository, recoveredStore);
            }
            catch
            {
                TryDeleteNewSession(sessionRoot);
                throw;
            }
        }

        /// <summary>
        /// Returns null instead of throwing for a missing, unreadable or malformed file
        /// (XmlSerializer reports bad XML as InvalidOperationException), so callers can move on to
        /// the next candidate.
        /// </summary>
        private BcfProjectStore TryReadStore(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            try
            {
                // Lecture partagée : le fichier reste lisible même si une
                // sauvegarde en cours le détient encore.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    return _storeSerializer.Deserialize(stream) as BcfProjectStore;
            }
            catch (InvalidOperationException) { return null; }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Copies the snapshot files that a store's topics reference, and no others.
        /// </summary>
        private static void CopySnapshotCache(string sourceRoot, string targetRoot, BcfProjectStore store)
        {
            if (!Directory.Exists(sourceRoot) || store == null || store.Topics == null) return;
            Directory.CreateDirectory(targetRoot);
            // Gathers each topic's main viewpoint plus its additional ones. Path.GetFileName drops
            // any directory part, so every copy lands flat in targetRoot, and names differing only
            // in case are copied once.
            var fileNames = (store.Topics ?? new List<BcfTopic>())
                .Where(topic => topic != null)
                .SelectMany(topic => new[] { topic.Viewpoint }.Concat(topic.AdditionalViewpoints ?? Enumerable.Empty<BcfViewpoint>()))
                .Where(viewpoint => viewpoint != null && !string.IsNullOrWhiteSpace(viewpoint.SnapshotFile))
                .Select(viewpoint => Path.GetFileName(viewpoint.SnapshotFile))
                .Where(fileName => !string.IsNullOrWhiteSpace(fileName))
                .Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var fileName in fileNames)
            {
                try
                {
                    var sourcePath = Path.Combine(sourceRoot, fileName);
                    var targetPath = Path.Combine(targetRoot, fileName);
                    // An existing target is never overwritten, and a missing source is skipped
                    // silently.
                    if (File.Exists(sourcePath) && !File.Exists(targetPath)) File.Copy(sourcePath, targetPath, false);
                }
                catch (IOException) { /* Le XML reste exploitable sans l'image en cache. */ }
                catch (UnauthorizedAccessException) { /* Un cache non lisible n'empêche pas la restauration du projet. */ }
            }
        }


        private BcfSessionWorkspace StartNewSessionCore(BcfSessionProject project, string sessionName, bool forceNested, string phase = null)
        {
            var sessionId = Guid.NewGuid().ToString("D");
            // forceNested, which phase registers always pass, skips the root even when it is free.
            var canUseRoot = !forceNested && CanUseDocumentRootForNewSession();
            var sessionRoot = canUseRoot ? DocumentRoot : NewSessionRoot(project.MetronomeProjectId, sessionId);
            if (!canUseRoot)
            {
                EnsureSessionRootIsSafe(sessionRoot);
                Directory.CreateDirectory(sessionRoot);
            }
            try
            {
                var now = DateTime.UtcNow;
                // isLegacyRoot follows canUseRoot, so a session created directly in DocumentRoot
                // is flagged as the root session.
                var manifest = NewManifest(sessionId, project, SessionDisplayName(sessionName, project.ProjectName), now, canUseRoot);
                manifest.Phase = phase ?? string.Empty;
                // Phase-less sessions are ready at once; phase sessions stay unready until
                // OpenSharedRegisterForPhase finishes its copy and flips the flag.
                manifest.PhaseReady = phase == null;
                // Phase registers get no publisher. For plain sessions, CreateRepository runs
                // before the manifest exists, so it falls back to the factory.
                var repository = CreateRepository(sessionRoot, withPublisher: phase == null);
                var store = CreateStore(project);
                if (phase != null) store.Phase = BcfPhases.Require(phase);
                repository.Save(store);
                WriteManifest(sessionRoot, manifest);
                return CreateWorkspace(manifest, sessionRoot, repository, store);
            }
            catch
            {
                // DocumentRoot is never deleted; only a nested folder created by this call is
                // removed.
                if (!canUseRoot) TryDeleteNewSession(sessionRoot);
                throw;
            }
        }

        /// <summary>
        /// Registers an existing root project.xml as a session in place by writing a manifest next
        /// to it.
        /// </summary>
        private BcfSessionWorkspace AdoptLegacySessionCore(BcfSessionProject project, string sessionName)
        {
            // Requires a root store with no manifest. A root that is already registered must be
            // opened through its manifest instead.
            if (!File.Exists(Path.Combine(DocumentRoot, "project.xml"))) throw new InvalidOperationException("Aucune session historique n'est disponible.");
            if (File.Exists(Path.Combine(DocumentRoot, SessionManifestFileName)))
                throw new InvalidOperationException("La session racine est déjà enregistrée.");

            var repository = CreateRepository(DocumentRoot);
            var store = repository.LoadOrCreate(project.ProjectName);
            // A store bound to another project is refused; an unbound one is bound to the caller's
            // project on the next line.
            if (!string.IsNullOrWhiteSpace(store.GlideProjectId) && !string.Equals(store.GlideProjectId.Trim(), project.MetronomeProjectId, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("La session historique appartient à un autre projet METRONOME.");
            store.GlideProjectId = project.MetronomeProjectId;
            if (string.IsNullOrWhiteSpace(store.ProjectName) || string.Equals(store.ProjectName, "Projet Navisworks", StringComparison.OrdinalIgnoreCase))
                store.ProjectName = project.ProjectName;
            if (string.IsNullOrWhiteSpace(store.Operation)) store.Operation = project.Operation;
            var now = DateTime.UtcNow;
            // The new session gets a fresh GUID, not LegacySessionId, so after this call it is
            // listed through its manifest.
            var manifest = NewManifest(Guid.NewGuid().ToString("D"), project, SessionDisplayName(sessionName, store.ProjectName), now, true);
            repository.Save(store);
            WriteManifest(DocumentRoot, manifest);
            return CreateWorkspace(manifest, DocumentRoot, repository, store);
        }

        private BcfSessionWorkspace OpenSessionCore(string sessionId, string expectedProjectId)
        {
            BcfSessionInfo info;
            // LegacySessionId resolves to the root store even without a manifest; any other id
            // must match a listed, ready manifest.
            if (string.Equals(sessionId, LegacySessionId, StringComparison.OrdinalIgnoreCase))
            {
                info = ReadLegacyInfo();
                if (info == null) throw new InvalidOperationException("La session historique est introuvable.");
            }
            else
            {
                info = ReadManifestSessions().FirstOrDefault(item => string.Equals(item.SessionId, sessionId, StringComparison.OrdinalIgnoreCase));
                if (info == null) throw new InvalidOperationException("La session BCF est introuvable.");
            }
            if (!string.IsNullOrWhiteSpace(expectedProjectId) && !string.Equals(info.MetronomeProjectId, expectedProjectId, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("La session demandée appartient à un autre projet METRONOME.");
            // An unbound root store cannot be opened this way; it has to be adopted first.
            if (!info.IsBound) throw new InvalidOperationException("La session historique doit être rattachée explicitement à un projet METRONOME.");

            var repository = CreateRepository(info.StorageRoot);
            var store = repository.LoadOrCreate(info.ProjectName);
            // Checked again on the loaded store, since a listed session's project.xml may have
            // changed on disk since listing.
            ValidateStoreBinding(store, info.MetronomeProjectId);
            var manifest = ReadManifest(info.StorageRoot);
            // Only the legacy root reaches this branch. Its manifest is built from the store
            // file's creation and write times and then written below, so after one open the root
            // is listed through its manifest and no longer as the legacy entry.
            if (manifest == null)
            {
                manifest = new BcfSessionManifest
                {
                    SchemaVersion = SessionSchemaVersion,
                    SessionId = Guid.NewGuid().ToString("D"),
                    MetronomeProjectId = info.MetronomeProjectId,
                    ProjectName = store.ProjectName,
                    SessionName = SessionDisplayName(info.SessionName, store.ProjectName),
                    CreatedAtUtc = File.GetCreationTimeUtc(repository.StorePath),
                    UpdatedAtUtc = File.GetLastWriteTimeUtc(repository.StorePath),
                    LastOpenedAtUtc = DateTime.UtcNow,
                    IsLegacyRoot = true
                };
            }
            else
            {
                // A phase copy that never reached PhaseReady is refused, which keeps a partial
                // copy from being edited.
                if (!manifest.PhaseReady)
                    throw new InvalidDataException("La copie de phase est incomplète. Rouvrez la phase pour reprendre sans modifier la source.");
                if (!string.IsNullOrWhiteSpace(manifest.Phase) && manifest.Phase != store.Phase)
                    throw new InvalidDataException("Le manifeste et le registre n’appartiennent pas à la même phase.");
                manifest.LastOpenedAtUtc = DateTime.UtcNow;
            }
            // Every successful open rewrites the manifest, at least to record LastOpenedAtUtc.
            WriteManifest(info.StorageRoot, manifest);
            return CreateWorkspace(manifest, info.StorageRoot, repository, store);
        }

        /// <summary>
        /// A lazy iterator: folders are scanned only when the caller enumerates, which every caller
        /// does inside _gate.
        /// </summary>
        private IEnumerable<BcfSessionInfo> ReadManifestSessions()
        {
            var roots = new List<string>();
            if (File.Exists(Path.Combine(DocumentRoot, SessionManifestFileName))) roots.Add(DocumentRoot);
            // Every session.xml anywhere below SessionsRoot counts, whatever its depth.
            if (Directory.Exists(SessionsRoot)) roots.AddRange(Directory.GetFiles(SessionsRoot, SessionManifestFileName, SearchOption.AllDirectories).Select(Path.GetDirectoryName).Where(path => !string.IsNullOrWhiteSpace(path)));
            foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                BcfSessionManifest manifest;
                // One unreadable or invalid manifest skips only that folder and never fails the
                // whole listing.
                try { manifest = ReadManifest(root); } catch { continue; }
                // Hidden here are phase copies that are not ready and manifests with no
                // project.xml beside them.
                if (manifest != null && manifest.PhaseReady && File.Exists(Path.Combine(root, "project.xml")))
                {
                    BcfProjectStore store;
                    try { store = CreateRepository(root, withPublisher: false).LoadOrCreate(manifest.ProjectName); }
                    catch { continue; }
                    // A store whose GlideProjectId disagrees with its manifest, or is blank, is
                    // left out.
                    if (BindingsMatch(store.GlideProjectId, manifest.MetronomeProjectId))
                        yield return ToInfo(manifest, root, store.Topics.Count);
                }
            }
        }

        private BcfSessionInfo ReadLegacyInfo()
        {
            var store = ReadLegacyStore();
            if (store == null) return null;
            var storePath = Path.Combine(DocumentRoot, "project.xml");
            // Both the last-update and last-opened times come from the store's last write time,
            // because there is no manifest to hold them. The project id is trimmed and is empty
            // when the store is unbound.
            return new BcfSessionInfo(LegacySessionId, (store.GlideProjectId ?? string.Empty).Trim(), store.ProjectName, "Session historique — " + (store.ProjectName ?? "Projet Navisworks"), File.GetCreationTimeUtc(storePath), File.GetLastWriteTimeUtc(storePath), File.GetLastWriteTimeUtc(storePath), store.Topics.Count, true, DocumentRoot);
        }

        private BcfProjectStore ReadLegacyStore()
        {
            if (!File.Exists(Path.Combine(DocumentRoot, "project.xml"))) return null;
            // Any failure while loading yields null, so a damaged root store simply stops
            // appearing as the legacy entry.
            try { return CreateRepository(DocumentRoot, withPublisher: false).LoadOrCreate("Projet Navisworks"); }
            catch { return null; }
        }


        /// <summary>
        /// Les registres de phase sont internes : seul le registre global peut
        /// déclencher une annonce METRONOME.
        /// </summary>
        private ProjectRepository CreateRepository(string root, bool withPublisher = true)
        {
            // The manifest at root is consulted even when withPublisher is true, so reopening a
            // phase register later still gets a null publisher.
            if (!withPublisher || !string.IsNullOrWhiteSpace(ReadManifest(root)?.Phase)) return new ProjectRepository(root, null);
            var publisher = _publisherFactory?.Invoke();
            return new ProjectRepository(root, publisher);
        }

        /// <summary>
        /// Recursive copy that throws as soon as it meets a reparse point in the source or any
        /// entry below it. Files that already exist at the target make File.Copy throw because
        /// overwrite is false.
        /// </summary>
        private static void CopyPhaseAssets(string source, string target)
        {
            if (!Directory.Exists(source)) return;
            if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Un lien de dossier ne peut pas servir de source BCF.");
            Directory.CreateDirectory(target);
            foreach (var entry in Directory.EnumerateFileSystemEntries(source))
            {
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Un lien ne peut pas être copié dans les ressources BCF.");
                var destination = Path.Combine(target, Path.GetFileName(entry));
                if ((attributes & FileAttributes.Directory) != 0)
                    CopyPhaseAssets(entry, destination);
                else
                    File.Copy(entry, destination, false);
            }
        }

        private BcfSessionWorkspace CreateWorkspace(BcfSessionManifest manifest, string root, ProjectRepository repository, BcfProjectStore store)
        {
            // Every workspace handed out has a store bound to its manifest's project, whichever
            // path built it.
            ValidateStoreBinding(store, manifest.MetronomeProjectId);
            return new BcfSessionWorkspace(this, ToInfo(manifest, root, store.Topics.Count), repository, store);
        }

        private static BcfProjectStore CreateStore(BcfSessionProject project)
        {
            // Operation falls back to the project name when blank; the store's GlideProjectId
            // carries the project binding that every later check compares against.
            return new BcfProjectStore { ProjectName = project.ProjectName, ProjectCode = project.ProjectCode, Client = project.Client, Operation = string.IsNullOrWhiteSpace(project.Operation) ? project.ProjectName : project.Operation, GlideProjectId = project.MetronomeProjectId, ProjectDescription = project.Description, ProjectImageUrl = project.ImageUrl, ProjectStatus = project.Status, GlideDeclaredModels = project.DeclaredModels };
        }

        private static BcfSessionManifest NewManifest(string sessionId, BcfSessionProject project, string sessionName, DateTime now, bool isLegacyRoot)
        {
            // All three timestamps start equal, so a new session sorts by creation time until it
            // is opened or saved.
            return new BcfSessionManifest { SchemaVersion = SessionSchemaVersion, SessionId = sessionId, MetronomeProjectId = project.MetronomeProjectId, ProjectName = project.ProjectName, SessionName = sessionName, CreatedAtUtc = now, UpdatedAtUtc = now, LastOpenedAtUtc = now, IsLegacyRoot = isLegacyRoot };
        }

        /// <summary>
        /// Returns null only when the file is absent. A file that is present but malformed, or that
        /// has an invalid id, throws.
        /// </summary>
        private BcfSessionManifest ReadManifest(string root)
        {
            var path = Path.Combine(root, SessionManifestFileName);
            if (!File.Exists(path)) return null;
            // Shared access lets the manifest be read while another handle still has it open for
            // writing or deletion.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                var manifest = _manifestSerializer.Deserialize(stream) as BcfSessionManifest;
                ValidateManifest(manifest);
                return manifest;
            }
        }

        private void WriteManifest(string root, BcfSessionManifest manifest)
        {
            // Validation runs before anything touches disk, so a manifest that fails it never
            // replaces the current file.
            ValidateManifest(manifest);
            Directory.CreateDirectory(root);
            var path = Path.Combine(root, SessionManifestFileName);
            var tempPath = path + ".tmp";
            // The new content is flushed to disk in session.xml.tmp first. File.Replace then swaps
            // it in and keeps the previous manifest as session.xml.bak, so the real file holds
            // either the old or the new content.
            using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            { _manifestSerializer.Serialize(stream, manifest); stream.Flush(true); }
            if (File.Exists(path)) File.Replace(tempPath, path, path + ".bak", true);
            else File.Move(tempPath, path);
        }

        /// <summary>
        /// Mutates the manifest as well as checking it, so every read or write produces canonical
        /// values.
        /// </summary>
        private static void ValidateManifest(BcfSessionManifest manifest)
        {
            if (manifest == null) throw new InvalidDataException("Le manifeste de session est illisible.");
            Guid sessionId;
            if (!Guid.TryParse(manifest.SessionId, out sessionId)) throw new InvalidDataException("L'identifiant de session est invalide.");
            // Rewrites the id in the lowercase hyphenated "D" form, so ids from any parseable GUID
            // spelling compare equally.
            manifest.SessionId = sessionId.ToString("D");
            manifest.MetronomeProjectId = NormalizeProjectId(manifest.MetronomeProjectId);
            manifest.ProjectName = NormalizeProjectName(manifest.ProjectName);
            manifest.SessionName = SessionDisplayName(manifest.SessionName, manifest.ProjectName);
            manifest.SchemaVersion = Math.Max(manifest.SchemaVersion, SessionSchemaVersion);
            // Missing dates cascade: with only CreatedAtUtc set, UpdatedAtUtc and LastOpenedAtUtc
            // both take its value; with none set, all three take the current time.
            if (manifest.CreatedAtUtc == default(DateTime)) manifest.CreatedAtUtc = DateTime.UtcNow;
            if (manifest.UpdatedAtUtc == default(DateTime)) manifest.UpdatedAtUtc = manifest.CreatedAtUtc;
            if (manifest.LastOpenedAtUtc == default(DateTime)) manifest.LastOpenedAtUtc = manifest.UpdatedAtUtc;
        }

        private static BcfSessionProject NormalizeProject(BcfSessionProject project)
        {
            if (project == null) throw new ArgumentNullException("project");
            // Returns a copy with a validated id and name and with every optional text field
            // turned from null into empty; the caller's object is not changed.
            return new BcfSessionProject(NormalizeProjectId(project.MetronomeProjectId), NormalizeProjectName(project.ProjectName)) { ProjectCode = project.ProjectCode ?? string.Empty, Client = project.Client ?? string.Empty, Operation = project.Operation ?? string.Empty, Description = project.Description ?? string.Empty, ImageUrl = project.ImageUrl ?? string.Empty, Status = project.Status ?? string.Empty, DeclaredModels = project.DeclaredModels ?? string.Empty };
        }

        private static string NormalizeProjectId(string value)
        {
            var normalized = (value ?? string.Empty).Trim();
            // Example: "  P-1\t" trims to "P-1" and passes, while an empty string, a 257-character
            // id, or an id with an embedded control character throws.
            if (normalized.Length == 0 || normalized.Length > MaxIdentifierLength || normalized.Any(char.IsControl))
                throw new ArgumentException("L'identifiant du projet METRONOME est invalide.");
            return normalized;
        }

        private static string NormalizeProjectName(string value)
        {
            var normalized = (value ?? string.Empty).Trim();
            if (normalized.Length == 0) throw new ArgumentException("Le nom du projet METRONOME est requis.");
            return normalized;
        }

        private static string SessionDisplayName(string requested, string projectName)
        {
            var normalized = (requested ?? string.Empty).Trim();
            // Example: a requested name of "  " with project "Alpha" gives "Session — Alpha"; any
            // non-blank request is kept as trimmed.
            return normalized.Length > 0 ? normalized : "Session — " + projectName;
        }

        private static void ValidateStoreBinding(BcfProjectStore store, string expectedProjectId)
        {
            // A null store, for example from a failed deserialization, is reported as unreadable
            // rather than as a project mismatch.
            if (store == null) throw new InvalidDataException("Le project.xml de la session est illisible.");
            if (!BindingsMatch(store.GlideProjectId, expectedProjectId))
                throw new InvalidDataException("Le project.xml appartient à un autre projet METRONOME.");
        }

        private static bool BindingsMatch(string first, string second)
        {
            // Two blank ids never match, so an unbound store matches no project at all.
            return !string.IsNullOrWhiteSpace(first) && !string.IsNullOrWhiteSpace(second) && string.Equals(first.Trim(), second.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private bool CanUseDocumentRootForNewSession()
        {
            // The root holds a new session only when it contains neither a store nor a manifest.
            return !File.Exists(Path.Combine(DocumentRoot, "project.xml")) && !File.Exists(Path.Combine(DocumentRoot, SessionManifestFileName));
        }

        private string NewSessionRoot(string projectId, string sessionId)
        {
            // Example layout: sessions/<first 12 bytes of SHA-256 of the project id, as 24 hex
            // characters>/<session GUID as 32 hex characters without hyphens>. All sessions of one
            // project share a folder, and no project id text appears in a path.
            return Path.Combine(SessionsRoot, StableKey(projectId), Guid.Parse(sessionId).ToString("N"));
        }

        private void EnsureSessionRootIsSafe(string sessionRoot)
        {
            // A separator is appended before the prefix test, so with SessionsRoot
            // "C:\docs\sessions" a path "C:\docs\sessions2\x" is rejected, and so is SessionsRoot
            // itself.
            var rootFull = Path.GetFullPath(SessionsRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!Path.GetFullPath(sessionRoot).StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Le dossier de session sort de la racine autorisée.");
        }

        private void TryDeleteNewSession(string sessionRoot)
        {
            try
            {
                // Re-checking the prefix before the recursive delete means DocumentRoot and
                // anything outside SessionsRoot are never removed this way.
                EnsureSessionRootIsSafe(sessionRoot);
                if (Directory.Exists(sessionRoot)) Directory.Delete(sessionRoot, true);
            }
            catch { /* L'erreur initiale est conservée. */ }
        }

        private static string StableKey(string value)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty)).Take(12).Select(item => item.ToString("x2")));
        }

        private static BcfSessionInfo ToInfo(BcfSessionManifest manifest, string root, int topicCount)
        {
            return new BcfSessionInfo(manifest.SessionId, manifest.MetronomeProjectId, manifest.ProjectName, manifest.SessionName, manifest.CreatedAtUtc, manifest.UpdatedAtUtc, manifest.LastOpenedAtUtc, topicCount, manifest.IsLegacyRoot, root);
        }

        [Serializable]
        [XmlRoot("LanrilorBcfSession")]
        public sealed class BcfSessionManifest
        {
            [XmlAttribute] public int SchemaVersion { get; set; } = SessionSchemaVersion;
            public string SessionId { get; set; } = string.Empty;
            public string MetronomeProjectId { get; set; } = string.Empty;
            public string ProjectName { get; set; } = string.Empty;
            public string SessionName { get; set; } = string.Empty;
            public string Phase { get; set; } = string.Empty;
            public bool PhaseReady { get; set; } = true;
            public DateTime CreatedAtUtc { get; set; }
            public DateTime UpdatedAtUtc { get; set; }
            public DateTime LastOpenedAtUtc { get; set; }
            public bool IsLegacyRoot { get; set; }
        }
    }
}
