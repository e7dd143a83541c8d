// Stand-in for HarmonyX's API (HarmonyLib): the two calls the mod makes that Lib.Harmony lacks,
// handed on to Lib.Harmony, which does the patching.
namespace HarmonyLib;

public static class HarmonyX
{
    extension(Harmony harmony)
    {
        /// <summary>A new instance with the id that applies the patches of one class.</summary>
        public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId)
        {
            var created = new Harmony(harmonyInstanceId);
            created.CreateClassProcessor(type).Patch();
            return created;
        }

        /// <summary>Takes back every patch this instance made.</summary>
        public void UnpatchSelf() => harmony.UnpatchAll(harmony.Id);
    }
}
