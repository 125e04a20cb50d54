/*
 * Captures the active Revit view as a PNG file. Export has Revit write an image of the current
 * view into a temporary folder beside the target. It checks that exactly one real PNG came out,
 * copies it over the target and deletes the folder. The two other helpers classify view types and
 * pick their labels.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Diagnostics;

namespace Lanrilor.Bcf.Revit;

internal static class RevitViewCapture
{
    /// <summary>
    /// Sheets, drafting views, legends, renderings and 3D views fall outside this set.
    /// </summary>
    internal static bool IsModelTwoDimensional(ViewType type) => type is
        ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.Elevation or
        ViewType.EngineeringPlan or ViewType.AreaPlan or ViewType.Section or ViewType.Detail;

    /// <summary>
    /// Arm order matters: Section, Elevation and Detail match before the 2D fallback, so only
    /// floor, ceiling, engineering and area plans get the plan label.
    /// </summary>
    internal static string ViewLabel(ViewType type) => type switch
    {
        ViewType.Section => "Coupe Revit",
        ViewType.Elevation => "Élévation Revit",
        ViewType.Detail => "Détail Revit",
        ViewType.DraftingView => "Vue de dessin Revit",
        ViewType.Legend => "Légende Revit",
        ViewType.DrawingSheet => "Feuille Revit",
        ViewType.Rendering => "Rendu Revit",
        _ when IsModelTwoDimensional(type) => "Plan Revit",
        _ => "Vue Revit"
    };

    internal static void Export(Document document, UIDocument uiDocument, View view, string target)
    {
        if (document is null || uiDocument is null || view is null || view.IsTemplate) throw new InvalidOperationException("Ouvrez la vue Revit à capturer.");
        // The export renders the document's active view, so any other view is refused.
        if (!view.Id.Equals(document.ActiveView.Id)) throw new InvalidOperationException("La vue active a changé. Recommencez la capture.");

        var timing = Stopwatch.StartNew();
        UIView viewControl = uiDocument.GetOpenUIViews().FirstOrDefault(item => item.ViewId.Equals(view.Id))
            ?? throw new InvalidOperationException("La zone graphique de la vue Revit est introuvable.");

        Rectangle window = viewControl.GetWindowRectangle();
        int width = Math.Max(1, window.Right - window.Left);
        int height = Math.Max(1, window.Bottom - window.Top);
        // Longest window side clamped to 1024–1920 pixels: an 800x600 view exports at 1024,
        // 1500x900 at 1500, and 2560x1440 at 1920.
        int pixelSize = Math.Max(1024, Math.Min(1920, Math.Max(width, height)));
        string? directory = Path.GetDirectoryName(Path.GetFullPath(target)); Directory.CreateDirectory(directory!);
        // A fresh uniquely named folder next to the target, so the PNG count below sees only this
        // export's output.
        string staging = Path.Combine(directory!, ".revit-capture-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging);
        try
        {
            using (var options = new ImageExportOptions
            {
                FilePath = Path.Combine(staging, "capture"),
                ExportRange = ExportRange.CurrentView,
                ZoomType = ZoomFitType.FitToPage,
                FitDirection = width >= height ? FitDirectionType.Horizontal : FitDirectionType.Vertical,
                PixelSize = pixelSize,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
                ImageResolution = ImageResolution.DPI_150,
                ShouldCreateWebSite = false
            })
            {
                document.ExportImage(options);
            }
            string[] images = Directory.GetFiles(staging, "*.png");
            // A single-view export must leave exactly one file; none, several, or one without the
            // PNG signature is a failure.
            if (images.Length != 1 || !IsPng(images[0])) throw new InvalidOperationException("Revit n'a pas produit une capture PNG valide de la vue courante.");
            // Overwrites any existing file at the target path.
            File.Copy(images[0], target, overwrite: true);
            RevitDiagnostics.Write($"Capture native | vue={view.Name} | type={view.ViewType} | zone={width}x{height} | limite={pixelSize} px | durée={timing.ElapsedMilliseconds} ms");
        }
        catch (Exception exception)
        {
            RevitDiagnostics.Write($"Capture native impossible | vue={view.Name} | {exception}");
            // Every failure inside the try, including the PNG check, is logged and rethrown
            // wrapped with the view name; the checks before the try throw unwrapped.
            throw new InvalidOperationException($"Impossible de capturer la zone graphique de « {view.Name} ». Revit indique : {exception.Message}", exception);
        }
        finally
        {
            // Cleanup errors are ignored so they cannot replace the capture's own result or
            // exception.
            try { Directory.Delete(staging, recursive: true); } catch { }
        }
    }

    private static bool IsPng(string path)
    {
        byte[] signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]; using var stream = File.OpenRead(path);
        // Files no longer than the eight-byte PNG signature are rejected; otherwise their first
        // eight bytes must match it one by one.
        if (stream.Length <= signature.Length) return false;
        foreach (byte expected in signature) if (stream.ReadByte() != expected) return false;
        return true;
    }
}
