/*
 * Stand-in for the Navisworks program, so the plug-in can be run here (under Mono and Xvfb):
 *   mono NavisworksHost.exe <document.json> <Lanrilor.Bcf.Navisworks.dll>
 * It opens the stand-in document (see ../Navisworks/DocumentFile.cs), shows its active view as a
 * plain image in a main window, passes clicks and keys to the active custom tool plug-in, and
 * loads the plug-in assembly. It leaves Gui.MainWindow unset: the plug-in then brings no host
 * window forward (that goes through user32, absent under Mono). The Desktop dock pane is WPF,
 * which does not run under Mono, so the host does what that pane's "additional tools" command
 * does: it asks the plug-in's Navisworks desktop adapter to open its tools window (BcfPane).
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;

namespace NavisworksHost
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: NavisworksHost <document.json> <plug-in.dll>");
                return 2;
            }
            Document document = Autodesk.Navisworks.Api.Application.Open(args[0]);
            Assembly plugin = Assembly.LoadFrom(args[1]);
            var view = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Normal };
            var main = new Form { Text = "Navisworks (stand-in) — " + document.Title, Size = new Size(1100, 760), KeyPreview = true };
            main.Controls.Add(view);
            var redraw = new System.Windows.Forms.Timer { Interval = 500 };
            redraw.Tick += (sender, e) =>
            {
                Document active = Autodesk.Navisworks.Api.Application.ActiveDocument;
                if (active == null || view.Width < 2 || view.Height < 2) return;
                active.ActiveView.Width = view.Width;
                active.ActiveView.Height = view.Height;
                Image previous = view.Image;
                view.Image = active.ActiveView.GenerateImage(ImageGenerationStyle.PixelColor, view.Width, view.Height, true);
                previous?.Dispose();
            };
            view.MouseDown += (sender, e) => ActiveTool()?.MouseDown(ActiveView(), KeyModifiers.None, (ushort)(e.Button == MouseButtons.Left ? 1 : 2), e.X, e.Y, 0);
            main.KeyDown += (sender, e) => ActiveTool()?.KeyDown(ActiveView(), KeyModifiers.None, (ushort)e.KeyCode, 0);
            main.Shown += (sender, e) =>
            {
                redraw.Start();
                Type adapter = plugin.GetType("Lanrilor.Bcf.Navisworks.NavisworksDesktopHostAdapter", true);
                object tools = Activator.CreateInstance(adapter, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { null, null }, null);
                adapter.GetMethod("OpenAdditionalTools").Invoke(tools, null);
            };
            System.Windows.Forms.Application.Run(main);
            return 0;
        }

        private static Autodesk.Navisworks.Api.View ActiveView()
        {
            return Autodesk.Navisworks.Api.Application.ActiveDocument?.ActiveView;
        }

        private static ToolPlugin ActiveTool()
        {
            Document document = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (document == null || document.Tool.Value != Tool.CustomToolPlugin) return null;
            return (Autodesk.Navisworks.Api.Application.Plugins.FindPlugin(document.Tool.CustomToolPluginId) as ToolPluginRecord)?.LoadPlugin();
        }
    }
}
