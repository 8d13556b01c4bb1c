// Stand-in for AutoCAD (not the real program): a console host. It opens a new empty drawing, loads
// the plug-in assembly named on its command line, calls Initialize of each IExtensionApplication,
// then reads command names from standard input and runs the [CommandMethod] with that global name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD.Host
{
    public static class Program
    {
        private static readonly Dictionary<string, MethodInfo> Commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<Type, object> Instances = new Dictionary<Type, object>();

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: AcadHost.exe <plug-in assembly>");
                return 2;
            }
            Application.DocumentManager.Add("Drawing1.dwg");
            var apps = Load(Assembly.LoadFrom(Path.GetFullPath(args[0])));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                Console.Write("\nКоманда: " + line.Trim());
                RunCommand(line.Trim());
            }
            foreach (var app in apps) app.Terminate();
            Console.WriteLine();
            return 0;
        }

        /// <summary>Registers the commands of the assembly and initializes its applications.</summary>
        public static List<IExtensionApplication> Load(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var m in types.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)))
            {
                // A method whose signature names an assembly the host lacks (WPF under Mono) is no command.
                CommandMethodAttribute a;
                try { a = m.GetCustomAttribute<CommandMethodAttribute>(); }
                catch (FileNotFoundException) { continue; }
                if (a != null) Commands[a.GlobalName] = m;
            }
            var apps = types.Where(IsApplication)
                .Select(t => (IExtensionApplication)Activator.CreateInstance(t)).ToList();
            foreach (var app in apps) app.Initialize();
            return apps;
        }

        private static bool IsApplication(Type t)
        {
            // A type that the host can't load (one built on WPF under Mono) is no application.
            try { return typeof(IExtensionApplication).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract; }
            catch (TypeLoadException) { return false; }
        }

        /// <summary>Runs a registered command; what it throws is printed, not passed on.</summary>
        public static void RunCommand(string name)
        {
            if (!Commands.TryGetValue(name, out var m))
            {
                Console.Write($"\nНеизвестная команда «{name}».");
                return;
            }
            try
            {
                object target = null;
                if (!m.IsStatic && !Instances.TryGetValue(m.DeclaringType, out target))
                    Instances[m.DeclaringType] = target = Activator.CreateInstance(m.DeclaringType);
                m.Invoke(target, null);
            }
            catch (System.Exception e)
            {
                var inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Console.Write($"\nКоманда {name}: {inner.GetType().FullName}: {inner.Message}");
            }
        }
    }
}
