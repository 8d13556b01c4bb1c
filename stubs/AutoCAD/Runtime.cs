// Stand-in for AutoCAD (not the real API): the runtime types that the plug-in calls.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>
    /// Only Modal is defined here, while AutoCAD's CommandFlags has many more, such as UsePickSet
    /// and Session.
    /// </summary>
    [Flags]
    public enum CommandFlags { Modal = 0 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags)
        {
            GroupName = groupName; GlobalName = globalName; Flags = flags;
        }
        public string GroupName { get; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    public enum ErrorStatus { OK, WasErased, WasOpenForWrite, NotOpenForWrite, KeyNotFound, DuplicateRecordName, InvalidInput }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }
}
