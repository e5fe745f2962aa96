using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace NorlaZa.Borne.Tests;

/// <summary>
/// App (the WPF Application of the kiosk) holds App.Config, which the services read. Its base
/// class lives in PresentationFramework, which this test host has no runtime for: when it is asked
/// for, an empty System.Windows.Application is made in its place so App's statics can be reached.
/// Nothing of WPF itself runs.
/// </summary>
internal static class WpfShim
{
    [ModuleInitializer]
    internal static void Install() =>
        AssemblyLoadContext.Default.Resolving += (_, name) =>
        {
            if (name.Name != "PresentationFramework") return null;
            var asm = new PersistedAssemblyBuilder(new AssemblyName(name.Name) { Version = name.Version }, typeof(object).Assembly);
            var type = asm.DefineDynamicModule(name.Name).DefineType("System.Windows.Application", TypeAttributes.Public | TypeAttributes.Class);
            type.DefineDefaultConstructor(MethodAttributes.Public);
            type.CreateType();
            var image = new MemoryStream();
            asm.Save(image);
            image.Position = 0;
            return AssemblyLoadContext.Default.LoadFromStream(image);
        };
}
