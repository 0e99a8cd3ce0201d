/*
 * Wraps a runtime-compiled proxy library behind four instance methods. On first use of the type,
 * the static constructor makes sure the library sits beside this assembly. When the library is
 * missing or stale, it is rebuilt from a template by filling in placeholders and compiling with
 * the CodeDom C# compiler. The library is then loaded, four methods are looked up by name, and one
 * proxy instance is created. All instances share this static state, and each public method invokes
 * its matching proxy method by reflection.
 */
using System;
using System.Reflection;
using System.IO;

namespace Subassembly
{    
    internal class Kabelkanalformstein_zweizuegig_V2021
    { 
        private static object _subassemblyProxy;

        private static MethodInfo _DrawMethod;

        private static MethodInfo _GetLogicalNamesMethod;

        private static MethodInfo _GetInputParametersMethod;

        private static MethodInfo _GetOutputParametersMethod;


        /// <summary>
        /// Runs once, before the first member access, so the library is built and loaded before any
        /// wrapper call can reach it.
        /// </summary>
        static Kabelkanalformstein_zweizuegig_V2021()
        {
            _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;

            string thisDllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string proxyDllFile = Path.Combine(thisDllDir, "ff3009a58cac469f85194748816305d3_Proxy.dll");
            // The template is looked for beside the host executable, not beside this assembly, so
            // the two paths can point to different folders.
            string proxyDllTemplateDir = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            string proxyDllTemplateFile = Path.Combine(proxyDllTemplateDir, "ProxyDllTemplate.tpl");

            bool createProxy = false;
            // Rebuild when the library is missing or older than the template; equal timestamps, or
            // no template, keep the existing library.
            if (!System.IO.File.Exists(proxyDllFile))
                createProxy = true;
            else if (System.IO.File.Exists(proxyDllTemplateFile))
            {
                DateTime proxyDllTime = System.IO.File.GetLastWriteTime(proxyDllFile);
                DateTime proxyDllTemplateTime = System.IO.File.GetLastWriteTime(proxyDllTemplateFile);
                if (proxyDllTime < proxyDllTemplateTime)
                    createProxy = true;
            }

            if (createProxy)
            {
                // If neither the library nor the template exists, this read throws and the type
                // cannot be initialized.
                string returnedCodes = System.IO.File.ReadAllText(proxyDllTemplateFile);
                returnedCodes = returnedCodes.Replace("%SubassemblyClassName_Proxy%", "Kabelkanalformstein_zweizuegig_V2021");
                returnedCodes = returnedCodes.Replace("%XamlFileName_Proxy%", "ff3009a58cac469f85194748816305d3");
                returnedCodes = returnedCodes.Replace("%Version_Proxy%", "13.0.1361.0");
                string win_forms_dll = "System.Windows.Forms.dll";
                string cs_dll = "Microsoft.CSharp.dll";
                string default_dll = "System.dll";
                string[] assembliesReferenced = new string[] { win_forms_dll, cs_dll, default_dll };
                // The old library is removed first, so the compiler writes a fresh file and the
                // new write time is later than the template's.
                if (System.IO.File.Exists(proxyDllFile)) System.IO.File.Delete(proxyDllFile);
                CompileCodes(returnedCodes, assembliesReferenced, proxyDllFile);
            }

            // Runs whether or not a rebuild happened, so an existing library is loaded as it is.
            InitializeMethods(proxyDllFile);
        }

        private static void InitializeMethods(string dllFile)
        {
            // Any load or lookup failure is thrown on with its cause, so the type fails to initialize.
            try
            {
                Assembly assembly = Assembly.LoadFrom(dllFile);
                Type type = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Kabelkanalformstein_zweizuegig_V2021", throwOnError: true);
                // GetMethod returns null when no public method has this name; nothing here checks
                // for that.
                _DrawMethod = type.GetMethod("Draw");
                _GetLogicalNamesMethod = type.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = type.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = type.GetMethod("GetOutputParameters");
                // This single instance is the target of every wrapper call from every instance of
                // this class.
                _subassemblyProxy = Activator.CreateInstance(type);
            }
            catch (System.Exception ex)
            {
                throw new ApplicationException("Failed to load the proxy library!", ex);
            }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // GenerateExecutable set to false makes the output a library at the given path.
            System.CodeDom.Compiler.CompilerParameters parameters = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, includeDebugInformation: true);
            parameters.GenerateExecutable = false;

            using (Microsoft.CSharp.CSharpCodeProvider provider = new Microsoft.CSharp.CSharpCodeProvider())
            {
                System.CodeDom.Compiler.CompilerResults results = provider.CompileAssemblyFromSource(
                    parameters, sourceCodes);
                // Only errors stop the build; warnings alone still leave a usable library.
                if (results.Errors.HasErrors)
                {
                    throw new ApplicationException("Failed to compile assembly from source!" + results.Errors.ToString());
                }
            }
        }

        public void Draw()
        {
            // The method is called without arguments and its return value is discarded; an
            // exception thrown inside it arrives wrapped in a TargetInvocationException.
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
