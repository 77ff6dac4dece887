/*
 * Plays a hoe-style build sound at a world position by calling Valheim's EffectList.Create through
 * reflection. The Create overload is resolved once, when the class is first used, trying three
 * signatures, and Play builds an argument array that fits whichever one was found. GetEffect looks
 * for the sound first on the Hoe item's build effect and then on the scene prefab "sfx_build_hoe".
 * It caches the first one it finds in _effect. Any exception thrown by Create is logged as a
 * warning and not rethrown.
 */
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Beeswax;

/// <summary>Play a Valheim EffectList at a position.</summary>
internal static class ApplySound
{
    private static EffectList _effect;

    /// <summary>Shared Valheim build SFX taken from the hoe.</summary>
    internal static void PlayAt(Vector3 position)
    {
        Play(GetEffect(), position);
    }

    internal static void Play(EffectList effect, Vector3 position)
    {
        // Returns silently when no effect was found or no Create overload exists, so callers need
        // no checks of their own.
        if (effect == null || CreateMethod == null) return;

        try
        {
            ParameterInfo[] parameters = CreateMethod.GetParameters();
            object[] args;
            // The array length must match the resolved overload: six values add ZDOID.None, five
            // pass a null parent transform, 1f and -1, and two pass only position and rotation.
            if (parameters.Length >= 6)
                args = new object[] { position, Quaternion.identity, null, 1f, -1, ZDOID.None };
            else if (parameters.Length >= 5)
                args = new object[] { position, Quaternion.identity, null, 1f, -1 };
            else
                args = new object[] { position, Quaternion.identity };

            CreateMethod.Invoke(effect, args);
        }
        catch (System.Exception ex)
        {
            BeeswaxPlugin.Log.LogWarning("Could not play effect: " + ex.Message);
        }
    }

    private static EffectList GetEffect()
    {
        // Only a found effect is cached; a null result is not stored, so later calls retry once
        // ObjectDB or ZNetScene exist.
        if (_effect != null) return _effect;

        // Hoe build effects.
        if (ObjectDB.instance != null)
        {
            GameObject hoeGo = ObjectDB.instance.GetItemPrefab("Hoe");
            var hoeItem = hoeGo != null ? hoeGo.GetComponent<ItemDrop>() : null;
            EffectList buildEffect = hoeItem?.m_itemData?.m_shared?.m_buildEffect;
            // An EffectList with no prefabs would play nothing, so that case falls through to the
            // scene prefab lookup.
            if (buildEffect != null && buildEffect.m_effectPrefabs.Length > 0)
            {
                _effect = buildEffect;
                return _effect;
            }
        }

        if (ZNetScene.instance == null) return null;

        GameObject prefab = ZNetScene.instance.GetPrefab("sfx_build_hoe");
        if (prefab == null)
        {
            BeeswaxPlugin.Log.LogWarning("Could not find beeswax apply sound (sfx_build_hoe).");
            return null;
        }

        // Wraps the bare prefab in a one-entry EffectList so Play treats both sources alike.
        _effect = new EffectList
        {
            m_effectPrefabs = new[]
            {
                new EffectList.EffectData { m_prefab = prefab }
            }
        };
        return _effect;
    }

    /// <summary>
    /// The first signature that matches wins; if none do, CreateMethod is null and Play does
    /// nothing.
    /// </summary>
    private static readonly MethodInfo CreateMethod =
        AccessTools.Method(typeof(EffectList), "Create", new[]
        {
            typeof(Vector3), typeof(Quaternion), typeof(Transform), typeof(float), typeof(int), typeof(ZDOID)
        })
        ?? AccessTools.Method(typeof(EffectList), "Create", new[]
        {
            typeof(Vector3), typeof(Quaternion), typeof(Transform), typeof(float), typeof(int)
        })
        ?? AccessTools.Method(typeof(EffectList), "Create", new[]
        {
            typeof(Vector3), typeof(Quaternion)
        });
}
