/*
 * Stand-in for the AutoCAD application services (not AutoCAD itself): the list of open drawings
 * with the active one, a few system variables and the command line. A drawing is opened with
 * DocumentManager.Add; there is no screen, so every drawing shows one 800 × 600 viewport.
 */
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsSystem;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices;

public static class Application {
    private static readonly Dictionary<string, object> SystemVariables = new(StringComparer.OrdinalIgnoreCase) {
        ["CVPORT"] = (short)2,
        ["SCREENSIZE"] = new Geometry.Point2d(800, 600)
    };

    public static DocumentCollection DocumentManager { get; } = new();
    public static Windows.Window MainWindow { get; } = new();
    public static event EventHandler Idle;

    internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

    public static object GetSystemVariable(string name) {
        if (name is null || !SystemVariables.TryGetValue(name, out var value)) throw new ArgumentException("Variable système inconnue : " + name, nameof(name));
        return value;
    }
}

public sealed class DocumentCollection {
    public Document MdiActiveDocument { get; private set; }
    public event EventHandler<DocumentCollectionEventArgs> DocumentActivated;
    public event EventHandler<DocumentCollectionEventArgs> DocumentCreated;
#pragma warning disable CS0067 // closing a drawing is not played here
    public event EventHandler<DocumentDestroyedEventArgs> DocumentDestroyed;
#pragma warning restore CS0067

    /// <summary>
    /// Opens a drawing, which becomes the active one; AutoCAD then has nothing left to do and
    /// raises Idle.
    /// </summary>
    public Document Add(string fileName) {
        var document = new Document(fileName ?? string.Empty);
        DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs());
        MdiActiveDocument = document;
        DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs());
        Application.RaiseIdle();
        return document;
    }
}

public sealed class DocumentCollectionEventArgs : EventArgs {
}

public sealed class DocumentDestroyedEventArgs : EventArgs {
}

public sealed class Document {
    internal Document(string fileName) {
        Name = fileName;
        Database = new Database(fileName);
    }

    public string Name { get; }
    public Database Database { get; }
    public Editor Editor { get; } = new();
    public Manager GraphicsManager { get; } = new();
    public Windows.Window Window { get; } = new();
    internal LayoutManager Layouts { get; } = new();

    public DocumentLock LockDocument() => new();

    /// <summary>
    /// Runs the command the string names (up to its first space) through the [CommandMethod]
    /// methods of the loaded add-ins; an unknown command does nothing. A class whose methods
    /// can't be read here (WPF is missing under Mono) is skipped.
    /// </summary>
    public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) {
        var name = (command ?? string.Empty).Trim().Split(' ')[0];
        var addIns = AppDomain.CurrentDomain.GetAssemblies().Where(assembly => assembly.GetReferencedAssemblies().Any(reference => reference.Name == typeof(CommandMethodAttribute).Assembly.GetName().Name));
        foreach (var type in addIns.SelectMany(LoadableTypes)) {
            MethodInfo method;
            try {
                method = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                    .FirstOrDefault(item => string.Equals(item.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName, name, StringComparison.OrdinalIgnoreCase));
            } catch (SystemException ex) when (ex is IOException || ex is TypeLoadException) {
                continue;
            }
            if (method is null) continue;
            method.Invoke(method.IsStatic ? null : Activator.CreateInstance(type), null);
            return;
        }
    }

    private static IEnumerable<Type> LoadableTypes(Assembly assembly) {
        try {
            return assembly.GetTypes();
        } catch (ReflectionTypeLoadException ex) {
            return ex.Types.Where(type => type != null);
        }
    }
}

public sealed class DocumentLock : IDisposable {
    public void Dispose() {
    }
}
