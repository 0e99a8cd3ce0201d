// Stand-in for the CAD host's proxy template: the subassembly fills in the three placeholders,
// compiles this source and forwards its four methods here. Each prints one line.
using System;

namespace Autodesk.SubassemblyComposer.CivilRuntime
{
    public class %SubassemblyClassName_Proxy%
    {
        public void Draw() { Print("Draw"); }

        public void GetLogicalNames() { Print("GetLogicalNames"); }

        public void GetInputParameters() { Print("GetInputParameters"); }

        public void GetOutputParameters() { Print("GetOutputParameters"); }

        private static void Print(string member)
        {
            Console.WriteLine(member + " %SubassemblyClassName_Proxy% %XamlFileName_Proxy% %Version_Proxy%");
        }
    }
}
