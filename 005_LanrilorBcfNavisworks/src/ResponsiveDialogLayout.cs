/*
 * Converts logical pixels to device pixels from a control's DPI. It uses that conversion to size a
 * form to a preferred size capped by its screen's working area, centre it there, and give it a
 * minimum size no larger than the chosen size.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Lanrilor.Bcf.Navisworks
{
    internal static class ResponsiveDialogLayout
    {
        public static int Scale(Control control, int logicalPixels)
        {
            // Before a handle exists, 96 DPI (100% scaling) is assumed, so a call made before the
            // form is shown returns the logical value unchanged.
            var dpi = control != null && control.IsHandleCreated ? DeviceDpi(control) : 96;
            if (dpi <= 0)
                dpi = 96;

            // Rounds up and never returns less than 1. At 144 DPI, 10 logical pixels become
            // ceil(15.0) = 15, and zero or negative input becomes 1.
            return Math.Max(1, (int)Math.Ceiling(logicalPixels * dpi / 96f));
        }

        /// <summary>
        /// Mono's Windows Forms has no DeviceDpi; 96 DPI is assumed there.
        /// </summary>
        private static int DeviceDpi(Control control)
        {
            try { return ReadDeviceDpi(control); }
            catch (MissingMethodException) { return 96; }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int ReadDeviceDpi(Control control)
        {
            return control.DeviceDpi;
        }

        public static void FitToWorkingArea(
            Form form,
            Size logicalPreferred,
            Size logicalMinimum,
            int logicalMargin = 24)
        {
            if (form == null)
                return;

            var owner = form.Owner ?? form;
            var area = Screen.FromControl(owner).WorkingArea;
            var margin = Scale(form, logicalMargin);
            // The caps never fall below 320 by 260, even when the working area minus margins is
            // smaller, so on a very small screen the form can exceed the area.
            var maxWidth = Math.Max(320, area.Width - margin * 2);
            var maxHeight = Math.Max(260, area.Height - margin * 2);

            var width = Math.Min(maxWidth, Scale(form, logicalPreferred.Width));
            var height = Math.Min(maxHeight, Scale(form, logicalPreferred.Height));
            // The minimum is clamped to the chosen size, so a minimum larger than the preferred
            // size can't push MinimumSize past Bounds.
            var minimumWidth = Math.Min(width, Math.Min(maxWidth, Scale(form, logicalMinimum.Width)));
            var minimumHeight = Math.Min(height, Math.Min(maxHeight, Scale(form, logicalMinimum.Height)));

            // Limits left from an earlier call are cleared before Bounds is assigned so they can't
            // clamp the new size.
            form.MinimumSize = Size.Empty;
            form.MaximumSize = Size.Empty;
            form.Bounds = new Rectangle(
                area.Left + Math.Max(0, (area.Width - width) / 2),
                area.Top + Math.Max(0, (area.Height - height) / 2),
                width,
                height);

            // Keep the workflow usable without forcing a horizontal scrollbar
            // in vertical multi-monitor or unusually large DPI configurations.
            form.MinimumSize = new Size(minimumWidth, minimumHeight);
            form.PerformLayout();
        }
    }
}
