/*
 * Converts between in-memory topics and a zip archive that holds one folder per topic guid, with
 * XML markup and viewpoint entries, a JSON comment sidecar, PNG snapshots and attached documents.
 * Export first fills in missing topic data with EnsureTopic and checks that every referenced
 * snapshot and attachment exists in the assets folder, so a missing file stops it before the
 * destination is touched. Import builds one ImportArchiveContext that vets every entry name, size
 * and compression ratio before anything is read. It then parses each markup.bcf in archive order,
 * and the shared context hands out unique guids and tracks byte budgets across all topics. Files
 * written to the assets folder during import are deleted again when a BcfImportSecurityException
 * aborts the run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace Lanrilor.Bcf.Core
{
    /// <summary>
    /// Its only state is the assets folder. Every snapshot and attachment file that export reads or
    /// import writes lives in that one folder.
    /// </summary>
    public sealed class BcfZipService
    {
        /// <summary>
        /// Numbers and dates are formatted and parsed with this culture, so archive content does
        /// not depend on the machine's regional settings.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Every exported entry is stamped with this fixed time, so two exports of identical topics
        /// give identical entry metadata.
        /// </summary>
        private static readonly DateTimeOffset StableEntryTimestamp = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
        /// <summary>
        /// Import caps. The archive size, entry count, total and per-entry sizes and the ratio are
        /// checked from zip headers in CreateImportContext before any entry is opened.
        /// ReadEntryBytes then checks the real decompressed bytes against those headers.
        /// </summary>
        private const long MaxArchiveBytes = 1024L * 1024L * 256L; // 256 MiB
        private const int MaxArchiveEntries = 4096;
        private const long MaxTotalUncompressedBytes = 1024L * 1024L * 512L; // 512 MiB
        private const long MaxEntryUncompressedBytes = 1024L * 1024L * 64L; // 64 MiB
        /// <summary>
        /// Besides XML entries, this cap also bounds the JSON sidecar and each imported document,
        /// because those are read with ReadEntryBytes(entry, MaxXmlBytes) too.
        /// </summary>
        private const long MaxXmlBytes = 1024L * 1024L * 4L; // 4 MiB
        private const long MaxSnapshotBytes = 1024L * 1024L * 32L; // 32 MiB
        /// <summary>
        /// Counted across the whole archive in ReserveSnapshot, not per topic.
        /// </summary>
        private const int MaxImportedSnapshots = 2048;
        private const int MaxEntryNameLength = 512;
        /// <summary>
        /// Applied only to entries over 1 MiB. For example, a 64 MiB entry stored in 32 KiB gives
        /// 65536 KiB / 32 KiB = 2048, which is above 1000, so it is rejected.
        /// </summary>
        private const long MaxCompressionRatio = 1000L;
        private readonly string _assetsPath;

        /// <summary>
        /// A null path throws at once. The folder is created here because both import and export
        /// assume it exists; CreateDirectory does nothing when the folder is already present.
        /// </summary>
        public BcfZipService(string assetsPath)
        {
            _assetsPath = assetsPath ?? throw new ArgumentNullException(nameof(assetsPath));
            Directory.CreateDirectory(_assetsPath);
        }

        /// <summary>
        /// When sourceTopics is null, every topic of the project is exported. EnsureTopic writes
        /// generated guids, viewpoints, cameras and empty lists straight into the caller's topic
        /// objects, so those values are visible to the caller after the call. Both validations run
        /// before File.Create, so a missing snapshot or attachment throws without truncating an
        /// existing destination file.
        /// </summary>
        public void Export(string destination, BcfProjectStore project, IEnumerable<BcfTopic> sourceTopics)
        {
            if (string.IsNullOrWhiteSpace(destination)) throw new ArgumentException("Le fichier BCFZIP est requis.", nameof(destination));
            if (project == null) throw new ArgumentNullException(nameof(project));
            // Materialised once because the list is enumerated by EnsureTopic, both validations,
            // BuildExtensions and the write loop.
            var topics = (sourceTopics ?? project.Topics).ToList();
            foreach (var topic in topics) EnsureTopic(topic);
            ValidateReferencedSnapshots(topics);
            ValidateReferencedAttachments(topics);
            // GetDirectoryName returns an empty string for a bare file name. The directory is then
            // skipped and the file goes into the current directory.
            var directory = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // The archive does not leave the stream open, so disposing the ZipArchive also closes
            // the file. Entries are written in Create mode one after another.
            using (var stream = File.Create(destination))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, false, Encoding.UTF8))
            {
                // The version is always declared as 2.1, which is the value Import accepts without
                // a warning.
                WriteText(zip, "bcf.version", new XDocument(new XDeclaration("1.0", "UTF-8", null), new XElement("Version", new XAttribute("VersionId", "2.1"))).ToString());
                WriteText(zip, "project.bcfp", BuildProject(project).ToString());
                // The extension lists are built from all exported topics together, so the whole
                // archive shares one set of types, statuses, labels and users.
                WriteText(zip, "bcf.extensions", BuildExtensions(topics).ToString());
                foreach (var topic in topics)
                {
                    // Each topic's entries go under its guid folder. ParseMarkup later resolves
                    // sibling file names relative to the folder of the markup entry.
                    var folder = topic.Guid + "/";
                    WriteText(zip, folder + "markup.bcf", BuildMarkup(topic).ToString());
                    // The JSON sidecar also lists deleted comments and user ids, which the markup
                    // leaves out. ImportCommentMetadata uses it to restore them.
                    WriteText(zip, folder + "lanrilor.comment-metadata.json", BuildCommentMetadata(topic));
                    foreach (var viewpoint in AllViewpoints(topic))
                    {
                        // Snapshot-only viewpoints get no .bcfv entry. BuildMarkup likewise omits
                        // their Viewpoint element, and the two must agree or import would look for
                        // a missing entry.
                        if (!viewpoint.SnapshotOnly) WriteText(zip, folder + viewpoint.Guid + ".bcfv", BuildViewpoint(viewpoint).ToString());
                        if (!string.IsNullOrWhiteSpace(viewpoint.SnapshotFile))
                        {
                            // The name is trimmed the same way ValidateReferencedSnapshots checked
                            // it. The archive entry is named after the viewpoint guid rather than
                            // the local file, matching the Snapshot element BuildMarkup writes.
                            var snapshot = Path.Combine(_assetsPath, viewpoint.SnapshotFile.Trim());
                            WriteFile(zip, folder + viewpoint.Guid + ".png", snapshot);
                        }
                    }
                    // Several comments can carry the same attachment. Because the archive name
                    // comes from the attachment's id or asset id, repeats map to one name and only
                    // the first copy is written, using a case-insensitive set.
                    var addedAttachmentNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Attachments of deleted comments are skipped here, in
                    // ValidateReferencedAttachments and in BuildMarkup alike, so only files that
                    // were checked are read.
                    foreach (var attachment in topic.Comments.Where(comment => !comment.IsDeleted).SelectMany(comment => comment.Attachments ?? new List<BcfCommentAttachment>()))
                    {
                        var archiveName = AttachmentArchiveName(attachment);
                        if (!addedAttachmentNames.Add(archiveName)) continue;
                        WriteFile(zip, folder + archiveName, BcfCommentFiles.ResolveLocalPath(_assetsPath, attachment.LocalFile));
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same deleted-comment filter as the export loop. BcfCommentFiles.ReadValidated
        /// is called only for its checks and its result is discarded, so any exception it raises
        /// aborts the export before the destination file is created.
        /// </summary>
        private void ValidateReferencedAttachments(IEnumerable<BcfTopic> topics)
        {
            foreach (var attachment in topics.SelectMany(topic => topic.Comments ?? new List<BcfComment>()).Where(comment => !comment.IsDeleted).SelectMany(comment => comment.Attachments ?? new List<BcfCommentAttachment>()))
            {
                var localFile = BcfCommentFiles.ResolveLocalPath(_assetsPath, attachment.LocalFile);
                if (!File.Exists(localFile)) throw new InvalidDataException("Téléchargez la pièce jointe avant l'export BCF : " + attachment.FileName);
                BcfCommentFiles.ReadValidated(localFile);
            }
        }


        /// <summary>
        /// Each snapshot reference must be a bare file name with a .png extension (checked without
        /// regard to case) that exists in the assets folder. For example, "sub/a.png" fails because
        /// Path.GetFileName gives "a.png", which differs from the full text.
        /// </summary>
        private void ValidateReferencedSnapshots(IEnumerable<BcfTopic> topics)
        {
            foreach (var viewpoint in topics.SelectMany(AllViewpoints))
            {
                if (string.IsNullOrWhiteSpace(viewpoint.SnapshotFile)) continue;
                var name = viewpoint.SnapshotFile.Trim();
                if (!string.Equals(name, Path.GetFileName(name), StringComparison.Ordinal) || !string.Equals(Path.GetExtension(name), ".png", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Nom de capture BCF non valide.");
                if (!File.Exists(Path.Combine(_assetsPath, name))) throw new InvalidDataException("Capture BCF référencée introuvable : " + name);
            }
        }

        /// <summary>
        /// Most problems become entries in result.Warnings. A markup that fails to parse is skipped
        /// with a warning, but a BcfImportSecurityException is rethrown. That aborts the whole
        /// import and deletes the snapshot and document files already created for earlier topics.
        /// </summary>
        public BcfImportResult Import(string source)
        {
            if (string.IsNullOrWhiteSpace(source) || !File.Exists(source)) throw new FileNotFoundException("Le fichier BCFZIP est introuvable.", source);
            // The compressed file size is checked before the archive is opened at all.
            if (new FileInfo(source).Length > MaxArchiveBytes) throw new InvalidDataException("Le fichier BCFZIP dépasse la taille maximale autorisée.");
            var result = new BcfImportResult();
            var createdFiles = new List<string>();

            try
            {
                using (var stream = File.OpenRead(source))
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, false, Encoding.UTF8))
                {
                    // Every entry name, duplicate, size and ratio is validated here before any
                    // entry content is read.
                    var context = CreateImportContext(zip);
                    var versionEntry = context.Find("bcf.version");
                    // A missing version entry is tolerated, and the archive is read as version
                    // 2.1.
                    if (versionEntry == null)
                        result.Warnings.Add("bcf.version absent : interprétation en BCF 2.1.");
                    else
                    {
                        // LoadXml charges the entry against the shared processed-bytes budget.
                        // Malformed XML even here throws a security exception that aborts the
                        // import.
                        var version = LoadXml(context, versionEntry).Root?.Attribute("VersionId")?.Value;
                        if (version != "2.1") result.Warnings.Add("Version " + (version ?? "inconnue") + " importée avec le profil de compatibilité 2.1.");
                    }
                    var projectEntry = context.Find("project.bcfp");
                    if (projectEntry != null)
                    {
                        // Searches all descendants by local name without regard to case, so a
                        // namespaced or differently cased Project element is still found.
                        var projectElement = LoadXml(context, projectEntry).Descendants().FirstOrDefault(element => string.Equals(element.Name.LocalName, "Project", StringComparison.OrdinalIgnoreCase));
                        var projectGuidText = projectElement?.Attributes().FirstOrDefault(attribute => string.Equals(attribute.Name.LocalName, "ProjectId", StringComparison.OrdinalIgnoreCase))?.Value ?? string.Empty;
                        // The id is stored in D format, so
                        // "{3F2504E0-4F89-11D3-9A0C-0305E82C3301}" becomes
                        // "3f2504e0-4f89-11d3-9a0c-0305e82c3301". An absent id leaves ProjectId
                        // unset with no warning; only non-blank, unparsable text warns.
                        if (Guid.TryParse(projectGuidText, out var projectGuid))
                            result.ProjectId = projectGuid.ToString("D");
                        else if (!string.IsNullOrWhiteSpace(projectGuidText)) result.Warnings.Add("ProjectId BCF invalide : une nouvelle identité de projet sera utilisée.");
                        result.ProjectName = projectElement?.Elements().FirstOrDefault(element => string.Equals(element.Name.LocalName, "Name", StringComparison.OrdinalIgnoreCase))?.Value ?? string.Empty;
                    }

                    // OrderedEntries keeps the archive's own order, so topics, and the fresh guids
                    // handed out for duplicates, follow it. The leaf name matches markup.bcf at
                    // any folder depth, without regard to case.
                    foreach (var entry in context.OrderedEntries.Where(entry => string.Equals(EntryLeafName(entry.FullName), "markup.bcf", StringComparison.OrdinalIgnoreCase)))
                    {
                        try
                        {
                            var topic = ParseMarkup(context, entry, result.Warnings);
                            result.Topics.Add(topic);
                            // Paths are recorded only after a topic parsed fully, and SnapshotFile
                            // is set only by a successful CommitSnapshots. The outer catch can
                            // therefore delete exactly the files that belong to topics already
                            // accepted.
                            createdFiles.AddRange(AllViewpoints(topic).Where(viewpoint => !string.IsNullOrWhiteSpace(viewpoint.SnapshotFile)).Select(viewpoint => Path.Combine(_assetsPath, viewpoint.SnapshotFile)));
                            createdFiles.AddRange(topic.Comments.SelectMany(comment => comment.Attachments).Where(attachment => !string.IsNullOrWhiteSpace(attachment.LocalFile)).Select(attachment => BcfCommentFiles.ResolveLocalPath(_assetsPath, attachment.LocalFile)));
                        }
                        catch (BcfImportSecurityException) { throw; }
                        catch (Exception exception) { result.Warnings.Add(entry.FullName + " : " + exception.Message); }
                    }
                }
            }
            catch
            {
                // Cleanup runs only on a failure that escapes the loop, which means a security
                // exception or an archive-level error. Delete errors are swallowed so the original
                // exception is the one rethrown.
                foreach (var file in createdFiles.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    try { if (File.Exists(file)) File.Delete(file); }
                    catch { }
                }
                throw;
            }
            return result;
        }

        /// <summary>
        /// Builds one topic from a markup entry and the sibling entries in its folder. Topic,
        /// comment and viewpoint guids all pass through the shared context, so guids already used
        /// elsewhere in the archive are replaced. Source viewpoint guids are then remapped so
        /// comment references follow the replacement. Anything that writes files (documents, then
        /// snapshots) runs last, so an XML or reference error earlier leaves nothing on disk.
        /// </summary>
        private BcfTopic ParseMarkup(ImportArchiveContext context, ZipArchiveEntry markupEntry, IList<string> warnings)
        {
            var root = LoadXml(context, markupEntry).Root ?? throw new InvalidDataException("Markup vide.");
            var topicElement = Child(root, "Topic") ?? throw new InvalidDataException("Topic absent.");
            var topicGuid = context.NormalizeUniqueGuid(Attribute(topicElement, "Guid"), GuidKind.Topic, warnings);
            // Accepts both shapes: a Labels element holding Label children, or a Labels element
            // holding the text itself. For example,
            // <Labels>A</Labels><Labels><Label>B</Label></Labels> gives A and B. Blank labels are
            // dropped.
            var labels = Children(topicElement, "Labels")
                .SelectMany(element => Children(element, "Label").Any() ? Children(element, "Label").Select(label => label.Value) : new[] { element.Value })
                .Where(label => !string.IsNullOrWhiteSpace(label))
                .ToList();
            // Value matches child names exactly, including case and namespace, unlike Child and
            // Attribute. An element that is namespaced or cased differently therefore falls back
            // to the default given here. Prefixed labels are kept out of Labels because
            // ApplyLanrilorLabels turns them back into fields, and AllLabels adds them again on
            // export.
            var topic = new BcfTopic
            {
                Guid = topicGuid,
                TopicType = Attribute(topicElement, "TopicType") ?? "Issue",
                Status = Attribute(topicElement, "TopicStatus") ?? "Active",
                Title = Value(topicElement, "Title", "Sujet BCF importé"),
                Description = Value(topicElement, "Description", string.Empty),
                Priority = Value(topicElement, "Priority", "Normal"),
                AssignedTo = Value(topicElement, "AssignedTo", string.Empty),
                Stage = Value(topicElement, "Stage", "Coordination"),
                Labels = string.Join("; ", labels.Where(label => !IsLanrilorLabel(label))),
                CreationAuthor = Value(topicElement, "CreationAuthor", Environment.UserName),
                ModifiedAuthor = Value(topicElement, "ModifiedAuthor", Environment.UserName),
                CreationDate = ParseDate(Value(topicElement, "CreationDate", null), DateTime.UtcNow),
                ModifiedDate = ParseDate(Value(topicElement, "ModifiedDate", null), DateTime.UtcNow),
                DueDate = ParseNullableDate(Value(topicElement, "DueDate", null))
            };

            ApplyLanrilorLabels(topic, labels);
            var index = 0;
            // When Index is missing or not an integer, the topic keeps its default Index.
            if (int.TryParse(Value(topicElement, "Index", null), NumberStyles.Integer, Invariant, out index))
                topic.Index = index;

            // Viewpoint guids can only be remapped once the viewpoints are parsed. Each comment's
            // raw reference is therefore held here and resolved after the viewpoint loop.
            var commentViewpointReferences = new Dictionary<BcfComment, string>();
            // Comments are accepted both directly under Markup and inside a Comments wrapper.
            // Children(null) yields nothing when the wrapper is absent.
            var commentElements = Children(root, "Comment")
                .Concat(Children(Child(root, "Comments"), "Comment"));
            foreach (var commentElement in commentElements)
            {
                // The Guid attribute is read here by exact name. Date and Text go through Value,
                // so missing values become the current UTC time and an empty string.
                var comment = new BcfComment
                {
                    Guid = context.NormalizeUniqueGuid(commentElement.Attribute("Guid") == null ? null : (string)commentElement.Attribute("Guid"), GuidKind.Comment, warnings),
                    Date = ParseDate(Value(commentElement, "Date", null), DateTime.UtcNow),
                    Author = Value(commentElement, "Author", "Auteur inconnu"),
                    Text = Value(commentElement, "Comment", string.Empty),
                    ModifiedDate = ParseNullableDate(Value(commentElement, "ModifiedDate", null)),
                    ModifiedAuthor = Value(commentElement, "ModifiedAuthor", string.Empty),
                    ViewpointGuid = string.Empty
                };
                topic.Comments.Add(comment);
                commentViewpointReferences[comment] = Attribute(Child(commentElement, "Viewpoint"), "Guid") ?? string.Empty;
            }

            // A Viewpoints element either wraps ViewPoint children, each of which is a viewpoint,
            // or is itself a viewpoint, as BuildMarkup writes it. The ViewPoint match is exact and
            // case-sensitive. A container with neither a Viewpoint nor a Snapshot child is
            // ignored.
            var viewpointElements = new List<XElement>();
            foreach (var container in Children(root, "Viewpoints"))
            {
                var explicitViewpoints = container.Elements().Where(element => element.Name.LocalName == "ViewPoint").ToList();
                if (explicitViewpoints.Count > 0) viewpointElements.AddRange(explicitViewpoints);
                else if (Child(container, "Viewpoint") != null || Child(container, "Snapshot") != null) viewpointElements.Add(container);
            }

            // Sibling references resolve against the markup's folder. For "abc/markup.bcf" the
            // folder is "abc", and a root-level markup gives an empty folder.
            var parsedFolder = EntryDirectoryName(markupEntry.FullName);
            var sourceGuidToLanrilor = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var pendingSnapshots = new List<PendingSnapshot>();
            for (var i = 0; i < viewpointElements.Count; i++)
            {
                var v = viewpointElements[i];
                var sourceGuid = Attribute(v, "Guid") ?? string.Empty;
                // A guid is redrawn while a PNG with that name already exists in the assets
                // folder, because CommitSnapshots writes "<guid>.png" and refuses to overwrite.
                // This also applies to viewpoints without a snapshot.
                var localGuid = context.NormalizeUniqueGuid(sourceGuid, GuidKind.Viewpoint, warnings);
                while (File.Exists(Path.Combine(_assetsPath, localGuid + ".png")))
                    localGuid = context.NormalizeUniqueGuid(null, GuidKind.Viewpoint, warnings);
                // When source guids repeat, the first viewpoint wins the mapping, so comments
                // pointing at that guid attach to it.
                if (!string.IsNullOrWhiteSpace(sourceGuid) && !sourceGuidToLanrilor.ContainsKey(sourceGuid))
                    sourceGuidToLanrilor.Add(sourceGuid, localGuid);

                // The first viewpoint becomes the main one and the rest are numbered by position.
                // For example, index 2 is named "Vue secondaire 2".
                var viewpoint = new BcfViewpoint { Guid = localGuid, DisplayName = i == 0 ? "Vue principale" : "Vue secondaire " + i.ToString() };
                var viewpointFileName = Child(v, "Viewpoint")?.Value;
                var snapshotFileName = Child(v, "Snapshot")?.Value;
                // An unsafe reference, such as a path or a wrong extension, throws a security
                // exception. That aborts the whole import rather than producing a warning.
                var safeViewpointFileName = string.IsNullOrWhiteSpace(viewpointFileName) ? null : ValidateReferenceFileName(viewpointFileName, ".bcfv", "vue");
                var safeSnapshotFileName = string.IsNullOrWhiteSpace(snapshotFileName) ? null : ValidateReferenceFileName(snapshotFileName, ".png", "capture");
                var viewpointEntry = safeViewpointFileName == null ? null : context.Find(CombineEntryName(parsedFolder, safeViewpointFileName));
                // Snapshot-only status follows from the missing Viewpoint element, not from
                // whether its entry exists. A referenced .bcfv that is absent from the archive
                // leaves a normal viewpoint with nothing parsed into it.
                viewpoint.SnapshotOnly = safeViewpointFileName == null;
                if (viewpoint.SnapshotOnly)
                {
                    viewpoint.ContextKind = "document2d";
                    viewpoint.Camera = null;
                }
                if (viewpointEntry != null)
                    ParseViewpoint(LoadXml(context, viewpointEntry), viewpoint);

                // The snapshot is charged to the budgets now, but its bytes are only read and
                // written in CommitSnapshots, after the documents.
                var snapshotEntry = safeSnapshotFileName == null ? null : context.Find(CombineEntryName(parsedFolder, safeSnapshotFileName));
                if (snapshotEntry != null)
                {
                    context.ReserveSnapshot(snapshotEntry);
                    pendingSnapshots.Add(new PendingSnapshot(viewpoint, snapshotEntry));
                }
                if (i == 0) topic.Viewpoint = viewpoint; else topic.AdditionalViewpoints.Add(viewpoint);
            }

            // References to unknown or blank viewpoint guids leave the comment's ViewpointGuid
            // empty.
            foreach (var pair in commentViewpointReferences)
            {
                string mapped;
                if (!string.IsNullOrWhiteSpace(pair.Value) && sourceGuidToLanrilor.TryGetValue(pair.Value, out mapped))
                    pair.Key.ViewpointGuid = mapped;
            }

            // Files written by ImportCommentDocuments are deleted if documents, metadata or
            // snapshot commit fails. CommitSnapshots removes its own files.
            var createdDocumentFiles = new List<string>();
            try
            {
                // The order matters: documents can add a placeholder comment, metadata then
                // adjusts comments and attachment names, and snapshots are committed last.
                ImportCommentDocuments(context, topicElement, topic, parsedFolder, warnings, createdDocumentFiles);
                ImportCommentMetadata(context, topic, parsedFolder, warnings);
                CommitSnapshots(pendingSnapshots);
            }
            catch
            {
                foreach (var file in createdDocumentFiles)
                {
                    try { if (File.Exists(file)) File.Delete(file); }
                    catch { }
                }
                throw;
            }
            return topic;
        }

        /// <summary>
        /// The perspective camera is read when present, otherwise the orthogonal one. Missing
        /// coordinates default to 0, and a missing or unparsable field of view or scale defaults to
        /// 45 or 10. With no camera element, the viewpoint's camera is left as it was.
        /// </summary>
        private static void ParseViewpoint(XDocument document, BcfViewpoint viewpoint)
        {
            var root = document.Root ?? throw new InvalidDataException("VisualizationInfo vide.");
            var perspective = Child(root, "PerspectiveCamera");
            var orthogonal = Child(root, "OrthogonalCamera");
            var camera = perspective ?? orthogonal;
            if (camera != null)
            {
                viewpoint.Camera = new BcfCamera
                {
                    IsOrthographic = orthogonal != null,
                    ViewPointX = Coordinate(camera, "CameraViewPoint", "X"),
                    ViewPointY = Coordinate(camera, "CameraViewPoint", "Y"),
                    ViewPointZ = Coordinate(camera, "CameraViewPoint", "Z"),
                    DirectionX = Coordinate(camera, "CameraDirection", "X"),
                    DirectionY = Coordinate(camera, "CameraDirection", "Y"),
                    DirectionZ = Coordinate(camera, "CameraDirection", "Z"),
                    UpX = Coordinate(camera, "CameraUpVector", "X"),
                    UpY = Coordinate(camera, "CameraUpVector", "Y"),
                    UpZ = Coordinate(camera, "CameraUpVector", "Z"),
                    FieldOfViewDegrees = ParseDouble(Value(camera, "FieldOfView", "45"), 45.0),
                    ViewToWorldScale = ParseDouble(Value(camera, "ViewToWorldScale", "10"), 10.0)
                };
            }

            var components = Child(root, "Components");
            // Child and Children accept null, so a missing Components or Selection element simply
            // gives empty lists.
            var selectedReferences = Children(Child(components, "Selection"), "Component").ToList();
            viewpoint.ComponentReferences = selectedReferences.Select(ParseComponentReference).Where(IsUsableComponent).ToList();
            // ComponentGuids keeps only references with a well-formed IFC guid, de-duplicated
            // without regard to case. References with just an authoring-tool id stay in
            // ComponentReferences only.
            viewpoint.ComponentGuids = viewpoint.ComponentReferences.Select(reference => reference.IfcGuid).Where(IsIfcGuid).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var visibilityElement = Child(components, "Visibility");
            // HasVisibilityState records whether a Visibility element existed at all.
            // DefaultVisibility falls back to true when the attribute is missing or is not a
            // boolean word.
            viewpoint.HasVisibilityState = visibilityElement != null;
            viewpoint.DefaultVisibility = ParseBool(Attribute(visibilityElement, "DefaultVisibility"), true);
            viewpoint.VisibilityExceptions = Children(Child(visibilityElement, "Exceptions"), "Component")
                .Select(ParseComponentReference)
                .Where(IsUsableComponent)
                .ToList();
            // Components are accepted either directly under Color or in a nested Components
            // element. Groups with no colour text or no usable component are dropped.
            viewpoint.Coloring = Children(Child(components, "Coloring"), "Color")
                .Select(color => new BcfColoringGroup
                {
                    Color = Attribute(color, "Color") ?? string.Empty,
                    Components = Children(color, "Component").Concat(Children(Child(color, "Components"), "Component"))
                        .Select(ParseComponentReference)
                        .Where(IsUsableComponent)
                        .ToList()
                })
                .Where(group => !string.IsNullOrWhiteSpace(group.Color) && group.Components.Count > 0)
                .ToList();

            // Planes whose direction length is 1e-6 or less are dropped, the same threshold
            // BuildViewpoint uses on export.
            viewpoint.ClippingPlanes = Children(Child(root, "ClippingPlanes"), "ClippingPlane")
                .Select(plane => new BcfClippingPlane
                {
                    LocationX = Coordinate(plane, "Location", "X"),
                    LocationY = Coordinate(plane, "Location", "Y"),
                    LocationZ = Coordinate(plane, "Location", "Z"),
                    DirectionX = Coordinate(plane, "Direction", "X"),
                    DirectionY = Coordinate(plane, "Direction", "Y"),
                    DirectionZ = Coordinate(plane, "Direction", "Z")
                })
                .Where(plane => VectorLength(plane.DirectionX, plane.DirectionY, plane.DirectionZ) > 0.000001)
                .ToList();
        }

        /// <summary>
        /// A null project name is replaced by a fixed default. ProjectGuid is written exactly as
        /// stored.
        /// </summary>
        private static XDocument BuildProject(BcfProjectStore project)
        {
            return new XDocument(new XDeclaration("1.0", "UTF-8", null),
                new XElement("ProjectExtension", new XElement("Project", new XAttribute("ProjectId", project.ProjectGuid), new XElement("Name", project.ProjectName ?? "Projet Navisworks"))));
        }

        /// <summary>
        /// Each list merges the topics' own values with fixed defaults, then Values de-duplicates
        /// and sorts it. Topic values come first, so their spelling wins. For example, a topic
        /// status "active" keeps that lower-case form and the default "Active" is dropped as a
        /// duplicate.
        /// </summary>
        private static XDocument BuildExtensions(IEnumerable<BcfTopic> topics)
        {
            var all = topics.ToList();
            return new XDocument(new XDeclaration("1.0", "UTF-8", null),
                new XElement("Extensions",
                    Values("TopicTypes", "TopicType", all.Select(t => t.TopicType).Concat(new[] { "Clash", "Issue", "Request", "Information" })),
                    Values("TopicStatuses", "TopicStatus", all.Select(t => t.Status).Concat(new[] { "Active", "InProgress", "Resolved", "Closed" })),
                    Values("Priorities", "Priority", all.Select(t => t.Priority).Concat(new[] { "Critical", "High", "Normal", "Low" })),
                    Values("TopicLabels", "TopicLabel", all.SelectMany(AllLabels)),
                    Values("Stages", "Stage", all.Select(t => t.Stage).Concat(new[] { "Coordination", "Validation", "Execution" })),
                    Values("Users", "User", all.SelectMany(t => new[] { t.CreationAuthor, t.ModifiedAuthor, t.AssignedTo }))));
        }

        /// <summary>
        /// Blank values are dropped, the rest are trimmed and de-duplicated without regard to case
        /// (keeping the first spelling), then ordered with the default string comparer.
        /// </summary>
        private static XElement Values(string parent, string child, IEnumerable<string> values)
        {
            return new XElement(parent, values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v).Select(v => new XElement(child, v)));
        }

        /// <summary>
        /// An Id that parses as a guid is reused in D format. Otherwise the first 16 bytes of the
        /// SHA-256 of the UTF-8 AssetId, or Id when AssetId is null, form the guid. The same asset
        /// therefore always gets the same document guid and archive name across exports.
        /// </summary>
        private static string AttachmentDocumentGuid(BcfCommentAttachment attachment)
        {
            Guid parsed;
            if (Guid.TryParse(attachment.Id, out parsed)) return parsed.ToString("D");
            using (var sha = SHA256.Create())
            {
                var guidBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(attachment.AssetId ?? attachment.Id ?? string.Empty)).Take(16).ToArray();
                var result = new Guid(guidBytes);
                return result.ToString("D");
            }
        }

        /// <summary>
        /// ContentType is called only for its InvalidDataException, so an unsupported file type
        /// stops the export. For Id "3F2504E0-4F89-11D3-9A0C-0305E82C3301" and "Plan.PDF" the name
        /// is "document-3f2504e0-4f89-11d3-9a0c-0305e82c3301.pdf".
        /// </summary>
        private static string AttachmentArchiveName(BcfCommentAttachment attachment)
        {
            BcfCommentFiles.ContentType(attachment.FileName);
            return "document-" + AttachmentDocumentGuid(attachment) + Path.GetExtension(attachment.FileName).ToLowerInvariant();
        }

        /// <summary>
        /// Restores attachments from internal DocumentReference elements. The Description that
        /// BuildMarkup writes (the marker prefix, the comment guid, " | ", the file name) routes
        /// each document back to its comment. Documents whose comment cannot be found go on one
        /// shared placeholder comment. External references, blank references, unsupported types and
        /// missing entries only add warnings. An unsafe name or an invalid file aborts the import.
        /// </summary>
        private void ImportCommentDocuments(ImportArchiveContext context, XElement topicElement, BcfTopic topic, string folder, IList<string> warnings, IList<string> createdDocuments)
        {
            foreach (var reference in Children(topicElement, "DocumentReference"))
            {
                if (string.Equals(Attribute(reference, "isExternal"), "true", StringComparison.OrdinalIgnoreCase))
                {
                    warnings.Add("Document externe conservé dans le BCF source, non téléchargé automatiquement.");
                    continue;
                }
                var referenced = Value(reference, "ReferencedDocument", string.Empty);
                if (string.IsNullOrWhiteSpace(referenced)) continue;
                string mime;
                // Type support is checked before the name rules. An unsupported extension is
                // skipped with a warning instead of reaching ValidateReferenceFileName.
                try { mime = BcfCommentFiles.ContentType(referenced); }
                catch (InvalidDataException) { warnings.Add("Format de document BCF non pris en charge : " + Path.GetFileName(referenced)); continue; }
                // Passing the reference's own extension as the expected one means only the
                // bare-file-name rules can fail here.
                var safeReferencedName = ValidateReferenceFileName(referenced, Path.GetExtension(referenced), "document");
                var entry = context.Find(CombineEntryName(folder, safeReferencedName));
                if (entry == null) { warnings.Add("Document BCF absent : " + safeReferencedName); continue; }
                var rawDescription = Value(reference, "Description", safeReferencedName);
                var markerEnd = rawDescription.IndexOf(" | ", StringComparison.Ordinal);
                // For "<marker prefix>1234 | plan.pdf", markerEnd points at " | ", so commentId is
                // "1234". Any other description gives an empty id, which matches no comment.
                // Comment guids replaced by NormalizeUniqueGuid no longer match, so their
                // documents also go to the placeholder.
                var commentId = rawDescription.StartsWith("LANRILOR commentaire ", StringComparison.Ordinal) && markerEnd > "LANRILOR commentaire ".Length
                    ? rawDescription.Substring("LANRILOR commentaire ".Length, markerEnd - "LANRILOR commentaire ".Length) : string.Empty;
                var comment = topic.Comments
                    .FirstOrDefault(candidate => string.Equals(candidate.Guid, commentId, StringComparison.OrdinalIgnoreCase));
                if (comment == null)
                {
                    // The placeholder is found by its exact text, so every unmatched document in
                    // the topic shares one comment. That comment is created with no Guid.
                    comment = topic.Comments.FirstOrDefault(candidate => candidate.Text == "Documents joints au sujet BCF.");
                    if (comment == null)
                    {
                        comment = new BcfComment { Author = topic.CreationAuthor, Date = topic.CreationDate, Text = "Documents joints au sujet BCF." };
                        topic.Comments.Add(comment);
                    }
                }
                // A comment holding five attachments takes no more, and the extra document is
                // skipped with a warning.
                if (comment.Attachments.Count >= 5) { warnings.Add("Plus de cinq documents associés au même commentaire : document ignoré."); continue; }
                var bytes = ReadEntryBytes(entry, MaxXmlBytes);
                // The fresh random name means an imported document never overwrites an existing
                // asset. The extension comes from the validated reference, lower-cased.
                var localFile = "import-document-" + Guid.NewGuid().ToString("N") + Path.GetExtension(safeReferencedName).ToLowerInvariant();
                var localPath = BcfCommentFiles.ResolveLocalPath(_assetsPath, localFile);
                // The bytes are written first because ReadValidated takes a path. The path is
                // recorded before validation so the caller's cleanup also covers it. A validation
                // failure deletes the file and turns any error into a security exception that
                // aborts the import.
                File.WriteAllBytes(localPath, bytes);
                createdDocuments.Add(localPath);
                try { BcfCommentFiles.ReadValidated(localPath); }
                catch
                {
                    File.Delete(localPath);
                    throw new BcfImportSecurityException("Une pièce jointe BCF contient un format non valide.");
                }
                // The display name comes from the text after " | ", reduced to a bare file name.
                // It is kept only when its content type equals the reference's. For example,
                // "plan.pdf" over a ".png" reference falls back to the referenced name.
                var displayName = markerEnd >= 0 ? Path.GetFileName(rawDescription.Substring(markerEnd + 3)) : safeReferencedName;
                try { if (BcfCommentFiles.ContentType(displayName) != mime) displayName = safeReferencedName; }
                catch (InvalidDataException) { displayName = safeReferencedName; }
                using (var sha = SHA256.Create())
                {
                    // AssetId is the lower-case hex SHA-256 of the content, so identical bytes get
                    // identical asset ids.
                    var hash = string.Concat(sha.ComputeHash(bytes).Select(value => value.ToString("x2")));
                    comment.Attachments.Add(new BcfCommentAttachment
                    {
                        Id = AttachmentDocumentGuid(new BcfCommentAttachment { Id = Attribute(reference, "Guid"), AssetId = safeReferencedName }),
                        AssetId = "asset-" + hash,
                        FileName = displayName,
                        ContentType = mime,
                        ByteLength = bytes.LongLength,
                        LocalFile = localFile
                    });
                }
            }
        }

        /// <summary>
        /// Unlike the markup, the sidecar includes deleted comments, with their attachment lists
        /// emptied, plus user ids and deletion data. The anonymous property names are the JSON keys
        /// that the CommentMetadata classes mirror on import. Each path equals the archive entry
        /// name Export writes for that attachment.
        /// </summary>
        private static string BuildCommentMetadata(BcfTopic topic)
        {
            // Matches the 4 MiB limit used when the sidecar is read back.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
            return serializer.Serialize(new { schema = "lanrilor-bcf-comment-metadata/1", comments = topic.Comments.Select(comment => new
            {
                id = comment.Guid,
                createdByUserId = comment.CreatedByUserId,
                author = comment.Author,
                createdAt = XmlDate(comment.Date),
                body = comment.Text,
                modifiedAt = comment.ModifiedDate.HasValue ? XmlDate(comment.ModifiedDate.Value) : null,
                modifiedAuthor = comment.ModifiedAuthor,
                modifiedByUserId = comment.ModifiedByUserId,
                deletedAt = comment.DeletedDate.HasValue ? XmlDate(comment.DeletedDate.Value) : null,
                deletedByUserId = comment.DeletedByUserId,
                attachments = comment.IsDeleted ? new object[0] : (comment.Attachments ?? new List<BcfCommentAttachment>()).Select(attachment => (object)new
                {
                    id = attachment.Id,
                    assetId = attachment.AssetId,
                    fileName = attachment.FileName,
                    contentType = attachment.ContentType,
                    byteLength = attachment.ByteLength,
                    path = AttachmentArchiveName(attachment)
                }).ToArray()
            }).ToArray() });
        }

        /// <summary>
        /// The sidecar is optional. Unreadable JSON adds a warning, and a different schema string
        /// is ignored without one. Each valid item is matched to a comment by normalized guid. A
        /// comment absent from the markup is recreated only when its deletedAt parses, which
        /// restores deleted comments. Modification fields override only when present, but
        /// DeletedDate is always replaced, so a missing deletedAt clears it.
        /// </summary>
        private void ImportCommentMetadata(ImportArchiveContext context, BcfTopic topic, string folder, IList<string> warnings)
        {
            var entry = context.Find(CombineEntryName(folder, "lanrilor.comment-metadata.json"));
            if (entry == null) return;
            CommentMetadata metadata;
            try { metadata = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 }.Deserialize<CommentMetadata>(Encoding.UTF8.GetString(ReadEntryBytes(entry, MaxXmlBytes))); }
            catch (Exception exception) when (exception is ArgumentException || exception is InvalidOperationException) { warnings.Add("Métadonnées des commentaires LANRILOR illisibles : " + exception.Message); return; }
            if (metadata?.schema != "lanrilor-bcf-comment-metadata/1") return;
            foreach (var item in metadata.comments ?? new CommentMetadataItem[0])
            {
                Guid parsed;
                if (item == null || !Guid.TryParse(item.id, out parsed)) continue;
                var target = topic.Comments.FirstOrDefault(value => string.Equals(value.Guid, parsed.ToString("D"), StringComparison.OrdinalIgnoreCase));
                if (target == null)
                {
                    var deletedDate = ParseNullableDate(item.deletedAt);
                    if (deletedDate.HasValue)
                    {
                        // A recreated comment's guid is added directly and does not go through the
                        // context's guid sets.
                        target = new BcfComment { Guid = parsed.ToString("D"), Author = item.author ?? string.Empty, Date = ParseDate(item.createdAt, topic.CreationDate), Text = item.body ?? string.Empty };
                        topic.Comments.Add(target);
                    }
                }
                if (target == null) continue;
                target.ModifiedDate = ParseNullableDate(item.modifiedAt) ?? target.ModifiedDate;
                target.ModifiedAuthor = item.modifiedAuthor ?? target.ModifiedAuthor;
                target.DeletedDate = ParseNullableDate(item.deletedAt);
                // User ids are always blanked on import, whatever the sidecar holds.
                target.CreatedByUserId = string.Empty;
                target.ModifiedByUserId = string.Empty;
                target.DeletedByUserId = string.Empty;
                foreach (var attachment in target.Attachments)
                {
                    // The attachment is found by rebuilding its archive path from Id and
                    // lower-cased extension. The sidecar's file name is taken only when it is a
                    // bare file name with the same content type. For example, "Plan final.pdf" can
                    // rename a PDF attachment but not a PNG one.
                    var itemAttachment = (item.attachments ?? new CommentMetadataAttachment[0]).FirstOrDefault(value => value != null && string.Equals(value.path, "document-" + attachment.Id + Path.GetExtension(attachment.FileName).ToLowerInvariant(), StringComparison.OrdinalIgnoreCase));
                    if (itemAttachment == null || string.IsNullOrWhiteSpace(itemAttachment.fileName) || Path.GetFileName(itemAttachment.fileName) != itemAttachment.fileName) continue;
                    try { if (BcfCommentFiles.ContentType(itemAttachment.fileName) == attachment.ContentType) attachment.FileName = itemAttachment.fileName; }
                    catch (InvalidDataException) { }
                }
            }
        }

        /// <summary>
        /// Deleted comments and their attachments are left out. Every label, including the prefixed
        /// field labels, becomes its own Labels element. Element() drops blank values, so empty
        /// fields produce no element. Description carries the extra fields merged by
        /// BuildDescription.
        /// </summary>
        private static XDocument BuildMarkup(BcfTopic topic)
        {
            var topicElement = new XElement("Topic",
                new XAttribute("Guid", topic.Guid),
                new XAttribute("TopicType", topic.TopicType ?? "Issue"),
                new XAttribute("TopicStatus", topic.Status ?? "Active"),
                Element("Title", topic.Title),
                Element("Priority", topic.Priority),
                new XElement("Index", topic.Index),
                AllLabels(topic).Select(label => new XElement("Labels", label)),
                new XElement("CreationDate", XmlDate(topic.CreationDate)),
                Element("CreationAuthor", topic.CreationAuthor),
                new XElement("ModifiedDate", XmlDate(topic.ModifiedDate)),
                Element("ModifiedAuthor", topic.ModifiedAuthor),
                topic.DueDate.HasValue ? new XElement("DueDate", XmlDate(topic.DueDate.Value)) : null,
                Element("AssignedTo", topic.AssignedTo),
                Element("Stage", topic.Stage),
                Element("Description", BuildDescription(topic)),
                topic.Comments.Where(comment => !comment.IsDeleted).SelectMany(comment => (comment.Attachments ?? new List<BcfCommentAttachment>()).Select(attachment => new XElement("DocumentReference",
                    new XAttribute("Guid", AttachmentDocumentGuid(attachment)),
                    new XAttribute("isExternal", false),
                    new XElement("ReferencedDocument", AttachmentArchiveName(attachment)),
                    new XElement("Description", "LANRILOR commentaire " + comment.Guid + " | " + attachment.FileName))))
            );
            // ModifiedAuthor is written only together with ModifiedDate, so an author without a
            // date is lost.
            var comments = topic.Comments.Where(c => !c.IsDeleted).Select(c => new XElement("Comment",
                new XAttribute("Guid", c.Guid),
                new XElement("Date", XmlDate(c.Date)), Element("Author", c.Author), Element("Comment", c.Text),
                string.IsNullOrWhiteSpace(c.ViewpointGuid) ? null : new XElement("Viewpoint", new XAttribute("Guid", c.ViewpointGuid)),
                c.ModifiedDate.HasValue ? new XElement("ModifiedDate", XmlDate(c.ModifiedDate.Value)) : null,
                c.ModifiedDate.HasValue ? Element("ModifiedAuthor", c.ModifiedAuthor) : null));
            // Index is the viewpoint's position in AllViewpoints order. The file names are built
            // from the viewpoint guid, matching the entries Export writes.
            var viewpoints = AllViewpoints(topic).Select((viewpoint, index) => new XElement("Viewpoints",
                new XAttribute("Guid", viewpoint.Guid),
                viewpoint.SnapshotOnly ? null : new XElement("Viewpoint", viewpoint.Guid + ".bcfv"),
                string.IsNullOrWhiteSpace(viewpoint.SnapshotFile) ? null : new XElement("Snapshot", viewpoint.Guid + ".png"),
                new XElement("Index", index)));
            return new XDocument(new XDeclaration("1.0", "UTF-8", null),
                new XElement("Markup", topicElement, comments, viewpoints));
        }

        /// <summary>
        /// A missing camera is exported as a default BcfCamera. An orthographic camera writes
        /// ViewToWorldScale and a perspective one writes FieldOfView, never both. The output order
        /// is Components, camera, then ClippingPlanes.
        /// </summary>
        private static XDocument BuildViewpoint(BcfViewpoint viewpoint)
        {
            var camera = viewpoint.Camera ?? new BcfCamera();
            var cameraElement = new XElement(camera.IsOrthographic ? "OrthogonalCamera" : "PerspectiveCamera",
                Vector("CameraViewPoint", camera.ViewPointX, camera.ViewPointY, camera.ViewPointZ),
                Vector("CameraDirection", camera.DirectionX, camera.DirectionY, camera.DirectionZ),
                Vector("CameraUpVector", camera.UpX, camera.UpY, camera.UpZ),
                camera.IsOrthographic ? new XElement("ViewToWorldScale", Number(camera.ViewToWorldScale)) : new XElement("FieldOfView", Number(camera.FieldOfViewDegrees)));
            var selectedReferences = MergeSelectionReferences(viewpoint).ToList();
            var hiddenExceptions = DistinctComponents(viewpoint.VisibilityExceptions).ToList();
            // Colours must be 6 or 8 hex digits and are written trimmed and upper-cased. Groups
            // whose components all fail IsUsableComponent end up empty and are dropped.
            var colorGroups = (viewpoint.Coloring ?? new List<BcfColoringGroup>()).Where(group => group != null && IsBcfColor(group.Color))
                .Select(group => new XElement("Color",
                    new XAttribute("Color", group.Color.Trim().ToUpperInvariant()),
                    DistinctComponents(group.Components).Select(BuildComponent))).Where(element => element.Elements("Component").Any()).ToList();
            XElement components = null;
            // Components is written only when there is a selection, a recorded visibility state or
            // a colour group. When it is written it always includes Visibility, whose
            // DefaultVisibility is "false" only when a state was recorded and the default is
            // hidden.
            if (selectedReferences.Count > 0 || viewpoint.HasVisibilityState || colorGroups.Count > 0)
            {
                components = new XElement("Components",
                    selectedReferences.Count == 0 ? null : new XElement("Selection", selectedReferences.Select(BuildComponent)),
                    new XElement("Visibility", new XAttribute("DefaultVisibility", viewpoint.HasVisibilityState && !viewpoint.DefaultVisibility ? "false" : "true"),
                        viewpoint.HasVisibilityState && hiddenExceptions.Count > 0 ? new XElement("Exceptions", hiddenExceptions.Select(BuildComponent)) : null),
                    colorGroups.Count == 0 ? null : new XElement("Coloring", colorGroups));
            }
            // Uses the same 1e-6 direction-length threshold as ParseViewpoint, so degenerate
            // planes are never written.
            var useClipping = (viewpoint.ClippingPlanes ?? new List<BcfClippingPlane>()).Where(plane => plane != null && VectorLength(plane.DirectionX, plane.DirectionY, plane.DirectionZ) > 0.000001)
                .Select(plane => new XElement("ClippingPlane", Vector("Location", plane.LocationX, plane.LocationY, plane.LocationZ), Vector("Direction", plane.DirectionX, plane.DirectionY, plane.DirectionZ))).ToList();
            return new XDocument(new XDeclaration("1.0", "UTF-8", null), new XElement("VisualizationInfo", new XAttribute("Guid", viewpoint.Guid), components, cameraElement, useClipping.Count == 0 ? null : new XElement("ClippingPlanes", useClipping)));
        }

        /// <summary>
        /// Full references come before the bare guid list, and DistinctComponents keeps the first
        /// of each key. A bare guid only duplicates a reference with no tool id or system: "G|T|"
        /// and "G||" both survive.
        /// </summary>
        private static IEnumerable<BcfComponentReference> MergeSelectionReferences(BcfViewpoint viewpoint)
        {
            var references = new List<BcfComponentReference>();
            references.AddRange(viewpoint.ComponentReferences ?? new List<BcfComponentReference>());
            references.AddRange((viewpoint.ComponentGuids ?? new List<string>()).Where(IsIfcGuid).Select(guid => new BcfComponentReference { IfcGuid = guid }));
            return DistinctComponents(references);
        }

        /// <summary>
        /// The key is IfcGuid, AuthoringToolId and OriginatingSystem, trimmed and joined with "|",
        /// compared without regard to case. Unusable references are removed before grouping.
        /// </summary>
        private static IEnumerable<BcfComponentReference> DistinctComponents(IEnumerable<BcfComponentReference> references)
        {
            return (references ?? Enumerable.Empty<BcfComponentReference>()).Where(IsUsableComponent)
                .GroupBy(reference => (reference.IfcGuid ?? string.Empty).Trim() + "|" + (reference.AuthoringToolId ?? string.Empty).Trim() + "|" + (reference.OriginatingSystem ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First());
        }

        /// <summary>
        /// Child elements take priority over attributes of the same name, and a missing value
        /// becomes an empty string.
        /// </summary>
        private static BcfComponentReference ParseComponentReference(XElement element)
        {
            return new BcfComponentReference
            {
                IfcGuid = Attribute(element, "IfcGuid") ?? string.Empty,
                AuthoringToolId = Child(element, "AuthoringToolId")?.Value ?? Attribute(element, "AuthoringToolId") ?? string.Empty,
                OriginatingSystem = Child(element, "OriginatingSystem")?.Value ?? Attribute(element, "OriginatingSystem") ?? string.Empty
            };
        }

        /// <summary>
        /// IfcGuid is written only when it is well formed. The other parts are written only when
        /// they are non-blank, and all are trimmed.
        /// </summary>
        private static XElement BuildComponent(BcfComponentReference reference)
        {
            return new XElement("Component", IsIfcGuid(reference?.IfcGuid) ? new XAttribute("IfcGuid", reference.IfcGuid.Trim()) : null,
                string.IsNullOrWhiteSpace(reference?.OriginatingSystem) ? null : new XElement("OriginatingSystem", reference.OriginatingSystem.Trim()),
                string.IsNullOrWhiteSpace(reference?.AuthoringToolId) ? null : new XElement("AuthoringToolId", reference.AuthoringToolId.Trim()));
        }

        /// <summary>
        /// A reference counts only if it has a valid IFC guid or a non-blank authoring-tool id.
        /// OriginatingSystem alone is not enough.
        /// </summary>
        private static bool IsUsableComponent(BcfComponentReference reference)
        {
            return reference != null && (IsIfcGuid(reference.IfcGuid) || !string.IsNullOrWhiteSpace(reference.AuthoringToolId));
        }

        /// <summary>
        /// For example, " ff0000 " passes after trimming, while "red" or a 7-digit value fails.
        /// </summary>
        private static bool IsBcfColor(string value)
        {
            var text = (value ?? string.Empty).Trim();
            return (text.Length == 6 || text.Length == 8) && text.All(Uri.IsHexDigit);
        }

        /// <summary>
        /// Matches by local name without regard to case, so namespaces are ignored. A null parent
        /// yields null, which lets calls be chained over missing elements.
        /// </summary>
        private static XElement Child(XElement parent, string localName)
        {
            return parent?.Elements().FirstOrDefault(element => string.Equals(element.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase));
        }
        private static IEnumerable<XElement> Children(XElement parent, string localName)
        {
            return parent?.Elements().Where(element => string.Equals(element.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase)) ?? Enumerable.Empty<XElement>();
        }
        /// <summary>
        /// Same matching as Child. A null element or a missing attribute gives null.
        /// </summary>
        private static string Attribute(XElement element, string localName) { return element?.Attributes().FirstOrDefault(attribute => string.Equals(attribute.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase))?.Value; }
        /// <summary>
        /// bool.TryParse accepts "true" or "false" in any case but not "1" or "0". Anything else
        /// returns the fallback.
        /// </summary>
        private static bool ParseBool(string value, bool fallback) { bool result; return bool.TryParse(value, out result) ? result : fallback; }
        private static double VectorLength(double x, double y, double z) { return Math.Sqrt(x * x + y * y + z * z); }
        private static XElement Vector(string name, double x, double y, double z) { return new XElement(name, new XElement("X", Number(x)), new XElement("Y", Number(y)), new XElement("Z", Number(z))); }
        /// <summary>
        /// Returning null makes the XElement constructor skip the element entirely.
        /// </summary>
        private static XElement Element(string name, string value) { return string.IsNullOrWhiteSpace(value) ? null : new XElement(name, value.Trim()); }
        /// <summary>
        /// Splits on semicolons and commas. For example, "A; B,,C" gives A, B and C.
        /// </summary>
        private static IEnumerable<string> SplitLabels(string labels) { return (labels ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()).Where(v => v.Length > 0); }
        /// <summary>
        /// Field labels are added after the free labels, and duplicates are removed without regard
        /// to case.
        /// </summary>
        private static IEnumerable<string> AllLabels(BcfTopic topic) { return SplitLabels(topic.Labels).Concat(LanrilorLabel("Zone", topic.Zone)).Concat(LanrilorLabel("Lot", topic.Lot)).Concat(LanrilorLabel("Entreprise", topic.Company)).Concat(LanrilorLabel("Source", topic.SourceKind)).Distinct(StringComparer.OrdinalIgnoreCase); }
        private static IEnumerable<string> LanrilorLabel(string name, string value)
        {
            // Semicolons and commas in the value become spaces. Import joins labels with "; ", so
            // a value like "A;B" would otherwise split into two labels on the next export; it is
            // written as "A B" instead.
            return string.IsNullOrWhiteSpace(value) ? Enumerable.Empty<string>() : new[] { "LANRILOR." + name + "=" + value.Trim().Replace(";", " ").Replace(",", " ") };
        }
        private static bool IsLanrilorLabel(string label) { return (label ?? string.Empty).StartsWith("LANRILOR.", StringComparison.OrdinalIgnoreCase); }
        private static void ApplyLanrilorLabels(BcfTopic topic, IEnumerable<string> labels)
        {
            foreach (var label in labels ?? Enumerable.Empty<string>())
            {
                if (!IsLanrilorLabel(label)) continue;
                var separator = label.IndexOf('=');
                // Everything before index 9 is the "LANRILOR." prefix. A separator at index 9 or
                // earlier means an empty name or no '=' at all, so the label is skipped.
                if (separator <= 9) continue;
                // For a name part "Lot" and value "  B2 ", the Lot field becomes "B2". Unknown
                // names are ignored, and a later duplicate overwrites an earlier one.
                var name = label.Substring(9, separator - 9);
                var value = label.Substring(separator + 1).Trim();
                if (string.Equals(name, "Zone", StringComparison.OrdinalIgnoreCase)) topic.Zone = value;
                else if (string.Equals(name, "Lot", StringComparison.OrdinalIgnoreCase)) topic.Lot = value;
                else if (string.Equals(name, "Entreprise", StringComparison.OrdinalIgnoreCase)) topic.Company = value;
                else if (string.Equals(name, "Source", StringComparison.OrdinalIgnoreCase)) topic.SourceKind = value;
            }
        }
        /// <summary>
        /// The extra fields are appended as headed sections separated by blank lines. Import reads
        /// the whole text back into Description without splitting it.
        /// </summary>
        private static string BuildDescription(BcfTopic topic)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(topic.Description)) parts.Add(topic.Description.Trim());
            if (!string.IsNullOrWhiteSpace(topic.ProposedSolution)) parts.Add("LANRILOR — Solution proposee" + Environment.NewLine + topic.ProposedSolution.Trim());
            if (!string.IsNullOrWhiteSpace(topic.Decision)) parts.Add("LANRILOR — Decision" + Environment.NewLine + topic.Decision.Trim());
            if (!string.IsNullOrWhiteSpace(topic.SourceReference)) parts.Add("LANRILOR — Reference source" + Environment.NewLine + topic.SourceReference.Trim());
            return string.Join(Environment.NewLine + Environment.NewLine, parts);
        }
        /// <summary>
        /// The "R" format gives a text that parses back to the same double under the invariant
        /// culture.
        /// </summary>
        private static string Number(double value) { return value.ToString("R", Invariant); }
        /// <summary>
        /// ToUniversalTime treats a value of unspecified kind as local time. The output always ends
        /// in Z with milliseconds, for example "…T10:15:00.000Z".
        /// </summary>
        private static string XmlDate(DateTime value) { return value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", Invariant); }
        /// <summary>
        /// Unlike Child, this uses XElement.Element, so only an exact, namespace-free name matches.
        /// </summary>
        private static string Value(XElement parent, string name, string fallback) { return parent?.Element(name)?.Value ?? fallback; }
        /// <summary>
        /// A missing vector, coordinate or number yields 0.
        /// </summary>
        private static double Coordinate(XElement camera, string vector, string coordinate) { return ParseDouble(Child(Child(camera, vector), coordinate)?.Value, 0.0); }
        private static double ParseDouble(string value, double fallback) { double result; return double.TryParse(value, NumberStyles.Float, Invariant, out result) ? result : fallback; }
        /// <summary>
        /// Text without an offset is read as UTC, and the result is always UTC. Unparsable text
        /// returns the fallback.
        /// </summary>
        private static DateTime ParseDate(string value, DateTime fallback) { DateTime result; return DateTime.TryParse(value, Invariant, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result) ? result : fallback; }
        private static DateTime? ParseNullableDate(string value) { if (string.IsNullOrWhiteSpace(value)) return null; DateTime result; return DateTime.TryParse(value, Invariant, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result) ? result : (DateTime?)null; }
        /// <summary>
        /// Requires exactly 22 characters of letters, digits, '_' or '$'. char.IsLetterOrDigit also
        /// admits non-ASCII letters.
        /// </summary>
        private static bool IsIfcGuid(string value) { return !string.IsNullOrWhiteSpace(value) && value.Length == 22 && value.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '$'); }

        /// <summary>
        /// Every entry is checked from its header: the name rules, a unique name compared without
        /// regard to case (so "A/x" and "a/x" collide), the per-entry size, the running total and
        /// the compression ratio. Any failure aborts the import before content is read.
        /// </summary>
        private static ImportArchiveContext CreateImportContext(ZipArchive zip)
        {
            if (zip == null) throw new ArgumentNullException(nameof(zip));
            if (zip.Entries.Count > MaxArchiveEntries) throw new BcfImportSecurityException("Le BCFZIP contient trop d'entrées.");
            var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
            long totalUncompressed = 0;
            foreach (var entry in zip.Entries)
            {
                var normalized = ValidateArchiveEntryName(entry.FullName);
                if (entries.ContainsKey(normalized)) throw new BcfImportSecurityException("Le BCFZIP contient des noms d'entrées ambigus ou dupliqués.");
                entries.Add(normalized, entry);
                if (entry.Length < 0 || entry.Length > MaxEntryUncompressedBytes) throw new BcfImportSecurityException("Une entrée du BCFZIP dépasse la taille autorisée.");
                // Written as a subtraction so the sum cannot overflow. For example, a total of 500
                // MiB plus a 20 MiB entry fails, since 500 > 512 − 20 = 492.
                if (totalUncompressed > MaxTotalUncompressedBytes - entry.Length) throw new BcfImportSecurityException("Le volume décompressé du BCFZIP dépasse la limite autorisée.");
                totalUncompressed += entry.Length;
                // A large entry that claims a compressed size of zero or less is rejected
                // outright, since no ratio can be computed for it.
                if (entry.Length > 1024L * 1024L && (entry.CompressedLength <= 0 || entry.Length / Math.Max(1L, entry.CompressedLength) > MaxCompressionRatio))
                    throw new BcfImportSecurityException("Le taux de compression du BCFZIP est anormal.");
            }
            return new ImportArchiveContext(entries, zip.Entries.ToList());
        }

        private static string ValidateArchiveEntryName(string value)
        {
            var name = value ?? string.Empty;
            // Backslashes, a leading slash, colons and control characters are refused, so each
            // name is a plain relative path.
            if (name.Length == 0 || name.Length > MaxEntryNameLength || name.IndexOf('\\') >= 0 || name.StartsWith("/", StringComparison.Ordinal) ||
                name.IndexOf(':') >= 0 || name.Any(char.IsControl)) throw new BcfImportSecurityException("Le BCFZIP contient un chemin d'entrée non sûr.");
            // One trailing slash marks a directory entry and is allowed. Empty, "." and ".."
            // segments are refused, so "a//b" and "a/../b" both fail. The name is returned
            // unchanged and becomes the lookup key.
            var directoryCandidate = name.EndsWith("/", StringComparison.Ordinal) ? name.Substring(0, name.Length - 1) : name;
            if (directoryCandidate.Length == 0) throw new BcfImportSecurityException("Le BCFZIP contient un chemin d'entrée vide.");
            if (directoryCandidate.Split('/').Any(segment => segment.Length == 0 || segment == "." || segment == "..")) throw new BcfImportSecurityException("Le BCFZIP contient une tentative de sortie de dossier.");
            return name;
        }

        private static string ValidateReferenceFileName(string value, string expectedExtension, string kind)
        {
            // The trimmed reference must be a bare file name of at most 255 characters, with the
            // expected extension and no invalid file-name characters. The trimmed text is what
            // gets looked up.
            var text = (value ?? string.Empty).Trim();
            if (text.Length == 0 || text.Length > 255 || text.IndexOf('/') >= 0 || text.IndexOf('\\') >= 0 || text.IndexOf(':') >= 0 ||
                text.Any(char.IsControl) || !string.Equals(text, Path.GetFileName(text), StringComparison.Ordinal) ||
                !string.Equals(Path.GetExtension(text), expectedExtension, StringComparison.OrdinalIgnoreCase) || text.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new BcfImportSecurityException("La référence de " + kind + " BCF n'est pas un nom de fichier sûr.");
            return text;
        }
        private static string CombineEntryName(string folder, string fileName)
        {
            // For example, ("abc", "v.bcfv") gives "abc/v.bcfv", and an empty folder gives just
            // "v.bcfv".
            return string.IsNullOrEmpty(folder) ? fileName : folder + "/" + fileName;
        }
        private static string EntryDirectoryName(string entryName)
        {
            // For example, "abc/markup.bcf" gives "abc", and "markup.bcf" gives an empty string.
            var separator = (entryName ?? string.Empty).LastIndexOf('/');
            return separator < 0 ? string.Empty : entryName.Substring(0, separator);
        }
        private static string EntryLeafName(string entryName)
        {
            // For example, "abc/markup.bcf" gives "markup.bcf". A name with no slash is returned
            // as it is.
            var separator = (entryName ?? string.Empty).LastIndexOf('/');
            return separator < 0 ? (entryName ?? string.Empty) : entryName.Substring(separator + 1);
        }
        /// <summary>
        /// Works in two phases. First every snapshot is read, checked as a PNG and written to its
        /// own temporary file. Then each temporary file is moved onto its final "&lt;guid&gt;.png".
        /// A failure in either phase deletes all temporary and already moved files and clears
        /// SnapshotFile on every staged viewpoint, so no viewpoint points at a file that was
        /// removed.
        /// </summary>
        private void CommitSnapshots(IEnumerable<PendingSnapshot> snapshots)
        {
            var pending = (snapshots ?? Enumerable.Empty<PendingSnapshot>()).ToList();
            if (pending.Count == 0) return;
            Directory.CreateDirectory(_assetsPath);
            var staged = new List<StagedSnapshot>();
            var committed = new List<string>();
            try
            {
                foreach (var item in pending)
                {
                    var bytes = ReadEntryBytes(item.Entry, MaxSnapshotBytes);
                    ValidatePng(bytes);
                    var targetName = item.Viewpoint.Guid + ".png";
                    var target = Path.Combine(_assetsPath, targetName);
                    // Checked again here because the file might exist even though ParseMarkup
                    // chose a guid with no matching file.
                    if (File.Exists(target)) throw new BcfImportSecurityException("Une capture importée entrerait en collision avec un fichier existant.");
                    var temporary = target + ".import-" + Guid.NewGuid().ToString("N") + ".tmp";
                    // CreateNew fails rather than reuse a temporary file that already exists.
                    // Flush(true) pushes the bytes to disk before the move.
                    using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        output.Write(bytes, 0, bytes.Length);
                        output.Flush(true);
                    }
                    staged.Add(new StagedSnapshot(item.Viewpoint, temporary, target, targetName));
                }
                foreach (var item in staged)
                {
                    File.Move(item.TemporaryPath, item.TargetPath);
                    committed.Add(item.TargetPath);
                    // SnapshotFile is set only after that viewpoint's move succeeds.
                    item.Viewpoint.SnapshotFile = item.TargetName;
                }
            }
            catch
            {
                foreach (var item in staged)
                {
                    try { if (File.Exists(item.TemporaryPath)) File.Delete(item.TemporaryPath); }
                    catch { }
                    item.Viewpoint.SnapshotFile = string.Empty;
                }
                foreach (var path in committed)
                {
                    try { if (File.Exists(path)) File.Delete(path); }
                    catch { }
                }
                throw;
            }
        }

        private static byte[] ReadEntryBytes(ZipArchiveEntry entry, long maximumBytes)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            // The header length must fit the caller's limit. The limit must also fit an int,
            // because the MemoryStream capacity is an int.
            if (entry.Length < 0 || entry.Length > maximumBytes || maximumBytes > int.MaxValue) throw new BcfImportSecurityException("Une entrée BCF dépasse la taille autorisée.");
            using (var input = entry.Open())
            using (var output = new MemoryStream(entry.Length > 0 ? (int)entry.Length : 0))
            {
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The check uses subtraction so the running total cannot overflow. With a 4
                    // MiB limit, 4 MiB − 10 bytes already read and a further 81920 bytes read, it
                    // fails.
                    if (total > maximumBytes - read) throw new BcfImportSecurityException("Une entrée BCF dépasse la taille autorisée après décompression.");
                    output.Write(buffer, 0, read);
                    total += read;
                }
                // The real decompressed size must equal the header's length exactly. That makes
                // the header-based budget checks hold for the bytes actually returned.
                if (total != entry.Length) throw new BcfImportSecurityException("La taille décompressée d'une entrée BCF est incohérente.");
                return output.ToArray();
            }
        }

        private static void ValidatePng(byte[] bytes)
        {
            // At least nine bytes are needed, and the first eight must match the fixed signature.
            // The size cap is checked again because this method does not rely on the caller's read
            // limit.
            if (bytes == null || bytes.Length <= 8 || bytes.Length > MaxSnapshotBytes || !bytes.Take(8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) throw new BcfImportSecurityException("Une capture BCF n'est pas un PNG valide.");
            try
            {
                // Decoding with image-data validation turned on catches files that only start like
                // a PNG. Any decode error becomes a security exception that aborts the import.
                using (var memory = new MemoryStream(bytes, false))
                using (var image = Image.FromStream(memory, true, true))
                {
                    if (image.RawFormat.Guid != System.Drawing.Imaging.ImageFormat.Png.Guid || image.Width <= 0 || image.Height <= 0) throw new BcfImportSecurityException("Une capture BCF n'est pas un PNG valide.");
                }
            }
            catch (BcfImportSecurityException) { throw; }
            catch (Exception exception) { throw new BcfImportSecurityException("Une capture BCF n'est pas un PNG valide.", exception); }
        }

        /// <summary>
        /// The lower-case property names match the JSON keys BuildCommentMetadata writes. Keys with
        /// no property here, such as the user ids and byte lengths, are ignored on read.
        /// </summary>
        private sealed class CommentMetadata { public string schema { get; set; } public CommentMetadataItem[] comments { get; set; } }
        private sealed class CommentMetadataItem { public string id { get; set; } public string author { get; set; } public string createdAt { get; set; } public string body { get; set; } public string modifiedAt { get; set; } public string modifiedAuthor { get; set; } public string deletedAt { get; set; } public CommentMetadataAttachment[] attachments { get; set; } }
        private sealed class CommentMetadataAttachment { public string path { get; set; } public string fileName { get; set; } }

        /// <summary>
        /// Fills in missing data in place: topic and viewpoint guids, a main viewpoint, a camera
        /// for every viewpoint, empty lists and display names. A null topic throws, which aborts
        /// the export.
        /// </summary>
        private static void EnsureTopic(BcfTopic topic)
        {
            if (topic == null) throw new InvalidDataException("Sujet BCF nul.");
            if (string.IsNullOrWhiteSpace(topic.Guid)) topic.Guid = Guid.NewGuid().ToString("D");
            if (topic.Viewpoint == null) topic.Viewpoint = new BcfViewpoint();
            if (string.IsNullOrWhiteSpace(topic.Viewpoint.Guid)) topic.Viewpoint.Guid = Guid.NewGuid().ToString("D");
            if (topic.Viewpoint.Camera == null) topic.Viewpoint.Camera = new BcfCamera();
            EnsureViewpointCollections(topic.Viewpoint);
            if (string.IsNullOrWhiteSpace(topic.Viewpoint.DisplayName)) topic.Viewpoint.DisplayName = "Vue principale";
            if (topic.AdditionalViewpoints == null) topic.AdditionalViewpoints = new List<BcfViewpoint>();
            foreach (var viewpoint in topic.AdditionalViewpoints)
            {
                if (string.IsNullOrWhiteSpace(viewpoint.Guid)) viewpoint.Guid = Guid.NewGuid().ToString("D");
                if (viewpoint.Camera == null) viewpoint.Camera = new BcfCamera();
                EnsureViewpointCollections(viewpoint);
                if (string.IsNullOrWhiteSpace(viewpoint.DisplayName)) viewpoint.DisplayName = "Vue secondaire";
            }
            if (topic.Comments == null) topic.Comments = new List<BcfComment>();
        }

        /// <summary>
        /// Export code enumerates these lists without null checks, so each one is created when
        /// missing, including each colour group's component list.
        /// </summary>
        private static void EnsureViewpointCollections(BcfViewpoint viewpoint)
        {
            if (viewpoint.ComponentGuids == null) viewpoint.ComponentGuids = new List<string>();
            if (viewpoint.ComponentReferences == null) viewpoint.ComponentReferences = new List<BcfComponentReference>();
            if (viewpoint.VisibilityExceptions == null) viewpoint.VisibilityExceptions = new List<BcfComponentReference>();
            if (viewpoint.Coloring == null) viewpoint.Coloring = new List<BcfColoringGroup>();
            if (viewpoint.ClippingPlanes == null) viewpoint.ClippingPlanes = new List<BcfClippingPlane>();
            foreach (var group in viewpoint.Coloring)
            {
                if (group.Components == null) group.Components = new List<BcfComponentReference>();
            }
        }

        /// <summary>
        /// Returns the main viewpoint first, then the additional ones, with nulls removed. Guids
        /// that repeat without regard to case keep only the first, so an additional viewpoint with
        /// the main viewpoint's guid is skipped.
        /// </summary>
        private static IEnumerable<BcfViewpoint> AllViewpoints(BcfTopic topic)
        {
            return (topic?.Viewpoint == null ? Enumerable.Empty<BcfViewpoint>() : new[] { topic.Viewpoint }.AsEnumerable())
                .Concat(topic?.AdditionalViewpoints ?? new List<BcfViewpoint>())
                .Where(viewpoint => viewpoint != null)
                .GroupBy(viewpoint => viewpoint.Guid, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First());
        }

        /// <summary>
        /// The entry is charged to the processed-bytes budget before reading, so every parse
        /// counts, even of the same entry. DTDs are prohibited, external resolution is off, entity
        /// expansion is limited to zero characters and the document length is capped. Any
        /// XmlException becomes a security exception, which aborts the whole import instead of
        /// producing a per-topic warning.
        /// </summary>
        private static XDocument LoadXml(ImportArchiveContext context, ZipArchiveEntry entry)
        {
            context.ReserveRead(entry);
            var bytes = ReadEntryBytes(entry, MaxXmlBytes);
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersFromEntities = 0, MaxCharactersInDocument = MaxXmlBytes, CloseInput = false };
            try { using (var memory = new MemoryStream(bytes, false)) using (var reader = XmlReader.Create(memory, settings)) return XDocument.Load(reader, LoadOptions.None); }
            catch (BcfImportSecurityException) { throw; }
            catch (XmlException exception) { throw new BcfImportSecurityException("XML BCF invalide ou construction DTD interdite.", exception); }
        }

        /// <summary>
        /// Text is written as UTF-8 without a byte-order mark, matching the declared encoding of
        /// the XML documents.
        /// </summary>
        private static void WriteText(ZipArchive zip, string name, string text)
        {
            var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
            entry.LastWriteTime = StableEntryTimestamp;
            using (var stream = entry.Open()) using (var writer = new StreamWriter(stream, new UTF8Encoding(false))) writer.Write(text);
        }

        /// <summary>
        /// The source file is streamed straight into the entry without being buffered in memory.
        /// </summary>
        private static void WriteFile(ZipArchive zip, string name, string source)
        {
            var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
            entry.LastWriteTime = StableEntryTimestamp;
            using (var input = File.OpenRead(source)) using (var output = entry.Open()) input.CopyTo(output);
        }

        /// <summary>
        /// Holds the state of one Import call: the validated name-to-entry lookup, the original
        /// entry order, the guids already issued and the running byte and snapshot budgets shared
        /// by all topics.
        /// </summary>
        private sealed class ImportArchiveContext
        {
            /// <summary>
            /// One set per kind, so a topic and a comment may share a guid but two comments
            /// anywhere in the archive may not.
            /// </summary>
            private readonly HashSet<string> _topicGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            private readonly HashSet<string> _commentGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            private readonly HashSet<string> _viewpointGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Header lengths of every XML entry parsed and every snapshot reserved, capped by
            /// MaxTotalUncompressedBytes.
            /// </summary>
            private long _processedBytes;
            private long _snapshotOutputBytes;
            private int _snapshotCount;

            public ImportArchiveContext(Dictionary<string, ZipArchiveEntry> entries, IReadOnlyList<ZipArchiveEntry> orderedEntries)
            {
                Entries = entries ?? throw new ArgumentNullException(nameof(entries));
                OrderedEntries = orderedEntries ?? throw new ArgumentNullException(nameof(orderedEntries));
            }
            public Dictionary<string, ZipArchiveEntry> Entries { get; }
            public IReadOnlyList<ZipArchiveEntry> OrderedEntries { get; }
            /// <summary>
            /// Exact name lookup without regard to case. A blank name returns null instead of
            /// throwing.
            /// </summary>
            public ZipArchiveEntry Find(string name)
            {
                ZipArchiveEntry entry;
                return string.IsNullOrWhiteSpace(name) || !Entries.TryGetValue(name, out entry) ? null : entry;
            }
            public void ReserveRead(ZipArchiveEntry entry)
            {
                if (entry == null) throw new ArgumentNullException(nameof(entry));
                // Uses the same overflow-safe subtraction as CreateImportContext.
                if (_processedBytes > MaxTotalUncompressedBytes - entry.Length) throw new BcfImportSecurityException("Le volume réellement traité du BCFZIP dépasse la limite autorisée.");
                _processedBytes += entry.Length;
            }
            /// <summary>
            /// A snapshot counts three times: toward the count, the output-bytes budget and the
            /// processed-bytes budget. These reservations are never released, even if the topic
            /// later fails.
            /// </summary>
            public void ReserveSnapshot(ZipArchiveEntry entry)
            {
                if (entry == null) throw new ArgumentNullException(nameof(entry));
                if (++_snapshotCount > MaxImportedSnapshots) throw new BcfImportSecurityException("Le BCFZIP référence trop de captures.");
                if (_snapshotOutputBytes > MaxTotalUncompressedBytes - entry.Length) throw new BcfImportSecurityException("Le volume des captures importées dépasse la limite autorisée.");
                _snapshotOutputBytes += entry.Length;
                ReserveRead(entry);
            }
            /// <summary>
            /// Valid guids come back in D format. Missing, invalid or already issued values are
            /// replaced by a new guid not yet in the set, and a warning is added when a list is
            /// given. For example, the same comment guid appearing in two topics gives the second
            /// comment a new guid.
            /// </summary>
            public string NormalizeUniqueGuid(string value, GuidKind kind, IList<string> warnings)
            {
                var set = kind == GuidKind.Topic ? _topicGuids : kind == GuidKind.Comment ? _commentGuids : _viewpointGuids;
                Guid parsed;
                var normalized = Guid.TryParse(value, out parsed) ? parsed.ToString("D") : string.Empty;
                if (string.IsNullOrEmpty(normalized) || !set.Add(normalized))
                {
                    do normalized = Guid.NewGuid().ToString("D"); while (!set.Add(normalized));
                    if (warnings != null) warnings.Add("GUID " + kind.ToString().ToLowerInvariant() + " absent, invalide ou dupliqué : une nouvelle identité a été générée.");
                }
                return normalized;
            }
        }

        /// <summary>
        /// The kind name, lower-cased, appears in the warning text.
        /// </summary>
        private enum GuidKind { Topic, Comment, Viewpoint }
        /// <summary>
        /// Links a viewpoint to its snapshot entry between reservation in ParseMarkup and the
        /// commit in CommitSnapshots.
        /// </summary>
        private sealed class PendingSnapshot
        {
            public PendingSnapshot(BcfViewpoint viewpoint, ZipArchiveEntry entry) { Viewpoint = viewpoint; Entry = entry; }
            public BcfViewpoint Viewpoint { get; }
            public ZipArchiveEntry Entry { get; }
        }
        /// <summary>
        /// Records where a snapshot was written temporarily and where it must move, so the commit
        /// and the rollback can each find both paths.
        /// </summary>
        private sealed class StagedSnapshot
        {
            public StagedSnapshot(BcfViewpoint viewpoint, string temporaryPath, string targetPath, string targetName) { Viewpoint = viewpoint; TemporaryPath = temporaryPath; TargetPath = targetPath; TargetName = targetName; }
            public BcfViewpoint Viewpoint { get; }
            public string TemporaryPath { get; }
            public string TargetPath { get; }
            public string TargetName { get; }
        }
        /// <summary>
        /// Import's per-topic catch rethrows this type and turns any other exception into a
        /// warning. Choosing to throw it decides whether a problem aborts the whole import. Because
        /// the type is private, callers receive it as an IOException.
        /// </summary>
        private sealed class BcfImportSecurityException : IOException
        {
            public BcfImportSecurityException(string message) : base(message) { }
            public BcfImportSecurityException(string message, Exception innerException) : base(message, innerException) { }
        }
    }
}
