// Stand-in for the CAD host program, which is not rebuilt here: it loads the subassembly's DLL by
// reflection, creates the subassembly and calls the named members in order. It catches nothing.
// Arguments: the path of the subassembly's DLL, then the names of the members to call.
using System;
using System.Reflection;

class Host
{
    static void Main(string[] args)
    {
        Type type = Assembly.LoadFrom(args[0]).GetType("Subassembly.Kabelkanalformstein_zweizuegig_V2021", true);
        object subassembly = Activator.CreateInstance(type);
        for (int i = 1; i < args.Length; i++)
            type.GetMethod(args[i]).Invoke(subassembly, null);
    }
}
