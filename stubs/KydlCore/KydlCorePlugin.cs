// Replacement of the core library (KydlCore), written from the mod's calls: the core's BepInEx
// plug-in (id com.velvemex.KydlCore). Its Awake applies the core's Harmony patches - postfixes on
// ObjectDB.Awake and ZNetScene.Awake (the moment the game's prefabs exist: KyPrefabs' registration
// pass), prefixes on ZInput's button reads (KyPadMask) and a postfix on Skills.GetSkillDef
// (KySkills); its Update shows the key hints of the held item and samples the flight recorder.
using System;
using BepInEx;
using HarmonyLib;
using KydlCore.Common;
using KydlCore.Features.Diagnostics.Contracts;
using KydlCore.Ui;

namespace KydlCore
{
    [BepInPlugin(Guid, "KydlCore", Version)]
    public sealed class KydlCorePlugin : BaseUnityPlugin
    {
        public const string Guid = "com.velvemex.KydlCore";
        public const string Version = "1.0.0";

        private Harmony _harmony;

        private void Awake()
        {
            _harmony = new Harmony(Guid);
            Patch(typeof(ObjectDB), "Awake", Type.EmptyTypes, nameof(VanillaPostfix), false);
            Patch(typeof(ZNetScene), "Awake", Type.EmptyTypes, nameof(VanillaPostfix), false);
            foreach (string read in new[] { "GetButton", "GetButtonDown", "GetButtonUp" })
                Patch(typeof(ZInput), read, new[] { typeof(string) }, nameof(ButtonPrefix), true);
            Patch(typeof(Skills), "GetSkillDef", new[] { typeof(Skills.SkillType) }, nameof(SkillDefPostfix), false);
            Logger.LogInfo("KydlCore " + Version + " ready");
            // The game may have its prefabs already (the core loaded late).
            KyPrefabs.RunPass();
        }

        private void Update()
        {
            KyKeyHints.Update();
            FlightRecorder.Sample();
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchAll(Guid);
            UiKit.DestroyTracked();
        }

        private void Patch(Type type, string method, Type[] args, string patch, bool prefix)
        {
            var original = AccessTools.Method(type, method, args);
            if (original == null)
            {
                Logger.LogWarning("KydlCore: " + type.Name + "." + method + " not found - not patched");
                return;
            }
            var hm = new HarmonyMethod(typeof(KydlCorePlugin), patch);
            if (prefix) _harmony.Patch(original, prefix: hm);
            else _harmony.Patch(original, postfix: hm);
        }

        private static void VanillaPostfix() => KyPrefabs.RunPass();

        private static bool ButtonPrefix(string name, ref bool __result) => KyPadMask.ButtonPrefix(name, ref __result);

        private static void SkillDefPostfix(Skills.SkillType type, ref Skills.SkillDef __result) =>
            KySkills.GetSkillDefPostfix(type, ref __result);
    }
}
