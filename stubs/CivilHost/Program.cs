// Stand-in for Civil 3D, the host program, which is not rebuilt: it does only the host's part,
// loading a subassembly's assembly, creating its class and calling it as Civil 3D does.
// Usage: mono CivilHost.exe <subassembly dll> <class name>
using System;
using System.Reflection;

namespace CivilHost
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Assembly assembly = Assembly.LoadFrom(args[0]);
            Type type = assembly.GetType(args[1], true);
            object subassembly = Activator.CreateInstance(type, true);
            foreach (string method in new[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" })
                type.GetMethod(method).Invoke(subassembly, null);
        }
    }
}
