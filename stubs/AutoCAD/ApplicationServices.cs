// Stand-in for AutoCAD (not the real API): documents, the document manager, system variables and
// the editor. The editor writes to the console and reads its answers from the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class Document
    {
        internal Document(string name)
        {
            Name = name;
            Database = new Database();
            Editor = new Editor();
        }

        public string Name { get; }
        public Database Database { get; }
        public Editor Editor { get; }

        /// <summary>
        /// The returned lock's Dispose does nothing, so unlike in AutoCAD no document is actually
        /// locked here.
        /// </summary>
        public DocumentLock LockDocument() => new DocumentLock();

        /// <summary>Runs the command named by the string, as typed on the host's command line.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) =>
            Host.Program.RunCommand(command.Trim());
    }

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }

    public sealed class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public sealed class DocumentDestroyedEventArgs : EventArgs
    {
        public DocumentDestroyedEventArgs(string fileName) { FileName = fileName; }
        public string FileName { get; }
    }

    public sealed class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name) { Name = name; }
        public string Name { get; }
    }

    public sealed class DocumentCollection
    {
        private readonly List<Document> _documents = new List<Document>();

        public Document MdiActiveDocument { get; private set; }
        public int Count => _documents.Count;

        public event EventHandler<DocumentCollectionEventArgs> DocumentActivated;
        public event EventHandler<DocumentDestroyedEventArgs> DocumentDestroyed;

        /// <summary>Opens a new empty drawing and makes it the active one.</summary>
        public Document Add(string name)
        {
            var doc = new Document(name);
            _documents.Add(doc);
            MdiActiveDocument = doc;
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            return doc;
        }

        /// <summary>The console host has no other context: the callback runs at once.</summary>
        public Task ExecuteInCommandContextAsync(Func<object, Task> callback, object data) => callback(data);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        /// <summary>
        /// Only COLORTHEME, set to 0, exists here, so reading any other name throws, whereas
        /// AutoCAD defines many system variables.
        /// </summary>
        private static readonly Dictionary<string, object> Variables =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { ["COLORTHEME"] = (short)0 };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static event EventHandler<SystemVariableChangedEventArgs> SystemVariableChanged;

        public static object GetSystemVariable(string name) =>
            Variables.TryGetValue(name, out var v) ? v : throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);

        public static void SetSystemVariable(string name, object value)
        {
            // Any name is stored and reported as changed, whereas AutoCAD rejects unknown or
            // read-only variables.
            Variables[name] = value;
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name));
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// Only three states here; AutoCAD's PromptStatus has more, such as Error and Keyword.
    /// </summary>
    public enum PromptStatus { None, OK, Cancel }

    public sealed class PromptPointOptions
    {
        public PromptPointOptions(string message) { Message = message; }
        public string Message { get; set; }
    }

    public sealed class PromptPointResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public Point3d Value { get; }
    }

    public sealed class Editor
    {
        internal Editor() { }

        /// <summary>
        /// Always the identity matrix here, whereas AutoCAD returns the current UCS.
        /// </summary>
        public Matrix3d CurrentUserCoordinateSystem => Matrix3d.Identity;

        public void WriteMessage(string message) => Console.Write(message);

        /// <summary>Reads "x,y" (or "x,y,z") from the console; anything else cancels.</summary>
        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            Console.Write(options.Message);
            var parts = (Console.ReadLine() ?? "").Split(',');
            var xyz = new double[3];
            if (parts.Length < 2 || parts.Length > 3) return new PromptPointResult(PromptStatus.Cancel, default);
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out xyz[i]))
                    return new PromptPointResult(PromptStatus.Cancel, default);
            return new PromptPointResult(PromptStatus.OK, new Point3d(xyz[0], xyz[1], xyz[2]));
        }
    }
}
