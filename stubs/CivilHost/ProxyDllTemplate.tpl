// Stand-in for the ProxyDllTemplate.tpl that Civil 3D installs beside its program. There this class
// runs the Subassembly Composer's definition of the subassembly; that runtime is not rebuilt: each
// method only writes its name and the values that Subassembly1 filled in.
using System;

namespace Autodesk.SubassemblyComposer.CivilRuntime
{
    public class %SubassemblyClassName_Proxy%
    {
        private static void Write(string method)
        {
            Console.WriteLine(method + " %XamlFileName_Proxy% %Version_Proxy%");
        }

        public void Draw() { Write("Draw"); }

        public void GetLogicalNames() { Write("GetLogicalNames"); }

        public void GetInputParameters() { Write("GetInputParameters"); }

        public void GetOutputParameters() { Write("GetOutputParameters"); }
    }
}
