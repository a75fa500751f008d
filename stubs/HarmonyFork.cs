// Stand-in for the mod loader's fork of Harmony: its six-argument Patch, handed on to Lib.Harmony's five-argument one.
// The last argument, an IL manipulator, has no counterpart there.
using System.Reflection;

namespace HarmonyLib
{
public static class HarmonyForkExtensions
{
    public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix, HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator) => harmony.Patch(original, prefix, postfix, transpiler, finalizer);
}
}
