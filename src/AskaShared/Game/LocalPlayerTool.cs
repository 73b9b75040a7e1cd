/*
 * Puts a named child GameObject, carrying the given component types, under the local player's
 * character when it spawns. Register saves its arguments in static fields and patches the game's
 * Character.Spawned with a postfix that passes each spawned character to AttachOnSpawn.
 * AttachOnSpawn ignores non-players and characters whose local authority mask is not 1. It records
 * a match as LocalCharacter and builds the child at most once per character.
 */
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace AskaShared.Game;

public static class LocalPlayerTool
{
    /// <summary>
    /// One flag for the whole class, so after the first exception all later failures are swallowed
    /// without logging for the rest of the session.
    /// </summary>
    private static bool _failureLogged;
    private static ManualLogSource? _log;
    private static string? _objectName;
    private static Vector3 _localPosition;
    private static System.Type[]? _components;

    /// <summary>
    /// Hands every character the game spawns to <see cref="AttachOnSpawn"/> with these arguments,
    /// through a postfix on the game's Character.Spawned.
    /// </summary>
    public static void Register(ManualLogSource log, string objectName, Vector3 localPosition, params System.Type[] components)
    {
        _log = log;
        _objectName = objectName;
        _localPosition = localPosition;
        _components = components;
        // The Harmony id is built from objectName, so mods that use different names patch under
        // separate ids.
        new Harmony(objectName + ".LocalPlayerTool").Patch(
            AccessTools.Method(typeof(SSSGame.Character), nameof(SSSGame.Character.Spawned)),
            postfix: new HarmonyMethod(typeof(LocalPlayerTool), nameof(AfterSpawned)));
    }

    private static void AfterSpawned(SSSGame.Character __instance)
        => AttachOnSpawn(__instance, _log!, _objectName!, _localPosition, _components!);

    public static SSSGame.Character? LocalCharacter { get; private set; }

    public static GameObject? AttachOnSpawn(SSSGame.Character character, ManualLogSource log, string objectName, Vector3 localPosition, params System.Type[] components)
    {
        try
        {
            if (character == null) return null;
            if (!character.IsPlayer() || character.GetLocalAuthorityMask() != 1) return null;

            // Set before the name check, so LocalCharacter is updated even when the attach then
            // throws.
            LocalCharacter = character;
            if (string.IsNullOrEmpty(objectName))
                throw new System.ArgumentException("objectName is required and must be unique to this mod.", nameof(objectName));

            var parent = character.gameObject.transform;
            // A child with this name already present means the tool is attached, so a repeated
            // Spawned on the same character returns null instead of adding a second copy.
            if (parent.Find(objectName) != null) return null;

            var attached = new GameObject(objectName);
            // With false the new object keeps its local transform values, so the next line places
            // it relative to the character rather than in world space.
            attached.transform.SetParent(parent, false);
            attached.transform.localPosition = localPosition;
            if (components != null)
            {
                foreach (var componentType in components)
                {
                    if (componentType != null)
                        attached.AddComponent(Il2CppType.From(componentType));
                }
            }

            log?.LogInfo($"{objectName} attached to local player '{character.gameObject.name}'.");
            return attached;
        }
        catch (System.Exception e)
        {
            if (!_failureLogged)
            {
                _failureLogged = true;
                log?.LogError($"{objectName}: attaching to the local player threw - this mod will do nothing this session, reported once rather than once per spawn: {e}");
            }
            return null;
        }
    }
}
