using System.Reflection;
using System.Runtime.CompilerServices;

namespace NorlaZa.Borne.Tests;

/// <summary>
/// The camera code asks WinRT for the devices (Detect, NikonProbe); WinRT needs Windows' COM, which
/// this test host lacks, so the code's own catch logs the failure, as on a kiosk without WinRT. But
/// WinRT's module object, whose constructor failed there, would then crash the host from the
/// finalizer thread. It is set up here, never constructed, so nothing is left to finalize.
/// </summary>
internal static class WinRtShim
{
    [ModuleInitializer]
    internal static void Install()
    {
        var type = typeof(WinRT.IObjectReference).Assembly.GetType("WinRT.WinRTModule", throwOnError: true)!;
        var field = type.GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static)!;
        var module = RuntimeHelpers.GetUninitializedObject(type);
        GC.SuppressFinalize(module);
        field.SetValue(null, module);
    }
}
