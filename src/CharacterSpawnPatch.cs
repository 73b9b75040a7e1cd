/*
 * Each spawned character is passed, in a Harmony postfix on Character.Spawned, to the shared
 * LocalPlayerTool helper along with the tool object name, a zero offset and the EasyKeyTool type
 * to attach.
 */
using HarmonyLib;
using SSSGame;
using SSSGame.UI;
using UnityEngine;

namespace AskaEasyKey;

/// Attaches the EasyKey tool to the local character when it spawns.
[HarmonyPatch(typeof(Character))]
public static class CharacterSpawnPatch
{
    private const string ToolObjectName = "EasyKey_Tool";

    [HarmonyPostfix]
    [HarmonyPatch(nameof(Character.Spawned))]
    public static void Spawned(Character __instance)
    {
        AskaShared.Game.LocalPlayerTool.AttachOnSpawn(
            __instance,
            Plugin.Log,
            ToolObjectName,
            Vector3.zero,
            typeof(EasyKeyTool));
    }
}
