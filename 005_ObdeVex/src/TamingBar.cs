/*
 * Adds a taming progress bar beneath a creature's health bar on the enemy hud. The postfix on
 * EnemyHud.ShowHud finds that character's hud object through reflected private fields and attaches
 * one TamingBar component to it. On its first Update the component builds the bar by cloning the
 * hud's "Health" child. From then on, each frame it reads the time left from the creature's ZDO,
 * shows or hides the bar and, while the bar is visible, resets the hud's hover timer. Each static
 * flag lets a single diagnostic message through per session.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ObdeVex
{
    // Adds a taming progress bar to a creature's hud, built from a copy of its health bar.
    [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.ShowHud))]
    internal static class TamingBarPatch
    {
        /// <summary>
        /// Any of these lookups can come back null when a name doesn't match. Postfix checks the
        /// first two, and HoldHudOpen checks HoverTimerField.
        /// </summary>
        private static readonly FieldInfo HudsField =
            AccessTools.Field(typeof(EnemyHud), "m_huds");
        private static readonly FieldInfo GuiField =
            AccessTools.Field(AccessTools.Inner(typeof(EnemyHud), "HudData"), "m_gui");
        internal static readonly FieldInfo HoverTimerField =
            AccessTools.Field(AccessTools.Inner(typeof(EnemyHud), "HudData"), "m_hoverTimer");

        /// <summary>
        /// Shared by every Report call, so only the first message of any kind is logged, the
        /// success message included.
        /// </summary>
        private static bool s_reported;

        private static void Postfix(EnemyHud __instance, Character c)
        {
            if (c == null)
                return;
            if (HudsField == null || GuiField == null)
            {
                // Said once, because a silently missing bar reads as a working one.
                Report("cannot reach EnemyHud internals (m_huds=" + (HudsField != null)
                    + ", HudData.m_gui=" + (GuiField != null) + ") - no taming bar this session");
                return;
            }
            Tameable tameable = c.GetComponent<Tameable>();
            if (tameable == null)
                return;
            try
            {
                IDictionary huds = HudsField.GetValue(__instance) as IDictionary;
                // A character missing from the dictionary gives a null hudData. Reading an
                // instance field from null then throws, and the catch below logs it.
                object hudData = (huds == null || !huds.Contains(c)) ? null : huds[c];
                GameObject hud = GuiField.GetValue(hudData) as GameObject;
                if (hud == null)
                {
                    Report("no hud object for " + c.name + " - taming bar not added");
                    return;
                }
                // This component check means a repeated call for the same hud adds nothing.
                if (hud.GetComponent<TamingBar>() != null)
                    return;
                // Bind runs right after AddComponent, and Update only begins on a later frame, so
                // Build always sees the bound creature.
                hud.AddComponent<TamingBar>().Bind(tameable, hudData);
                Report("taming bar attached to " + c.name + "'s hud");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("could not add the taming bar, health bar is unaffected: " + e);
            }
        }

        private static void Report(string message)
        {
            if (s_reported)
                return;
            s_reported = true;
            Plugin.Log.LogInfo(message);
        }
    }

    internal class TamingBar : MonoBehaviour
    {
        /// <summary>
        /// Gap is the vertical spacing, in hud units, between the health bar and the cloned bar.
        /// </summary>
        private static readonly Color Yellow = new Color(0.95f, 0.82f, 0.25f, 1f);
        private const float Gap = 2f;

        /// <summary>
        /// s_said covers every Say call, so only the first layout report or build failure is
        /// logged.
        /// </summary>
        private static bool s_said;
        private static bool s_saidProgress;

        private Tameable _tameable;
        private GuiBar _bar;
        private GameObject _root;

        /// <summary>
        /// Set at the start of Build, so a failed build is never retried. Update then finds _root
        /// or _bar null and returns.
        /// </summary>
        private bool _built;

        // The hud's HudData entry, whose hover timer is held at zero while the bar is shown.
        private object _hudData;

        private static void Say(string message)
        {
            if (s_said)
                return;
            s_said = true;
            Plugin.Log.LogInfo(message);
        }

        internal void Bind(Tameable tameable, object hudData)
        {
            _tameable = tameable;
            _hudData = hudData;
        }

        // Keeps the hud from timing out while the taming bar is visible.
        private void HoldHudOpen()
        {
            if (_hudData == null || TamingBarPatch.HoverTimerField == null)
                return;
            // Written on every frame the bar is visible. Once the bar hides, the hud times out as
            // usual.
            TamingBarPatch.HoverTimerField.SetValue(_hudData, 0f);
        }

        private void Build()
        {
            _built = true;
            // Transform.Find matches a direct child by name, so only a top-level "Health" child is
            // found.
            RectTransform source = transform.Find("Health") as RectTransform;
            if (source == null)
            {
                Say("hud has no 'Health' child - EnemyHud layout changed, no taming bar");
                return;
            }
            // The clone shares the parent with the health bar and keeps its anchors, so only
            // anchoredPosition needs moving below.
            _root = Instantiate(source.gameObject, source.parent);
            _root.name = "LanrorioTaming";
            RectTransform bar = _root.transform as RectTransform;
            if (bar == null)
                return;

            Transform fast = bar.Find("health_fast");
            Transform friendly = bar.Find("health_fast_friendly");
            // health_fast is preferred over health_fast_friendly. The one not kept, the slow bar
            // and the text are destroyed, which leaves a single fill bar.
            Transform keeper = PickBar(fast) ?? PickBar(friendly);
            _bar = keeper == null ? null : keeper.GetComponent<GuiBar>();
            if (_bar == null)
            {
                Say("cloned hud has no usable GuiBar - no taming bar");
                Destroy(_root);
                return;
            }

            // The kept bar may be switched off in the hud (one variant shows per creature type),
            // so it is forced on.
            keeper.gameObject.SetActive(true);
            Strip(bar, "health_slow");
            Strip(bar, "HealthText");
            if (fast != null && fast != keeper)
                Destroy(fast.gameObject);
            if (friendly != null && friendly != keeper)
                Destroy(friendly.gameObject);

            float healthHeight = source.rect.height;
            float keeperHeight = fast is RectTransform r ? r.rect.height : 0f;
            // Example: Health height 8 and health_fast height 6 give below 8 and a drop of 10, so
            // a health bar at (0,-20) puts the taming bar at (0,-30). Zero heights fall back to
            // 10, for a drop of 12.
            float below = Mathf.Max(healthHeight, keeperHeight);
            if (below <= 0f)
                below = 10f;
            bar.anchoredPosition = source.anchoredPosition - new Vector2(0f, below + Gap);

            // The first layout goes to the log, since a wrong one shows as an invisible bar
            // rather than a crash.
            var sb = new System.Text.StringBuilder();
            sb.Append("taming bar built: Health rect=" + source.rect.size
                + " anchored=" + source.anchoredPosition + " drop=" + (below + Gap)
                + " -> taming anchored=" + bar.anchoredPosition + "\n");
            sb.Append("  hud root children: ");
            for (int i = 0; i < transform.childCount; i++)
                sb.Append(transform.GetChild(i).name + " ");
            sb.Append("\n  taming bar contents:\n");
            // Destroy takes effect at the end of the frame, so children stripped above still
            // appear in this listing.
            foreach (RectTransform rt in _root.GetComponentsInChildren<RectTransform>(true))
                sb.Append("    " + rt.name + " size=" + rt.rect.size + " pos=" + rt.anchoredPosition
                    + " active=" + rt.gameObject.activeSelf
                    + " img=" + (rt.GetComponent<Image>() != null) + "\n");
            Say(sb.ToString());

            // A maximum of 1 lets Progress map straight onto the bar. The bar stays hidden until
            // Update finds a running timer.
            _bar.SetMaxValue(1f);
            _bar.SetColor(Yellow);
            _root.SetActive(false);
        }

        private static Transform PickBar(Transform t)
        {
            // Returns the transform only when it carries a GuiBar, which lets the ?? above fall
            // through to the other candidate.
            return (t != null && t.GetComponent<GuiBar>() != null) ? t : null;
        }

        private static void Strip(Transform parent, string childName)
        {
            Transform t = parent.Find(childName);
            if (t != null)
                Destroy(t.gameObject);
        }

        private void Update()
        {
            if (!_built)
                Build();
            if (_root == null || _bar == null)
                return;
            float progress = Progress();
            // SetActive is only called when the visibility actually changes.
            if (progress < 0f)
            {
                if (_root.activeSelf)
                    _root.SetActive(false);
                return;
            }
            if (!_root.activeSelf)
                _root.SetActive(true);
            _bar.SetValue(progress);
            HoldHudOpen();
        }

        // -1 hides the bar: the animal is gone or tamed, has no ZDO, or no timer is running.
        private float Progress()
        {
            // The Unity null check also catches a creature that has been destroyed.
            if (_tameable == null || _tameable.IsTamed())
                return -1f;
            ZNetView view = _tameable.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // Requiring a positive taming time keeps the division below from dividing by zero.
            if (zdo == null || _tameable.m_tamingTime <= 0f)
                return -1f;
            float left = zdo.GetFloat(ZDOVars.s_tameTimeLeft, _tameable.m_tamingTime);
            if (left >= _tameable.m_tamingTime)
                return -1f; // not being raised - nothing to show
            // Example: taming time 1800 with 450 left gives 1 - 0.25 = 0.75. A negative time left
            // would exceed 1, and Clamp01 caps it.
            float progress = Mathf.Clamp01(1f - left / _tameable.m_tamingTime);
            // Logs the first progress value computed across all bars in the session.
            if (!s_saidProgress)
            {
                s_saidProgress = true;
                Plugin.Log.LogInfo("taming bar for " + _tameable.name + ": timeLeft=" + left
                    + " of " + _tameable.m_tamingTime + " -> " + progress.ToString("P0"));
            }
            return progress;
        }
    }
}
