/*
 * Holds a session's info, project repository and issue store, and hands saving and store
 * replacement to the owning service, which updates this workspace through the internal setters.
 * Export saves first, then writes the store's topics to a zip using the repository's assets path,
 * then flushes the outbox. An import result pairs a workspace with a read-only warning list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrilor.Bcf.Core
{
    public sealed class BcfSessionWorkspace
    {
        private readonly BcfSessionService _service;

        /// <summary>
        /// All four arguments are required, and a null throws ArgumentNullException.
        /// </summary>
        internal BcfSessionWorkspace(BcfSessionService service, BcfSessionInfo info, ProjectRepository repository, BcfProjectStore store)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
            Info = info ?? throw new ArgumentNullException(nameof(info));
            Repository = repository ?? throw new ArgumentNullException(nameof(repository));
            Store = store ?? throw new ArgumentNullException(nameof(store));
        }

        public BcfSessionInfo Info { get; internal set; }
        public ProjectRepository Repository { get; }
        public BcfProjectStore Store { get; private set; }

        public void Save()
        {
            _service.Save(this);
        }

        public void ReplaceStore(BcfProjectStore store)
        {
            _service.ReplaceStore(this, store);
        }

        /// <summary>
        /// Internal so only code in this assembly can swap the store; a null store throws.
        /// </summary>
        internal void SetStore(BcfProjectStore store)
        {
            Store = store ?? throw new ArgumentNullException(nameof(store));
        }

        public void FlushOutbox()
        {
            Repository.FlushOutbox();
        }

        public void ExportBcfZip(string destination)
        {
            // The export runs after Save and before the outbox flush.
            Save();
            new BcfZipService(Repository.AssetsPath).Export(destination, Store, Store.Topics);
            Repository.FlushOutbox();
        }
    }

    public sealed class BcfSessionImportResult
    {
        internal BcfSessionImportResult(BcfSessionWorkspace workspace, IEnumerable<string> warnings)
        {
            Workspace = workspace;
            // A null warning sequence becomes an empty list, and ToList copies the warnings, so
            // later changes to the caller's collection are not seen here.
            Warnings = (warnings ?? Enumerable.Empty<string>()).ToList().AsReadOnly();
        }

        public BcfSessionWorkspace Workspace { get; }
        public IReadOnlyList<string> Warnings { get; }
    }
}
