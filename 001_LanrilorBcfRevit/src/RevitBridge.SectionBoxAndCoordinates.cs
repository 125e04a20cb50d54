/*
 * Restores and captures BCF section boxes and cameras in Revit 3D views, and converts between
 * Revit's internal feet-based coordinates and the metre-based shared frame that BCF values use. On
 * restore, a document-bound Lanrilor section-box JSON is tried first; otherwise a box is fitted to
 * the standard clipping planes, oriented by axes inferred from their normals, and FrameView then
 * zooms the open view to the camera's visible extent. Camera and plane conversion choose between
 * legacy internal-coordinate payloads and shared-coordinate ones from the schema in the viewpoint
 * JSON. DocumentIdentity keys keep document-bound payloads and selection keys tied to one model.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Revit
{
    internal sealed partial class RevitBridge : ILanrilorViewHost
    {
        /// <summary>
        /// Sets and activates a section box, or clears one, inside its own transaction. The native
        /// box comes first and the plane-fitted box second, and the check short-circuits, so the
        /// planes are only fitted when the native JSON fails. If neither gives a box, a stale
        /// active box is switched off only when there were no planes to honour. With planes present
        /// the method throws instead, so the caller cannot report the viewpoint as fully restored.
        /// </summary>
        private void ApplySectionBox(
            View3D view,
            string json,
            IEnumerable<BcfClippingPlane> standardPlanes,
            BcfCamera camera,
            XYZ eye,
            XYZ forward,
            XYZ up)
        {
            BoundingBoxXYZ box;
            if (TryReadNativeSectionBox(json, out box) ||
                TryBuildStandardSectionBox(standardPlanes, camera, eye, forward, up, out box))
            {
                // The box is set before IsSectionBoxActive is turned on, so the view becomes
                // active with the new extents and not the old ones.
                using (var transaction = new Transaction(Document, "LANRILOR — Restaurer la coupe BCF"))
                {
                    transaction.Start();
                    view.SetSectionBox(box);
                    view.IsSectionBoxActive = true;
                    transaction.Commit();
                }
                return;
            }

            // Explicit, non-axis-aligned standard clipping planes do not have a
            // unique Revit section-box representation. Never report that the
            // camera was fully restored while leaving a stale section box in the
            // view.
            if ((standardPlanes ?? Enumerable.Empty<BcfClippingPlane>()).Any())
            {
                throw new InvalidOperationException(
                    "Les plans de coupe de cette vue BCF ne peuvent pas être reconstruits en section BOX Revit. " +
                    "La caméra n'a pas été annoncée comme entièrement restaurée.");
            }

            // With no planes and no active box there is nothing to change, so no transaction is
            // opened.
            if (!view.IsSectionBoxActive)
            {
                return;
            }

            using (var transaction = new Transaction(Document, "LANRILOR — Désactiver la coupe BCF"))
            {
                transaction.Start();
                view.IsSectionBoxActive = false;
                transaction.Commit();
            }
        }

        /// <summary>
        /// Converts a Revit box to the BCF oriented-box shape. Origin, Min and Max go from feet to
        /// metres, while the axes are copied as unitless directions. Min and Max stay in the box's
        /// local frame, and a missing transform is treated as identity.
        /// </summary>
        private static BcfOrientedBox ToBcfBox(BoundingBoxXYZ box)
        {
            var transform = box.Transform ?? Transform.Identity;
            return new BcfOrientedBox
            {
                Origin = BcfPointMetres(transform.Origin),
                AxisX = BcfDirection(transform.BasisX),
                AxisY = BcfDirection(transform.BasisY),
                AxisZ = BcfDirection(transform.BasisZ),
                Min = BcfPointMetres(box.Min),
                Max = BcfPointMetres(box.Max)
            };
        }

        /// <summary>
        /// Parses the Lanrilor section-box JSON into a Revit box. It returns false, with box null,
        /// on blank text, a disabled payload, an unknown schema, any parse exception, or a box that
        /// UsableBox rejects. Schema /1 values go straight into XYZ without unit conversion. Schema
        /// /2 values are divided by FeetToMeters through Point.
        /// </summary>
        private bool TryReadNativeSectionBox(string json, out BoundingBoxXYZ box)
        {
            box = null;
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            try
            {
                var payload = Json.Deserialize<SectionBoxPayload>(json);
                if (payload == null || !payload.enabled ||
                    (payload.schema != "lanrilor-section-box/1" && payload.schema != "lanrilor-section-box/2"))
                {
                    return false;
                }
                var rawMetres = payload.schema == "lanrilor-section-box/1";
                var transform = Transform.Identity;
                transform.Origin = rawMetres ? RawPoint(payload.origin) : Point(payload.origin);
                // A missing or zero-length basis vector falls back to the matching world axis. The
                // three axes are normalised one by one and are not made orthogonal to each other.
                transform.BasisX = Direction(payload.basisX, XYZ.BasisX);
                transform.BasisY = Direction(payload.basisY, XYZ.BasisY);
                transform.BasisZ = Direction(payload.basisZ, XYZ.BasisZ);

                box = new BoundingBoxXYZ
                {
                    Min = rawMetres ? RawPoint(payload.min) : Point(payload.min),
                    Max = rawMetres ? RawPoint(payload.max) : Point(payload.max),
                    Transform = transform,
                    Enabled = true
                };
                return UsableBox(box);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fits a Revit section box to standard BCF clipping planes. The box is oriented first, by
        /// InferSectionBoxAxes. An initial box is then centred ahead of the eye along forward, and
        /// BcfClippingBoxGeometry.TryFitBox fits it to the planes with a 0.985 factor. The fitted
        /// result is converted back to feet. It returns false for an empty or all-null plane list,
        /// a failed fit, or an unusable box.
        /// </summary>
        private bool TryBuildStandardSectionBox(
            IEnumerable<BcfClippingPlane> standardPlanes,
            BcfCamera camera,
            XYZ eye,
            XYZ forward,
            XYZ up,
            out BoundingBoxXYZ box)
        {
            box = null;
            var planes = (standardPlanes ?? Enumerable.Empty<BcfClippingPlane>())
                .Where(item => item != null)
                .ToList();
            if (planes.Count == 0)
            {
                return false;
            }

            XYZ basisX, basisY, basisZ;
            // Infer an orthonormal triad first; fitting an unoriented
            // axis-aligned box here would erase its rotation.
            InferSectionBoxAxes(planes, forward, up, out basisX, out basisY, out basisZ);

            // Depth is in metres, taken from ViewToWorldScale when that is positive and finite and
            // otherwise set to 10. It sets the half-size of the initial box.
            var depth = camera != null && camera.ViewToWorldScale > 0d && IsFinite(camera.ViewToWorldScale)
                ? camera.ViewToWorldScale
                : 10d;
            // The centre distance is in feet: depth is converted from metres, with a fixed
            // minimum. For example, if depth divided by FeetToMeters falls below that constant,
            // the constant is used.
            var eyeToTarget = (eye + forward.Multiply(Math.Max(32.808398950131235, depth / FeetToMeters)));
            var initial = new BcfOrientedBox
            {
                Origin = BcfPointMetres(eyeToTarget),
                AxisX = BcfDirection(basisX),
                AxisY = BcfDirection(basisY),
                AxisZ = BcfDirection(basisZ),
                Min = new BcfPoint3 { X = -depth, Y = -depth, Z = -Math.Max(10d, depth) },
                Max = new BcfPoint3 { X = depth, Y = depth, Z = Math.Max(10d, depth) }
            };
            BcfOrientedBox fitted;
            if (!BcfClippingBoxGeometry.TryFitBox(planes, initial, out fitted, 0.985))
            {
                return false;
            }
            var transform = Transform.Identity;
            transform.Origin = RevitPoint(fitted.Origin);
            // A degenerate fitted axis falls back to the axis inferred above, rather than to a
            // world axis.
            transform.BasisX = RevitDirection(fitted.AxisX, basisX);
            transform.BasisY = RevitDirection(fitted.AxisY, basisY);
            transform.BasisZ = RevitDirection(fitted.AxisZ, basisZ);
            box = new BoundingBoxXYZ
            {
                Transform = transform,
                Min = RevitPoint(fitted.Min),
                Max = RevitPoint(fitted.Max),
                Enabled = true
            };
            return UsableBox(box);
        }

        /// <summary>
        /// Builds an orthonormal triad from the plane normals. Normals that are near-zero, or
        /// parallel within |dot| &gt; 0.985, are dropped; for example, (1,0,0) and (-1,0,0) count
        /// once. The first pair with |dot| &lt;= 0.15 gives X and Y, with Y made orthogonal to X by
        /// Gram-Schmidt, and Z = X × Y. So (1,0,0) and (0,1,0) give Z = (0,0,1). With a single
        /// normal, that normal becomes Z. With no normals, the camera's right, up and back
        /// directions are used.
        /// </summary>
        private static void InferSectionBoxAxes(
            IEnumerable<BcfClippingPlane> planes,
            XYZ forward,
            XYZ up,
            out XYZ basisX,
            out XYZ basisY,
            out XYZ basisZ)
        {
            var normals = new List<XYZ>();
            foreach (var plane in planes ?? Enumerable.Empty<BcfClippingPlane>())
            {
                // Normalising toward XYZ.Zero makes a zero-length direction come out with length
                // 0, which the 0.5 test below then discards.
                var candidate = Normalize(new XYZ(plane.DirectionX, plane.DirectionY, plane.DirectionZ), XYZ.Zero);
                if (candidate.GetLength() < 0.5 ||
                    normals.Any(existing => Math.Abs(existing.DotProduct(candidate)) > 0.985))
                {
                    continue;
                }
                normals.Add(candidate);
            }

            XYZ horizontal = null;
            XYZ vertical = null;
            // The outer loop stops as soon as a pair is found. The inner break only ends the inner
            // loop, so the vertical == null test is what ends the search.
            for (var firstIndex = 0; firstIndex < normals.Count && vertical == null; firstIndex++)
            {
                for (var secondIndex = firstIndex + 1; secondIndex < normals.Count; secondIndex++)
                {
                    if (Math.Abs(normals[firstIndex].DotProduct(normals[secondIndex])) > 0.15)
                    {
                        continue;
                    }

                    horizontal = normals[firstIndex];
                    vertical = normals[secondIndex];
                    break;
                }
            }

            if (horizontal != null && vertical != null)
            {
                basisX = Normalize(horizontal, XYZ.BasisX);
                basisY = Normalize(vertical - basisX.Multiply(vertical.DotProduct(basisX)), XYZ.BasisY);
                basisZ = Normalize(basisX.CrossProduct(basisY), forward.Negate());
                return;
            }

            if (normals.Count > 0)
            {
                basisZ = normals[0];
                // When the normal is nearly parallel to up (|dot| >= 0.95), the cross product
                // would be close to zero, so world X is used as the helper instead.
                var helper = Math.Abs(basisZ.DotProduct(up)) < 0.95 ? up : XYZ.BasisX;
                basisX = Normalize(helper.CrossProduct(basisZ), XYZ.BasisX);
                basisY = Normalize(basisZ.CrossProduct(basisX), XYZ.BasisY);
                return;
            }

            basisX = Normalize(forward.CrossProduct(up), XYZ.BasisX);
            basisY = Normalize(up - basisX.Multiply(up.DotProduct(basisX)), XYZ.BasisY);
            basisZ = Normalize(basisX.CrossProduct(basisY), forward.Negate());
        }

        /// <summary>
        /// Zooms the open UI view of the active view to a rectangle around the camera target. The
        /// height is ViewToWorldScale in feet for orthographic cameras, and 2·d·tan(FOV/2) for
        /// perspective ones. For example, a 60° FOV at d = 10 ft gives about 11.55 ft; in a
        /// 1600×900 viewport that is a half-height of about 5.77 ft and a half-width of about 10.26
        /// ft. Every failure, including a bad FOV or height, is rethrown with the original
        /// exception kept as the inner exception.
        /// </summary>
        private void FrameView(BcfCamera camera, XYZ eye, XYZ forward,
            XYZ up, string nativeCameraJson)
        {
            var view = UiDocument?.GetOpenUIViews()
                .FirstOrDefault(item => item.ViewId == Document.ActiveView.Id);
            if (view == null)
            {
                throw new InvalidOperationException("La fenêtre 3D Revit est introuvable.");
            }

            try
            {
                var nativeTargetDistance = NativeTargetDistanceInFeet(nativeCameraJson);
                var visibleHeight = camera.ViewToWorldScale / FeetToMeters;
                if (!camera.IsOrthographic)
                {
                    // Perspective cameras need a distance. Without one from the JSON, 10 metres is
                    // used, converted to feet.
                    if (nativeTargetDistance <= 0d) nativeTargetDistance = 10d / FeetToMeters;
                    // The FOV must be finite and between 0.01° and 179°. Outside that range, tan
                    // would give a zero height or blow up.
                    if (!IsFinite(camera.FieldOfViewDegrees) ||
                        camera.FieldOfViewDegrees <= 0.01d || camera.FieldOfViewDegrees >= 179d)
                    {
                        throw new InvalidOperationException("L'angle de champ de la caméra perspective BCF est invalide.");
                    }
                    var halfAngle = camera.FieldOfViewDegrees * Math.PI / 360d;
                    visibleHeight = 2d * nativeTargetDistance * Math.Tan(halfAngle);
                }
                if (!IsFinite(visibleHeight) || visibleHeight <= 0d)
                {
                    throw new InvalidOperationException("La hauteur visible de la caméra BCF est invalide.");
                }
                var upAxis = Normalize(up, XYZ.BasisZ);
                var rightAxis = Normalize(forward.CrossProduct(upAxis), XYZ.BasisX);
                var bounds = view.GetWindowRectangle();
                // Each viewport dimension is at least 1 pixel, so the aspect-ratio division below
                // never divides by zero.
                var viewportWidth = Math.Max(1, bounds.Right - bounds.Left);
                var viewportHeight = Math.Max(1, bounds.Bottom - bounds.Top);
                var halfHeight = Math.Max(0.0032808398950131233, visibleHeight / 2d);
                var halfWidth = (halfHeight * viewportWidth) / viewportHeight;
                // For orthographic cameras with no native distance, the target sits one visible
                // height ahead, and at least 1 ft ahead.
                var target = eye + forward.Multiply(nativeTargetDistance > 0d
                    ? nativeTargetDistance : Math.Max(visibleHeight, 1d));
                var lowerLeft = target - rightAxis.Multiply(halfWidth)
                    - upAxis.Multiply(halfHeight);
                var upperRight = target + rightAxis.Multiply(halfWidth)
                    + upAxis.Multiply(halfHeight);
                view.ZoomAndCenterRectangle(lowerLeft, upperRight);
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException(
                    "La caméra BCF a été orientée, mais Revit n'a pas pu restaurer son cadrage. " +
                    exception.Message, exception);
            }
        }

        /// <summary>
        /// Returns the camera target distance in feet, or 0 when none can be read. A positive,
        /// finite Lanrilor targetDistanceMetres is converted from metres. Otherwise an Autodesk
        /// TargetDistance is scaled to metres by UnitsToMetersScaleFactor and then converted to
        /// feet. For example, TargetDistance 5 with factor 1 is 5 metres, which gives 5 /
        /// FeetToMeters feet. A missing factor is taken to mean feet. Parse errors yield 0.
        /// </summary>
        private static double NativeTargetDistanceInFeet(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return 0d;
            try
            {
                var lanrilor = Json.Deserialize<RevitViewPayload>(json);
                if (lanrilor != null && lanrilor.targetDistanceMetres > 0d && IsFinite(lanrilor.targetDistanceMetres))
                {
                    // A Lanrilor payload with a positive, finite target distance takes priority over
                    // an Autodesk camera payload in the same JSON.
                    return lanrilor.targetDistanceMetres / FeetToMeters;
                }
                var native = Json.Deserialize<AutodeskCameraPayload>(json);
                if (native == null || native.TargetDistance <= 0d ||
                    double.IsNaN(native.TargetDistance) || double.IsInfinity(native.TargetDistance)) return 0d;
                // When there is no positive factor, the value is multiplied and then divided by
                // FeetToMeters, so the TargetDistance is returned as feet unchanged.
                var metresFactor = native.UnitsToMetersScaleFactor > 0d
                    ? native.UnitsToMetersScaleFactor : FeetToMeters;
                return (native.TargetDistance * metresFactor) / FeetToMeters;
            }
            catch
            {
                return 0d;
            }
        }

        private void CaptureViewport(string target)
        {
            RevitViewCapture.Export(Document, UiDocument, Document.ActiveView, target);
        }

        /// <summary>
        /// Anonymous x/y/z object with Revit values as they are; VectorMetres is the same but
        /// converts from feet to metres.
        /// </summary>
        private static object Vector(XYZ value)
        {
            return new { x = value.X, y = value.Y, z = value.Z };
        }

        private static object VectorMetres(XYZ value)
        {
            return new
            {
                x = value.X * FeetToMeters,
                y = value.Y * FeetToMeters,
                z = value.Z * FeetToMeters
            };
        }

        /// <summary>
        /// Reads a metre-valued payload into Revit feet. A null payload, or a null component,
        /// becomes 0.
        /// </summary>
        private static XYZ Point(VectorPayload value)
        {
            return new XYZ((value?.x ?? 0d) / FeetToMeters,
                (value?.y ?? 0d) / FeetToMeters, (value?.z ?? 0d) / FeetToMeters);
        }

        /// <summary>
        /// The same as Point but without the unit division.
        /// </summary>
        private static XYZ RawPoint(VectorPayload value)
        {
            return new XYZ(value?.x ?? 0d, value?.y ?? 0d, value?.z ?? 0d);
        }

        /// <summary>
        /// Each null component is taken from the fallback, and a resulting zero-length vector is
        /// replaced by the fallback itself.
        /// </summary>
        private static XYZ Direction(VectorPayload value, XYZ fallback)
        {
            return Normalize(new XYZ(value?.x ?? fallback.X,
                value?.y ?? fallback.Y, value?.z ?? fallback.Z), fallback);
        }

        private static BcfPoint3 BcfPointMetres(XYZ value)
        {
            return new BcfPoint3
            {
                X = value.X * FeetToMeters,
                Y = value.Y * FeetToMeters,
                Z = value.Z * FeetToMeters
            };
        }

        private static BcfPoint3 BcfDirection(XYZ value)
        {
            return new BcfPoint3 { X = value.X, Y = value.Y, Z = value.Z };
        }

        private static XYZ RevitPoint(BcfPoint3 value)
        {
            return new XYZ(value.X / FeetToMeters, value.Y / FeetToMeters, value.Z / FeetToMeters);
        }

        private static XYZ RevitDirection(BcfPoint3 value, XYZ fallback)
        {
            return Normalize(new XYZ(value.X, value.Y, value.Z), fallback);
        }

        /// <summary>
        /// Returns the unit vector, or the fallback when the value is null or shorter than 1e-9.
        /// The fallback is returned as passed, and is not normalised.
        /// </summary>
        private static XYZ Normalize(XYZ value, XYZ fallback)
        {
            return value != null && value.GetLength() >= 1e-9 ? value.Normalize() : fallback;
        }

        /// <summary>
        /// Returns a key for matching payloads to a document. The key is the worksharing central
        /// GUID when there is one, otherwise the owner family's UniqueId for family documents,
        /// otherwise the ProjectInformation UniqueId. Only as a last resort does it fall back to
        /// the Document object's hash code. A null document gives an empty string. Exceptions at
        /// each stage pass on to the next source.
        /// </summary>
        internal static string DocumentIdentity(Document document)
        {
            if (document == null) return string.Empty;
            try
            {
                if (document.IsWorkshared)
                {
                    // Deliberately excludes the Revit process and session
                    // ids. This keeps a central model recognisable after restarting
                    // Revit, while still refusing a different central model.
                    var central = document.WorksharingCentralGUID;
                    if (central != Guid.Empty) return "central:" + central.ToString("D");
                }
            }
            catch { /* Use the next stable identity source. */ }

            try
            {
                if (document.IsFamilyDocument && document.OwnerFamily != null)
                {
                    return "family:" + document.OwnerFamily.UniqueId;
                }
                var projectInfo = document.ProjectInformation?.UniqueId;
                if (!string.IsNullOrWhiteSpace(projectInfo)) return "project:" + projectInfo;
            }
            catch
            {
                // Fall through to the session identifier.
            }

            return "session:" + (document.GetHashCode())
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Drops the component index for this document. PlanLocationCache.Clear takes no document
        /// argument.
        /// </summary>
        internal static void InvalidateDocumentCaches(Document document)
        {
            RevitComponentIndex.Invalidate(document);
            PlanLocationCache.Clear();
        }

        // Transform of a point from Revit's internal model coordinates to its
        // shared coordinate system (including Project Base Point position, angle
        // to true north, and survey point offset). BCF planes and cameras use
        // one shared reference frame, while SetSectionBox and ViewTransform are
        // internal-document conventions.
        private static Transform InternalToSharedTransform(Document document)
        {
            // Family documents have no project location, so they use identity.
            if (document.IsFamilyDocument) return Transform.Identity;
            var location = document.ActiveProjectLocation;
            Func<XYZ, XYZ> shared = point =>
            {
                var position = location.GetProjectPosition(point);
                return new XYZ(position.EastWest, position.NorthSouth, position.Elevation);
            };
            var origin = shared(XYZ.Zero);
            var transform = Transform.Identity;
            transform.Origin = origin;
            transform.BasisX = Normalize(shared(XYZ.BasisX) - origin, XYZ.BasisX);
            transform.BasisY = Normalize(shared(XYZ.BasisY) - origin, XYZ.BasisY);
            transform.BasisZ = Normalize(shared(XYZ.BasisZ) - origin, XYZ.BasisZ);
            return transform;
        }

        /// <summary>
        /// Maps a camera through a transform. The metre position is converted to feet, transformed,
        /// and converted back to metres. Direction and up are transformed as vectors and
        /// renormalised, falling back to -Z and +Y respectively when they collapse.
        /// FieldOfViewDegrees, ViewToWorldScale and IsOrthographic are copied unchanged.
        /// </summary>
        private static BcfCamera TransformCamera(BcfCamera camera, Transform transform)
        {
            if (camera == null) throw new InvalidOperationException("Le point de vue BCF ne contient aucune caméra.");
            var point = transform.OfPoint(new XYZ(
                camera.ViewPointX / FeetToMeters, camera.ViewPointY / FeetToMeters, camera.ViewPointZ / FeetToMeters));
            var direction = Normalize(transform.OfVector(new XYZ(camera.DirectionX, camera.DirectionY, camera.DirectionZ)), XYZ.BasisZ.Negate());
            var up = Normalize(transform.OfVector(new XYZ(camera.UpX, camera.UpY, camera.UpZ)), XYZ.BasisY);
            return new BcfCamera
            {
                IsOrthographic = camera.IsOrthographic,
                ViewPointX = point.X * FeetToMeters,
                ViewPointY = point.Y * FeetToMeters,
                ViewPointZ = point.Z * FeetToMeters,
                DirectionX = direction.X,
                DirectionY = direction.Y,
                DirectionZ = direction.Z,
                UpX = up.X,
                UpY = up.Y,
                UpZ = up.Z,
                FieldOfViewDegrees = camera.FieldOfViewDegrees,
                ViewToWorldScale = camera.ViewToWorldScale
            };
        }

        /// <summary>
        /// Returns null both for blank camera JSON and for JSON that fails to parse, so callers
        /// treat both alike as a non-native viewpoint.
        /// </summary>
        private RevitViewPayload NativeViewPayload(BcfViewpoint viewpoint)
        {
            try
            {
                return string.IsNullOrWhiteSpace(viewpoint?.CameraJson) ? null
                    : Json.Deserialize<RevitViewPayload>(viewpoint.CameraJson);
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the camera in this document's internal coordinates, after rejecting any
        /// non-finite component. There are three cases. A revit-document-view frame is returned as
        /// it is. A legacy schema is also returned as it is, but only if SourceDocumentId is blank
        /// or matches DocumentIdentity; otherwise it throws. Everything else is treated as shared
        /// coordinates and mapped through the inverse of InternalToSharedTransform.
        /// </summary>
        private BcfCamera CameraInInternalCoordinates(BcfViewpoint viewpoint)
        {
            var bcf = viewpoint?.Camera;
            if (bcf == null) throw new InvalidOperationException("Le point de vue BCF ne contient aucune caméra.");
            if (!IsFinite(bcf.ViewPointX) || !IsFinite(bcf.ViewPointY) || !IsFinite(bcf.ViewPointZ) ||
                !IsFinite(bcf.DirectionX) || !IsFinite(bcf.DirectionY) || !IsFinite(bcf.DirectionZ) ||
                !IsFinite(bcf.UpX) || !IsFinite(bcf.UpY) || !IsFinite(bcf.UpZ))
            {
                throw new InvalidOperationException("Les coordonnées de la caméra BCF sont invalides.");
            }
            var native = NativeViewPayload(viewpoint);
            if (native?.coordinateFrame == "revit-document-view")
            {
                // Already in this document's internal Revit coordinates; do not
                // apply the optional shared coordinate information to it again.
                return bcf;
            }
            if (native?.schema == "lanrilor-revit-camera/1" ||
                (native?.schema == "lanrilor-revit-view/2" && string.IsNullOrWhiteSpace(native.coordinateFrame)))
            {
                // Earlier releases wrote Revit internal coordinates with no
                // repository annotation. They remain only in their own document.
                if (!string.IsNullOrWhiteSpace(viewpoint.SourceDocumentId) &&
                    !string.Equals(viewpoint.SourceDocumentId, DocumentIdentity(Document), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "Cette ancienne capture Revit utilise les coordonnées internes d'un autre document. " +
                        "Actualisez-la dans son document d'origine pour enregistrer une caméra interopérable en coordonnées partagées.");
                }
                RevitDiagnostics.Write("Caméra Revit historique en coordonnées internes : repère partagé non enregistré. Actualisez cette vue pour l'export interopérable.");
                return bcf;
            }
            // BCF values are explicit metres. Their common reference frame uses
            // Revit's shared coordinates, not this model's internal coordinates.
            return TransformCamera(bcf, InternalToSharedTransform(Document).Inverse);
        }

        /// <summary>
        /// Takes the box planes from CaptureBoxPlanes and maps them into the shared frame. An
        /// unusable box gives an empty list, not null.
        /// </summary>
        private List<BcfClippingPlane> CaptureSharedBoxPlanes(BoundingBoxXYZ box)
        {
            if (!UsableBox(box)) return new List<BcfClippingPlane>();
            return TransformPlanes(CaptureBoxPlanes(box), InternalToSharedTransform(Document));
        }

        /// <summary>
        /// Maps clipping planes through a transform. Locations go from metres to feet, through the
        /// transform, and back to metres; directions are transformed as vectors. Null planes are
        /// dropped, a collapsed direction becomes +Z, and a null input gives an empty list.
        /// </summary>
        private static List<BcfClippingPlane> TransformPlanes(IEnumerable<BcfClippingPlane> planes, Transform transform)
        {
            return (planes ?? Enumerable.Empty<BcfClippingPlane>())
                .Where(plane => plane != null)
                .Select(plane =>
                {
                    var point = transform.OfPoint(new XYZ(
                        plane.LocationX / FeetToMeters, plane.LocationY / FeetToMeters, plane.LocationZ / FeetToMeters));
                    var direction = Normalize(transform.OfVector(
                        new XYZ(plane.DirectionX, plane.DirectionY, plane.DirectionZ)), XYZ.BasisZ);
                    return new BcfClippingPlane
                    {
                        LocationX = point.X * FeetToMeters,
                        LocationY = point.Y * FeetToMeters,
                        LocationZ = point.Z * FeetToMeters,
                        DirectionX = direction.X,
                        DirectionY = direction.Y,
                        DirectionZ = direction.Z
                    };
                }).ToList();
        }

        /// <summary>
        /// Legacy schemas are detected here with the same test as in CameraInInternalCoordinates,
        /// so a camera and its planes from a legacy payload both stay untransformed.
        /// </summary>
        private IEnumerable<BcfClippingPlane> StandardPlanesInInternalCoordinates(BcfViewpoint viewpoint)
        {
            var native = NativeViewPayload(viewpoint);
            if (native?.schema == "lanrilor-revit-camera/1" ||
                (native?.schema == "lanrilor-revit-view/2" && string.IsNullOrWhiteSpace(native.coordinateFrame)))
            {
                // Historical Revit-native captures were already internal.
                return viewpoint.ClippingPlanes;
            }
            return TransformPlanes(viewpoint.ClippingPlanes, InternalToSharedTransform(Document).Inverse);
        }

        /// <summary>
        /// Returns the section-box JSON only when its schema is /1 or /2 and both the viewpoint
        /// SourceDocumentId and the payload documentKey are blank or match this document, comparing
        /// without case. Otherwise it returns empty, and TryReadNativeSectionBox then reports no
        /// native box, which sends ApplySectionBox on to the standard planes.
        /// </summary>
        private string NativeSectionBoxForDocument(BcfViewpoint viewpoint)
        {
            if (string.IsNullOrWhiteSpace(viewpoint?.ClippingPlanesJson)) return string.Empty;
            try
            {
                var section = Json.Deserialize<SectionBoxPayload>(viewpoint.ClippingPlanesJson);
                if (section?.schema != "lanrilor-section-box/1" &&
                    section?.schema != "lanrilor-section-box/2") return string.Empty;
                var currentDocumentKey = DocumentIdentity(Document);
                if (!string.IsNullOrWhiteSpace(viewpoint.SourceDocumentId) &&
                    !string.Equals(viewpoint.SourceDocumentId, currentDocumentKey, StringComparison.OrdinalIgnoreCase))
                {
                    return string.Empty;
                }
                if (!string.IsNullOrWhiteSpace(section.documentKey) &&
                    !string.Equals(section.documentKey, currentDocumentKey, StringComparison.OrdinalIgnoreCase))
                {
                    return string.Empty;
                }
                return viewpoint.ClippingPlanesJson;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Collects the selected physical elements from the host and from linked models. Entries
        /// are keyed by document identity, link UniqueId and element UniqueId, compared without
        /// case. The reference pass and the element-id pass therefore merge duplicates, with a
        /// later write replacing an earlier one.
        /// </summary>
        private List<ResolvedPhysicalElement> CaptureSelectionElements()
        {
            var result = new Dictionary<string, ResolvedPhysicalElement>(StringComparer.OrdinalIgnoreCase);
            var selection = UiDocument?.Selection;
            if (selection == null) return result.Values.ToList();
            Action<Element, Document, RevitLinkInstance> add = (element, sourceDocument, link) =>
            {
                if (!IsPhysicalElement(element)) return;
                var key = DocumentIdentity(sourceDocument) + "|" + (link?.UniqueId ?? string.Empty) + "|" + element.UniqueId;
                result[key] = new ResolvedPhysicalElement { Element = element, SourceDocument = sourceDocument, Link = link };
            };
            try
            {
                // When selecting a face/edge in a linked model, Revit returns a
                // host-document element plus a Reference carrying the linked
                // element id. The bare selection id alone would resolve in the
                // host document and can silently select the wrong object.
                var getReferences = selection
                    .GetType()
                    .GetMethod("GetReferences", Type.EmptyTypes);
                if (getReferences?.Invoke(selection, null)
                    is IEnumerable<Reference> referencedSelection)
                {
                    foreach (var reference in referencedSelection)
                    {
                        var host = Document.GetElement(reference.ElementId);
                        // A reference whose host is a link and that carries a linked element id is
                        // resolved in the link document, and keyed with that link.
                        if (host is RevitLinkInstance link &&
                            reference.LinkedElementId != ElementId.InvalidElementId)
                        {
                            var linkedDocument = link.GetLinkDocument();
                            if (linkedDocument != null)
                            {
                                add(linkedDocument.GetElement(reference.LinkedElementId), linkedDocument, link);
                            }
                        }
                        else
                        {
                            add(host, Document, null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Revit may expose stale references; keep the deterministic
                // element-id path below rather than failing viewpoint capture.
                RevitDiagnostics.Write("Références de sélection indisponibles | " + ex.Message);
            }

            // Fallback for older behavior or elements contributed without a face
            // reference. These are still resolved in the active document.
            foreach (var id in selection.GetElementIds())
            {
                add(Document.GetElement(id), Document, null);
            }
            return result.Values.ToList();
        }

        /// <summary>
        /// Accepts only model-category elements that are not links, views, levels or Lanrilor
        /// marker DirectShapes, and that have a model bounding box UsableBox accepts. Any exception
        /// while reading the box makes the element count as not physical.
        /// </summary>
        private static bool IsPhysicalElement(Element element)
        {
            if (element == null || element is RevitLinkInstance || element is View || element is Level ||
                element.Category?.CategoryType != CategoryType.Model)
                return false;
            var directShape = element as DirectShape;
            // Lanrilor's own marker DirectShapes are model-category geometry too, and are excluded so
            // they never count as selected issue elements.
            if (directShape != null && directShape.ApplicationId == LanrilorMarkerApplicationId) return false;
            try
            {
                return UsableBox(element.get_BoundingBox(null));
            }
            catch
            {
                return false;
            }
        }

    }
}
