using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.CodeDom.Compiler;
using Microsoft.CSharp;

namespace Subassembly
{
    /// <summary>
    /// Each instance forwards calls to one shared proxy object, which is created from a DLL
    /// compiled out of a template.
    /// </summary>
    internal class Subassembly1
    {
        private static object _subassemblyProxy = null;
        private static MethodInfo _DrawMethod = null;
        private static MethodInfo _GetLogicalNamesMethod = null;
        private static MethodInfo _GetInputParametersMethod = null;
        private static MethodInfo _GetOutputParametersMethod = null;

        /// <summary>
        /// Runs once per AppDomain. An exception thrown here makes the type unusable for the rest
        /// of the process.
        /// </summary>
        static Subassembly1()
        {
            _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;

            // Initialize DLL file path.
            string currentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The DLL lives beside this assembly, but the template is looked up beside the host
            // executable, which may be a different folder.
            string dllFile = Path.Combine(currentDir, "9f8d1670b5534027944e781c64916041_Proxy.dll");

            // Check whether the .tpl file is newer than dll file. If so,
            // we need to re-generate dll file and re-initialize the methods.
            // Otherwise, we don't need to generate it and initialize the methods directly.
            string executableDir = Path.GetDirectoryName(Application.ExecutablePath);
            string templateFile = Path.Combine(executableDir, "ProxyDllTemplate.tpl");
            bool needGenerateDll = false;
            if (!File.Exists(dllFile))
                needGenerateDll = true;
            else
            {
                if (File.Exists(templateFile))
                {
                    // The DLL is rebuilt only when the template is strictly newer. Equal
                    // timestamps keep the existing DLL.
                    DateTime dllLastWriteTime = File.GetLastWriteTime(dllFile);
                    DateTime templateLastWriteTime = File.GetLastWriteTime(templateFile);

                    // The following case indicates a newer .tpl file.
                    if (dllLastWriteTime < templateLastWriteTime)
                        needGenerateDll = true;
                }
                else
                {
                    // If dll file exists, but .tpl file doesn't exist,
                    // we don't need to generate dll proxy, only initialize the methods.
                }
            }

            // The old DLL is deleted before compiling. If compilation then fails, no DLL remains,
            // so the next load tries to rebuild it.
            if (needGenerateDll)
            {
                // Generate dll proxy.
                string sourceCode = File.ReadAllText(templateFile);

                // Replace "%SubassemblyClassName_Proxy%" with the default class name.
                sourceCode = sourceCode.Replace("%SubassemblyClassName_Proxy%", "Subassembly1");

                // Replace "%XamlFileName_Proxy%" with the XAML file name.
                sourceCode = sourceCode.Replace("%XamlFileName_Proxy%", "9f8d1670b5534027944e781c64916041");

                // Replace "%Version_Proxy%" with the current version.
                sourceCode = sourceCode.Replace("%Version_Proxy%", "11.0.656.0");

                // Referenced Assembly files.
                string[] assemblyReferenced = { "System.Windows.Forms.dll", "Microsoft.CSharp.dll", "System.dll" };

                // If dll file exists, delete it.
                if (File.Exists(dllFile))
                    File.Delete(dllFile);

                // Compile codes.
                CompileCodes(sourceCode, assemblyReferenced, dllFile);
            }

            // Initialize the methods.
            InitializeMethods(dllFile);
        }

        private static void InitializeMethods(string dllFile)
        {
            // Any failure here is swallowed. The fields stay null, and the public methods then
            // throw NullReferenceException. The template must define the type named below, with
            // parameterless Draw, GetLogicalNames, GetInputParameters and GetOutputParameters
            // methods.
            try
            {
                #region Initialize methods

                // Load Assembly.
                Assembly ass = Assembly.LoadFrom(dllFile);

                // Get class type.
                Type type = ass.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Subassembly1", true);

                // Initialize _DrawMethod.
                _DrawMethod = type.GetMethod("Draw");

                // Initialize _GetLogicalNamesMethod.
                _GetLogicalNamesMethod = type.GetMethod("GetLogicalNames");

                // Initialize _GetInputParametersMethod.
                _GetInputParametersMethod = type.GetMethod("GetInputParameters");

                // Initialize _GetOutputParametersMethod.
                _GetOutputParametersMethod = type.GetMethod("GetOutputParameters");

                // Create subassembly proxy.
                _subassemblyProxy = Activator.CreateInstance(type);

                #endregion
            }
            catch (Exception) {}
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument asks for debug information to be included.
            CompilerParameters options = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            options.GenerateExecutable = false;
            using (CSharpCodeProvider provider = new CSharpCodeProvider())
            {
                CompilerResults results = provider.CompileAssemblyFromSource(options, sourceCodes);

                // This throws out of the static constructor, so the compile errors surface as a
                // TypeInitializationException.
                if (results.Errors.HasErrors)
                    throw new System.ApplicationException("Failed to compile assembly from source!" + results.Errors.ToString());
            }
        }

        // Call the corresponding method.
        public void Draw()
        {
            // Any instance method acts on the one shared proxy.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetLogicalNames()
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetOutputParameters()
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetInputParameters()
        {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }
    }
}
