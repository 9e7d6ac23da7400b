// Stand-in tool, not part of the product: builds the updater server's configuration assembly
// HP.SSF.Config.dll from XML files. Each file X.xml becomes the manifest resource
// "HP.SupportAssistant.X", a .resources holding one entry of that name whose data is the XML.
// Usage: ConfigBuilder <output folder> <xml files...>
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Resources;

class ConfigBuilder
{
    static int Main(string[] args)
    {
        AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("HP.SSF.Config"), AssemblyBuilderAccess.Save, args[0]);
        ModuleBuilder module = assembly.DefineDynamicModule("HP.SSF.Config", "HP.SSF.Config.dll");
        for (int i = 1; i < args.Length; i++)
        {
            string name = "HP.SupportAssistant." + Path.GetFileNameWithoutExtension(args[i]);
            var resources = new MemoryStream();
            var writer = new ResourceWriter(resources);
            writer.AddResourceData(name, "xml", File.ReadAllBytes(args[i]));
            writer.Generate();
            module.DefineManifestResource(name, new MemoryStream(resources.ToArray()), ResourceAttributes.Public);
        }
        assembly.Save("HP.SSF.Config.dll");
        return 0;
    }
}
