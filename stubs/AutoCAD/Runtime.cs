/*
 * Stand-in for the AutoCAD runtime types (not AutoCAD itself): the add-in entry point and the
 * attribute naming a command, which Document.SendStringToExecute looks up.
 */
namespace Autodesk.AutoCAD.Runtime;

public interface IExtensionApplication {
    void Initialize();
    void Terminate();
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class CommandMethodAttribute : Attribute {
    public CommandMethodAttribute(string globalName) => GlobalName = globalName;
    public string GlobalName { get; }
}
