/*
 * Turns a downloaded portal snapshot into a BcfProjectStore, and merges remote data with a local
 * store without losing local-only content. ToLocalStore picks the 2D or 3D topics when a host is
 * given, and CreateLocalStore converts each topic through ToLocalTopic, ToLocalViewpoint,
 * ToLocalComment and ToLocalReference. It then rebuilds the area list and the company list with
 * their lots from both reference data and topic fields. ApplyRemoteViewpoints and
 * MergeRemoteViewpoint refresh one topic's views, keeping prior values wherever the remote side is
 * blank. PreservePendingLocal and MergeComments combine a fresh remote store with the local one,
 * choosing per topic by ModifiedDate and per comment by deletion and date.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrilor.Bcf.Core
{
    /// <summary>
    /// Stateless helpers: every method builds new objects or changes only the stores, topics and
    /// viewpoints passed to it.
    /// </summary>
    public static class PortalBcfMapping
    {
        /// <summary>
        /// With no context filter, every non-null topic is kept, whatever its 2D or 3D kind.
        /// </summary>
        public static BcfProjectStore ToLocalStore(PortalBcfRemoteSnapshot snapshot, string projectName)
        {
            return CreateLocalStore(snapshot, projectName, null);
        }

        /// <summary>
        /// Only the AutoCad2D host gets 2D topics; every other host value gets the 3D topics.
        /// </summary>
        public static BcfProjectStore ToLocalStore(PortalBcfRemoteSnapshot snapshot, string projectName, LanrilorHostKind host)
        {
            var context = host == LanrilorHostKind.AutoCad2D
                ? LanrilorTopicContextKind.TwoDimensional
                : LanrilorTopicContextKind.ThreeDimensional;
            return CreateLocalStore(snapshot, projectName, context);
        }

        private static BcfProjectStore CreateLocalStore(PortalBcfRemoteSnapshot snapshot, string projectName, LanrilorTopicContextKind? context)
        {
            // A null snapshot or null topic array yields an empty store that still has the default
            // name, phase and areas.
            var sourceTopics = (snapshot?.topics ?? new PortalBcfRemoteTopic[0]).Where(topic => topic != null);
            if (context.HasValue)
            {
                // The filter is lazy and only runs when ToList materialises the query below.
                sourceTopics = sourceTopics.Where(topic => Matches(topic, context.Value));
            }

            // OrderBy is stable, so topics with the same number keep their portal order.
            var topics = sourceTopics
                .Select(ToLocalTopic)
                .OrderBy(topic => topic.Index)
                .ToList();
            // The fallbacks "Projet LANRILOR" and "SYN" apply only when the argument or the snapshot
            // phase is null, not when it is empty.
            var store = new BcfProjectStore
            {
                ProjectName = projectName ?? "Projet LANRILOR",
                Phase = snapshot?.phase ?? "SYN",
                Topics = topics
            };
            // Reference areas come before topic zones, so the first spelling met is the one kept.
            // For example, "Niveau 1" from reference data and " niveau 1 " from a zone give the
            // single entry "Niveau 1".
            store.Areas = (snapshot?.referenceData?.areas ?? new string[0])
                .Concat((store.Topics ?? new List<BcfTopic>()).Select(topic => topic.Zone))
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // Keys ignore case under the current culture, so "Lot A Sarl" and "lot a sarl" share
            // one entry.
            var companies = new Dictionary<string, LanrilorCompanyReference>(StringComparer.CurrentCultureIgnoreCase);
            foreach (var company in snapshot?.referenceData?.companies ?? new PortalBcfRemoteCompany[0])
            {
                // Blank or null company entries are skipped before their lots are read.
                var name = (company?.name ?? string.Empty).Trim();
                if (name.Length == 0)
                {
                    continue;
                }
                // If the reference data lists the same name twice, the later entry replaces the
                // earlier one and its lots.
                companies[name] = new LanrilorCompanyReference
                {
                    Id = company.id ?? string.Empty,
                    Name = name,
                    Lots = (company.lots ?? new string[0])
                        .Where(value => !string.IsNullOrWhiteSpace(value))
                        .Select(value => value.Trim())
                        .Distinct(StringComparer.CurrentCultureIgnoreCase)
                        .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)
                        .ToList()
                };
            }
            // Topic fields add companies and lots that the reference data lacks, so the company
            // list covers every company a topic mentions.
            foreach (var topic in store.Topics.Where(topic => !string.IsNullOrWhiteSpace(topic.Company)))
            {
                LanrilorCompanyReference company;
                // A company known only from topics gets a reference with just its trimmed name,
                // and no Id from the portal.
                if (!companies.TryGetValue(topic.Company.Trim(), out company))
                {
                    company = new LanrilorCompanyReference { Name = topic.Company.Trim() };
                    companies[company.Name] = company;
                }
                var lot = (topic.Lot ?? string.Empty).Trim();
                // Lots are only added when missing, ignoring case, so a topic lot "cvc" does not
                // duplicate a reference lot "CVC".
                if (lot.Length > 0 && !company.Lots.Contains(lot, StringComparer.CurrentCultureIgnoreCase))
                {
                    company.Lots.Add(lot);
                }
            }
            // Lots appended from topics land at the end, so each list is sorted again here.
            foreach (var company in companies.Values)
            {
                company.Lots = company.Lots.OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase).ToList();
            }
            store.Companies = companies.Values
                .OrderBy(company => company.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // Next index is one past the highest topic number: numbers 3 and 7 give 8, and no
            // topics give 0 + 1 = 1. Math.Max keeps it at least 1 even when all numbers are zero
            // or negative.
            store.NextTopicIndex = Math.Max(1, store.Topics.Select(topic => topic.Index).DefaultIfEmpty(0).Max() + 1);
            return store;
        }

        /// <summary>
        /// Only a contextKind equal to "2d", in any case, counts as 2D. Null, empty or any other
        /// value counts as 3D, so such topics are kept for the 3D context.
        /// </summary>
        private static bool Matches(PortalBcfRemoteTopic topic, LanrilorTopicContextKind context)
        {
            return string.Equals(topic?.contextKind, "2d", StringComparison.OrdinalIgnoreCase)
                == (context == LanrilorTopicContextKind.TwoDimensional);
        }

        /// <summary>
        /// Builds one local topic. Text fields fall back to defaults or empty strings, so the
        /// result never holds null text except Guid, which is copied as is.
        /// </summary>
        private static BcfTopic ToLocalTopic(PortalBcfRemoteTopic source)
        {
            // Viewpoints are ordered by their portal index; the lowest becomes the main viewpoint
            // below and the rest become additional ones.
            var viewpoints = (source.viewpoints ?? new PortalBcfRemoteViewpoint[0]).OrderBy(item => item.index).Select(ToLocalViewpoint).ToList();
            // CreationDate falls back from createdAt to updatedAt to the current time, while
            // ModifiedDate falls back only to the current time. An unparseable date therefore
            // makes the topic look freshly modified, which affects the newer-side choice in
            // PreservePendingLocal.
            var topic = new BcfTopic
            {
                Guid = source.id,
                PlanLocation = source.planLocation == null ? null : new BcfPlanLocation
                {
                    X = source.planLocation.x,
                    Y = source.planLocation.y,
                    Z = source.planLocation.z,
                    Frame = source.planLocation.frame,
                    Level = source.planLocation.level,
                    SourceModel = source.planLocation.sourceModel,
                    SourceFile = source.planLocation.sourceFile,
                    SourceGuid = source.planLocation.sourceGuid,
                    ElementIfcGuid = source.planLocation.elementIfcGuid,
                    ElementUniqueId = source.planLocation.elementUniqueId,
                    ElementId = source.planLocation.elementId,
                    ElementCategory = source.planLocation.elementCategory,
                    ElementName = source.planLocation.elementName,
                    ElementPath = source.planLocation.elementPath,
                    CapturedAt = source.planLocation.capturedAt,
                    CapturedBy = source.planLocation.capturedBy
                },
                Index = source.number,
                Title = source.title ?? "Sujet sans titre",
                TopicType = source.type ?? "Issue",
                Status = source.status ?? "Active",
                Priority = source.priority ?? "Normal",
                Labels = source.labels ?? string.Empty,
                Zone = source.zone ?? string.Empty,
                Lot = source.lot ?? string.Empty,
                Company = source.company ?? string.Empty,
                AssignedTo = source.responsible ?? string.Empty,
                Description = source.observation ?? string.Empty,
                ProposedSolution = source.solution ?? string.Empty,
                Decision = source.decision ?? string.Empty,
                CreationAuthor = source.createdBy ?? string.Empty,
                CreationDate = DateTime.TryParse(source.createdAt, out var createdAt) ? createdAt.ToUniversalTime()
                    : (DateTime.TryParse(source.updatedAt, out var updatedAt) ? updatedAt.ToUniversalTime() : DateTime.UtcNow),
                ModifiedAuthor = source.modifiedBy ?? source.createdBy ?? string.Empty,
                ModifiedDate = DateTime.TryParse(source.updatedAt, out var modifiedAt) ? modifiedAt.ToUniversalTime() : DateTime.UtcNow,
                DueDate = DateTime.TryParse(source.dueDate, out var dueDate) ? (DateTime?)dueDate.ToUniversalTime() : null,
                Viewpoint = viewpoints.FirstOrDefault() ?? new BcfViewpoint { DisplayName = "Vue principale" },
                AdditionalViewpoints = viewpoints.Skip(1).ToList(),
                Comments = (source.comments ?? new PortalBcfRemoteComment[0]).Where(comment => comment != null).Select(ToLocalComment).ToList()
            };
            // The context is marked only when the portal sent no labels, so topics with labels
            // pass through unchanged here. The 2D test is the same as in Matches, pairing 2D with
            // AutoCad2D and everything else with Navisworks.
            if (string.IsNullOrWhiteSpace(topic.Labels))
            {
                LanrilorTopicContext.Mark(topic,
                    string.Equals(source.contextKind, "2d", StringComparison.OrdinalIgnoreCase)
                        ? LanrilorTopicContextKind.TwoDimensional
                        : LanrilorTopicContextKind.ThreeDimensional,
                    string.Equals(source.contextKind, "2d", StringComparison.OrdinalIgnoreCase)
                        ? LanrilorHostKind.AutoCad2D
                        : LanrilorHostKind.Navisworks3D);
            }
            return topic;
        }

        /// <summary>
        /// Builds a viewpoint from portal data. A snapshot-only viewpoint gets no camera at all;
        /// otherwise a camera is always built, even when the portal sent none.
        /// </summary>
        private static BcfViewpoint ToLocalViewpoint(PortalBcfRemoteViewpoint source)
        {
            // An empty camera stands in for a null one, so the defaults below apply field by
            // field.
            var camera = source.camera ?? new PortalBcfRemoteCamera();
            // Missing vectors fall back to position (0,0,0), direction (0,0,-1) and up (0,1,0), a
            // view looking down the Z axis. Only the kind "orthogonal", in any case, gives an
            // orthographic camera.
            return new BcfViewpoint
            {
                Guid = source.guid,
                DisplayName = source.label ?? "Vue",
                SnapshotFile = source.localSnapshotFile ?? string.Empty,
                CameraJson = source.hostViewJson ?? string.Empty,
                ContextKind = source.contextKind ?? string.Empty,
                SourceDocumentId = source.sourceDocumentId ?? string.Empty,
                SnapshotOnly = source.snapshotOnly,
                ClippingPlanesJson = source.clippingPlanesJson ?? string.Empty,
                Camera = source.snapshotOnly ? null : new BcfCamera
                {
                    IsOrthographic = string.Equals(camera.kind, "orthogonal", StringComparison.OrdinalIgnoreCase),
                    ViewPointX = camera.position?.x ?? 0,
                    ViewPointY = camera.position?.y ?? 0,
                    ViewPointZ = camera.position?.z ?? 0,
                    DirectionX = camera.direction?.x ?? 0,
                    DirectionY = camera.direction?.y ?? 0,
                    DirectionZ = camera.direction?.z ?? -1,
                    UpX = camera.upVector?.x ?? 0,
                    UpY = camera.upVector?.y ?? 1,
                    UpZ = camera.upVector?.z ?? 0,
                    FieldOfViewDegrees = camera.fieldOfView,
                    ViewToWorldScale = camera.viewToWorldScale
                },
                ComponentGuids = (source.componentGuids ?? new string[0]).ToList(),
                ComponentReferences = (source.componentReferences ?? new PortalBcfRemoteComponentReference[0]).Select(ToLocalReference).ToList(),
                HasVisibilityState = source.hasVisibilityState,
                DefaultVisibility = source.defaultVisibility,
                VisibilityExceptions = (source.visibilityExceptions ?? new PortalBcfRemoteComponentReference[0]).Select(ToLocalReference).ToList(),
                Coloring = (source.coloring ?? new PortalBcfRemoteColoringGroup[0]).Where(group => group != null).Select(group => new BcfColoringGroup
                {
                    Color = group.color ?? string.Empty,
                    Components = (group.components ?? new PortalBcfRemoteComponentReference[0]).Select(ToLocalReference).ToList()
                }).ToList(),
                ClippingPlanes = (source.clippingPlanes ?? new PortalBcfRemoteClippingPlane[0]).Where(plane => plane != null).Select(plane => new BcfClippingPlane
                {
                    LocationX = plane.locationX,
                    LocationY = plane.locationY,
                    LocationZ = plane.locationZ,
                    DirectionX = plane.directionX,
                    DirectionY = plane.directionY,
                    DirectionZ = plane.directionZ
                }).ToList()
            };
        }

        /// <summary>
        /// Replaces a topic's viewpoints with the remote ones, merged by Guid with matching local
        /// viewpoints. When preserveLocalOnly is set, local viewpoints the portal does not know are
        /// kept after the remote ones.
        /// </summary>
        public static void ApplyRemoteViewpoints(BcfTopic topic, IEnumerable<PortalBcfRemoteViewpoint> remoteViewpoints, bool preserveLocalOnly)
        {
            if (topic == null)
            {
                throw new ArgumentNullException("topic");
            }

            // Local viewpoints without a Guid cannot be matched, so they take no part in the merge
            // and are dropped whenever the topic's viewpoints are replaced.
            var localViewpoints = new[] { topic.Viewpoint }.Concat(topic.AdditionalViewpoints ?? new List<BcfViewpoint>())
                .Where(viewpoint => viewpoint != null && !string.IsNullOrWhiteSpace(viewpoint.Guid))
                .ToList();
            // GroupBy then First keeps the first of several local viewpoints whose Guids differ
            // only in case; ToDictionary alone would throw on such duplicates.
            var existing = localViewpoints
                .GroupBy(viewpoint => viewpoint.Guid, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // The remote order by index decides which viewpoint becomes the main one.
            var merged = (remoteViewpoints ?? Enumerable.Empty<PortalBcfRemoteViewpoint>())
                .Where(viewpoint => viewpoint != null && !string.IsNullOrWhiteSpace(viewpoint.guid))
                .OrderBy(viewpoint => viewpoint.index)
                .Select(viewpoint => MergeRemoteViewpoint(viewpoint, FindExisting(existing, viewpoint.guid)))
                .ToList();
            if (preserveLocalOnly)
            {
                // HashSet.Add returns false for Guids already present. The filter therefore
                // appends each local-only viewpoint once and skips those the remote list already
                // holds.
                HashSet<string> remoteIds = new HashSet<string>(merged.Select(viewpoint => viewpoint.Guid), StringComparer.OrdinalIgnoreCase);
                merged.AddRange(localViewpoints
                    .Where(viewpoint => remoteIds.Add(viewpoint.Guid)));
            }
            // With nothing to apply, the topic keeps its current viewpoints, including a main
            // viewpoint without a Guid.
            if (merged.Count == 0)
            {
                return;
            }
            topic.Viewpoint = merged[0];
            topic.AdditionalViewpoints = merged.Skip(1).ToList();
        }

        private static BcfViewpoint FindExisting(IDictionary<string, BcfViewpoint> existing, string viewpointGuid)
        {
            BcfViewpoint value;
            return existing.TryGetValue(viewpointGuid, out value) ? value : null;
        }

        /// <summary>
        /// Starts from a fresh conversion of the remote viewpoint, then fills each part the remote
        /// left blank from the prior local viewpoint when there is one.
        /// </summary>
        private static BcfViewpoint MergeRemoteViewpoint(PortalBcfRemoteViewpoint source, BcfViewpoint prior)
        {
            BcfViewpoint merged = ToLocalViewpoint(source);
            // "Vue BCF" applies only when both labels are blank, unlike the "Vue" default of a
            // plain conversion.
            merged.DisplayName = FirstNonEmpty(source.label, prior?.DisplayName, "Vue BCF");
            merged.SnapshotFile = FirstNonEmpty(source.localSnapshotFile, prior?.SnapshotFile);
            merged.CameraJson = FirstNonEmpty(source.hostViewJson, prior?.CameraJson);
            merged.ContextKind = FirstNonEmpty(source.contextKind, prior?.ContextKind);
            merged.SourceDocumentId = FirstNonEmpty(source.sourceDocumentId, prior?.SourceDocumentId);
            // The remote snapshot-only flag is trusted only when the portal also sent a
            // contextKind. Without one, the prior flag wins.
            if (string.IsNullOrWhiteSpace(source.contextKind) && prior != null)
            {
                merged.SnapshotOnly = prior.SnapshotOnly;
            }
            merged.ClippingPlanesJson = FirstNonEmpty(source.clippingPlanesJson, prior?.ClippingPlanesJson);
            // No remote field carries this Guid, so it always comes from the prior viewpoint or is
            // empty.
            merged.NavisworksSavedViewpointGuid = prior?.NavisworksSavedViewpointGuid ?? string.Empty;
            // When the portal sent no camera, the conversion built one from defaults; the prior
            // real camera replaces it.
            if (!merged.SnapshotOnly && source.camera == null && prior?.Camera != null)
            {
                merged.Camera = prior.Camera;
            }
            // This runs after the camera fallback, so a snapshot-only result never carries a
            // camera, even one taken from the prior viewpoint.
            if (merged.SnapshotOnly)
            {
                merged.Camera = null;
            }
            // An empty remote list counts as missing, so the prior list is kept by reference
            // rather than copied.
            if ((source.componentReferences == null || source.componentReferences.Length == 0) && prior?.ComponentReferences != null)
            {
                merged.ComponentReferences = prior.ComponentReferences;
            }
            // Visibility is taken from the prior viewpoint only when the remote has none and the
            // prior had some. The three fields are copied together so they stay consistent.
            if (!source.hasVisibilityState && prior?.HasVisibilityState == true)
            {
                merged.HasVisibilityState = true;
                merged.DefaultVisibility = prior.DefaultVisibility;
                merged.VisibilityExceptions = prior.VisibilityExceptions ?? new List<BcfComponentReference>();
            }
            if ((source.coloring == null || source.coloring.Length == 0) && prior?.Coloring != null)
            {
                merged.Coloring = prior.Coloring;
            }
            if ((source.clippingPlanes == null || source.clippingPlanes.Length == 0) && prior?.ClippingPlanes != null)
            {
                merged.ClippingPlanes = prior.ClippingPlanes;
            }
            if ((source.componentGuids == null || source.componentGuids.Length == 0) && prior?.ComponentGuids != null)
            {
                merged.ComponentGuids = prior.ComponentGuids;
            }
            return merged;
        }

        /// <summary>
        /// Whitespace counts as empty: FirstNonEmpty(" ", null, "Vue BCF") gives "Vue BCF", and
        /// all-blank input gives an empty string, never null.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        }

        /// <summary>
        /// A null entry yields an empty reference instead of throwing, so null items in the
        /// component arrays survive as empty references.
        /// </summary>
        private static BcfComponentReference ToLocalReference(PortalBcfRemoteComponentReference source)
        {
            return new BcfComponentReference
            {
                IfcGuid = source?.ifcGuid ?? string.Empty,
                AuthoringToolId = source?.authoringToolId ?? string.Empty,
                OriginatingSystem = source?.originatingSystem ?? string.Empty
            };
        }

        /// <summary>
        /// Public entry that rejects null; ToLocalTopic filters null comments before calling it.
        /// </summary>
        public static BcfComment ToLocalComment(PortalBcfRemoteComment source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            // DateTime.TryParse uses the current culture, and ToUniversalTime treats a string
            // without an offset as local time. A missing or unparseable creation date becomes the
            // current time.
            return new BcfComment
            {
                Guid = source.id,
                Author = source.author ?? string.Empty,
                Text = source.body ?? string.Empty,
                ViewpointGuid = source.viewpointGuid ?? string.Empty,
                Date = DateTime.TryParse(source.createdAt, out var date) ? date.ToUniversalTime() : DateTime.UtcNow,
                CreatedByUserId = source.createdByUserId ?? string.Empty,
                ModifiedDate = ParseOptionalDate(source.modifiedAt),
                ModifiedAuthor = source.modifiedAuthor ?? string.Empty,
                ModifiedByUserId = source.modifiedByUserId ?? string.Empty,
                DeletedDate = ParseOptionalDate(source.deletedAt),
                DeletedByUserId = source.deletedByUserId ?? string.Empty,
                Attachments = (source.attachments ?? new PortalBcfRemoteAttachment[0])
                    .Where(item => item != null)
                    .Select(item => new BcfCommentAttachment
                    {
                        Id = item.id,
                        AssetId = item.assetId,
                        FileName = item.fileName,
                        ContentType = item.contentType,
                        ByteLength = item.byteLength
                    }).ToList()
            };
        }

        /// <summary>
        /// A null or unparseable value gives null rather than a fallback date, so optional dates
        /// stay unset.
        /// </summary>
        private static DateTime? ParseOptionalDate(string value)
        {
            DateTime parsed;
            return DateTime.TryParse(value, out parsed) ? (DateTime?)parsed.ToUniversalTime() : null;
        }

        /// <summary>
        /// Mutates and returns the remote store. Each local topic is either added or merged with
        /// the remote topic that has the same Guid, and topic objects are shared by reference
        /// between both stores. If one store is null, the other is returned as it is.
        /// </summary>
        public static BcfProjectStore PreservePendingLocal(BcfProjectStore remote, BcfProjectStore local)
        {
            if (remote == null)
            {
                return local;
            }
            if (local == null)
            {
                return remote;
            }
            // Remote topic Guids must be non-null and unique ignoring case, or ToDictionary
            // throws.
            var remoteTopics = remote.Topics.ToDictionary(topic => topic.Guid, StringComparer.OrdinalIgnoreCase);
            foreach (var localTopic in local.Topics ?? new List<BcfTopic>())
            {
                BcfTopic remoteTopic;
                // A local topic unknown to the remote store is added whole. It is also recorded,
                // so a later local duplicate of the same Guid is merged with it instead of added
                // twice.
                if (!remoteTopics.TryGetValue(localTopic.Guid, out remoteTopic))
                {
                    remote.Topics.Add(localTopic);
                    remoteTopics[localTopic.Guid] = localTopic;
                    continue;
                }

                // On equal dates the remote topic wins. Example: local at 10:05 UTC and remote at
                // 10:00 UTC makes the local topic preferred.
                var localIsNewer = localTopic.ModifiedDate > remoteTopic.ModifiedDate;
                var preferred = localIsNewer ? localTopic : remoteTopic;
                var secondary = localIsNewer ? remoteTopic : localTopic;
                var viewpoints = new[] { preferred.Viewpoint }.Concat(preferred.AdditionalViewpoints ?? new List<BcfViewpoint>())
                    .Where(view => view != null)
                    .ToList();
                HashSet<string> ids = new HashSet<string>(viewpoints.Select(view => view.Guid), StringComparer.OrdinalIgnoreCase);
                // Local viewpoints are appended only when the remote side wins. A newer local
                // topic keeps exactly its own viewpoints, so remote-only viewpoints are not
                // carried over.
                if (!localIsNewer)
                {
                    viewpoints.AddRange(new[] { secondary.Viewpoint }.Concat(secondary.AdditionalViewpoints ?? new List<BcfViewpoint>())
                        .Where(view => view != null && ids.Add(view.Guid)));
                }
                if (viewpoints.Count > 0)
                {
                    preferred.Viewpoint = viewpoints[0];
                    preferred.AdditionalViewpoints = viewpoints.Skip(1).ToList();
                }
                // Comments are always unioned from both sides, whichever topic won.
                preferred.Comments = MergeComments(preferred.Comments, secondary.Comments);
                if (localIsNewer)
                {
                    // The remote list slot is replaced by the local object. When the remote side
                    // wins, its object was already changed in place.
                    remote.Topics[remote.Topics.IndexOf(remoteTopic)] = preferred;
                }
            }
            // Added local topics sit at the end until this sort by number.
            remote.Topics = remote.Topics.OrderBy(topic => topic.Index).ToList();
            // Taking the larger counter keeps numbers already handed out locally from being
            // reused.
            remote.NextTopicIndex = Math.Max(remote.NextTopicIndex, local.NextTopicIndex);
            return remote;
        }

        /// <summary>
        /// Unions both comment lists by Guid, ignoring case, keeping one version per Guid. The
        /// result is ordered by creation Date, and it shares comment objects with the inputs.
        /// </summary>
        public static List<BcfComment> MergeComments(IEnumerable<BcfComment> primary, IEnumerable<BcfComment> secondary)
        {
            return (primary ?? Enumerable.Empty<BcfComment>()).Concat(secondary ?? Enumerable.Empty<BcfComment>())
                .Where(comment => comment != null)
                .GroupBy(comment => comment.Guid, StringComparer.OrdinalIgnoreCase)
                .Select(group =>
                {
                    // A version with IsDeleted set outranks any other. Ties go to the latest of
                    // DeletedDate, then ModifiedDate, then Date, so a copy edited at 11:00 beats
                    // one edited at 10:00.
                    var merged = group.OrderByDescending(comment => comment.IsDeleted)
                        .ThenByDescending(comment => comment.DeletedDate ?? comment.ModifiedDate ?? comment.Date)
                        .First();
                    foreach (var attachment in merged.Attachments ?? new List<BcfCommentAttachment>())
                    {
                        // The chosen version may lack a downloaded file that another copy has for
                        // the same AssetId. The path is copied onto the chosen attachment object
                        // itself.
                        if (string.IsNullOrWhiteSpace(attachment.LocalFile))
                        {
                            var alternative = group.SelectMany(comment => comment.Attachments ?? new List<BcfCommentAttachment>())
                                .FirstOrDefault(item => item.AssetId == attachment.AssetId && !string.IsNullOrWhiteSpace(item.LocalFile));
                            if (alternative != null)
                            {
                                attachment.LocalFile = alternative.LocalFile;
                            }
                        }
                    }
                    return merged;
                })
                .OrderBy(comment => comment.Date)
                .ToList();
        }
    }
}
