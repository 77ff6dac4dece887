/*
 * Adds a "scrape beeswax" row to the combat key-hint panel, shown while Waterproofing reports the
 * local player holding a knife and the hovered piece's WearNTear as sealed. On each
 * KeyHints.UpdateHints, a postfix first removes children carrying the legacy name. It then lazily
 * builds one keyboard row and one gamepad row by cloning the primary-attack row and inserting a
 * copy of the Block key box plus a "+" label before the attack key. Last, it toggles those rows by
 * ShouldShow and the active input device. The cached rows and per-device failure ids are static
 * state shared across calls, so a failed build is not retried every update against the same source
 * row.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace Beeswax;

internal static class ScrapeKeyHints
{
    /// <summary>
    /// Distinct names per device let CreateComposedTip find and replace a stale copy under the same
    /// parent, and let the Block-row searches skip the row being built.
    /// </summary>
    private const string TipObjectNameKb = "BeeswaxScrapeHintKB";
    private const string TipObjectNameGp = "BeeswaxScrapeHintGP";
    /// <summary>
    /// Any child with exactly this name under the dodge or attack rows' parents is destroyed on
    /// every update, unless it is one of the cached rows.
    /// </summary>
    private const string LegacyTipObjectName = "BeeswaxScrapeHint";

    /// <summary>
    /// Unity's overloaded == reports destroyed objects as null, so when the hint UI is torn down
    /// these fields read as missing and EnsureTips builds fresh rows.
    /// </summary>
    private static GameObject _tipKb;
    private static GameObject _tipGp;
    /// <summary>
    /// Instance id of the attack row whose last build failed, where 0 means no recorded failure.
    /// While that same row object persists it is skipped; a replacement row with a different id
    /// gets a new attempt.
    /// </summary>
    private static int _failedKbId;
    private static int _failedGpId;
    /// <summary>
    /// Static flags, so each device's lookup warning is logged at most once for the life of the
    /// process.
    /// </summary>
    private static bool _loggedKbFailure;
    private static bool _loggedGpFailure;

    private static bool ShouldShow(KeyHints keyHints)
    {
        // The tip is only considered while the game's combat hints group is active in the
        // hierarchy; any null along the chain below hides it.
        if (keyHints == null || keyHints.m_combatHints == null || !keyHints.m_combatHints.activeInHierarchy)
        {
            return false;
        }

        Player player = Player.m_localPlayer;
        if (player == null || !Waterproofing.IsHoldingKnife(player))
        {
            return false;
        }

        GameObject hover = player.GetHoverObject();
        if (hover == null)
        {
            return false;
        }

        // GetComponentInParent searches the hovered object and its ancestors, so hovering a child
        // collider of a piece still reaches the piece's WearNTear. When none exists, null is
        // passed to IsSealed.
        return Waterproofing.IsSealed(hover.GetComponentInParent<WearNTear>());
    }

    private static void EnsureTips(KeyHints keyHints)
    {
        if (keyHints == null)
        {
            return;
        }

        // Drops references to destroyed rows so only the null state remains.
        if (!IsAlive(_tipKb))
        {
            _tipKb = null;
        }

        if (!IsAlive(_tipGp))
        {
            _tipGp = null;
        }

        if (_tipKb == null && keyHints.m_primaryAttackKB != null)
        {
            int id = keyHints.m_primaryAttackKB.GetInstanceID();
            // Example: if building from the attack row with id 1234 failed, _failedKbId holds 1234
            // and later updates skip that row. Once the panel has a new row with another id, the
            // build is tried again.
            if (id != _failedKbId)
            {
                _tipKb = CreateComposedTip(keyHints.m_primaryAttackKB, TipObjectNameKb, false);
                if (_tipKb == null)
                {
                    _failedKbId = id;
                }
                else
                {
                    _failedKbId = 0;
                }
            }
        }

        if (_tipGp == null && keyHints.m_primaryAttackGP != null)
        {
            int id = keyHints.m_primaryAttackGP.GetInstanceID();
            if (id != _failedGpId)
            {
                _tipGp = CreateComposedTip(keyHints.m_primaryAttackGP, TipObjectNameGp, true);
                if (_tipGp == null)
                {
                    _failedGpId = id;
                    return;
                }

                _failedGpId = 0;
            }
        }
    }

    /// <summary>
    /// Steps run in this order: find the Block row (by name, then by label text), take both rows'
    /// key boxes, clone the attack row, retitle the clone, then insert a copied block key and a "+"
    /// at the attack key's index. Example: if the attack box sits at index 1, the block key goes to
    /// 1 and the "+" to 2, which pushes the attack box to 3, giving Block, +, Attack.
    /// </summary>
    private static GameObject CreateComposedTip(GameObject attackTip, string name, bool gamepad)
    {
        if (attackTip == null || attackTip.transform.parent == null)
        {
            return null;
        }

        Transform parent = attackTip.transform.parent;
        Transform existing = parent.Find(name);
        // A leftover row with this name is destroyed unless it is cached. Destroy is deferred to
        // the end of the frame, which is why both searches below also exclude this name, so the
        // doomed object is never picked as the Block row.
        if (existing != null && existing.gameObject != _tipKb && existing.gameObject != _tipGp)
        {
            UnityEngine.Object.Destroy(existing.gameObject);
        }

        GameObject blockTip = FindSiblingTip(parent, "Block", name);
        if (blockTip == null)
        {
            blockTip = FindBlockTipByLabel(parent, name);
        }

        GameObject blockBox = FindKeyBox(blockTip);
        GameObject attackBox = FindKeyBox(attackTip);
        // Nothing has been instantiated yet, so returning null here leaves no debris, and the
        // caller records the attack row's id as failed.
        if (blockBox == null || attackBox == null)
        {
            LogLookupFailureOnce(gamepad, blockTip != null, blockBox != null, attackBox != null);
            return null;
        }

        // Cloning the attack row keeps its layout, text style and attack key box, so only the
        // title and the block part need changing.
        GameObject tip = UnityEngine.Object.Instantiate(attackTip, parent, false);
        tip.name = name;
        // Placed last among its siblings, so it follows the game's own hints in the parent's
        // order.
        tip.transform.SetAsLastSibling();

        TextMeshProUGUI title = FindTitleLabel(tip);
        if (title != null && Localization.instance != null)
        {
            Localization.instance.RemoveTextFromCache(title);
            title.text = Localization.instance.Localize(LocalizationSetup.ScrapeLabel);
        }

        // The insertion index must come from the clone's own children, so the key box is looked up
        // again on the clone. On failure the half-built clone is destroyed.
        GameObject attackTipBox = FindKeyBox(tip);
        if (attackTipBox == null)
        {
            UnityEngine.Object.Destroy(tip);
            LogLookupFailureOnce(gamepad, blockTip != null, blockBox != null, false);
            return null;
        }

        int keySlot = attackTipBox.transform.GetSiblingIndex();
        GameObject blockKey = UnityEngine.Object.Instantiate(blockBox, tip.transform, false);
        blockKey.name = "BlockKey";
        // The copied box is activated explicitly, so it shows even if the source Block row or its
        // box was inactive when it was copied.
        blockKey.SetActive(true);
        blockKey.transform.SetSiblingIndex(keySlot);

        GameObject plus = CreatePlusLabel(title, tip.transform);
        if (plus != null)
        {
            plus.transform.SetSiblingIndex(keySlot + 1);
        }

        // Starts hidden; only the postfix's visibility toggle shows it.
        tip.SetActive(false);
        return tip;
    }

    private static void LogLookupFailureOnce(bool gamepad, bool blockTip, bool blockBox, bool attackBox)
    {
        if (gamepad)
        {
            if (_loggedGpFailure)
            {
                return;
            }

            _loggedGpFailure = true;
        }
        else
        {
            if (_loggedKbFailure)
            {
                return;
            }

            _loggedKbFailure = true;
        }

        BeeswaxPlugin.Log.LogWarning(
            $"Could not find Block/Attack key boxes for scrape tip (blockTip={blockTip}, block={blockBox}, attack={attackBox}, gamepad={gamepad}).");
    }

    /// <summary>
    /// Clones the title label's object, so the "+" shares its font, size and colour.
    /// GetComponentInChildren also checks the clone itself, which carries the copied
    /// TextMeshProUGUI.
    /// </summary>
    private static GameObject CreatePlusLabel(TextMeshProUGUI styleSource, Transform parent)
    {
        if (styleSource == null)
        {
            return null;
        }

        GameObject plus = UnityEngine.Object.Instantiate(styleSource.gameObject, parent, false);
        plus.name = "Plus";
        TextMeshProUGUI label = plus.GetComponentInChildren<TextMeshProUGUI>(true);
        if (label == null)
        {
            UnityEngine.Object.Destroy(plus);
            return null;
        }

        if (Localization.instance != null)
        {
            Localization.instance.RemoveTextFromCache(label);
        }

        label.text = "+";
        return plus;
    }

    /// <summary>
    /// Returns the first direct child whose name contains nameContains, ignoring case, and skips
    /// excludeName and any name containing "Beeswax". Example: for children "Attack", "BlockKB" and
    /// "BeeswaxScrapeHintKB" searched for "Block", it returns "BlockKB".
    /// </summary>
    private static GameObject FindSiblingTip(Transform parent, string nameContains, string excludeName)
    {
        if (parent == null)
        {
            return null;
        }

        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child == null || child.name == excludeName)
            {
                continue;
            }

            if (child.name.IndexOf(nameContains, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (child.name.IndexOf("Beeswax", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }

                return child.gameObject;
            }
        }

        return null;
    }

    /// <summary>
    /// Fallback used when no child is named like Block: it matches on visible text in the current
    /// language instead. If Localize returns an empty string or one still starting with '$', the
    /// English word "Block" is used.
    /// </summary>
    private static GameObject FindBlockTipByLabel(Transform parent, string excludeName)
    {
        if (parent == null || Localization.instance == null)
        {
            return null;
        }

        string blockLabel = Localization.instance.Localize("$settings_block");
        if (string.IsNullOrEmpty(blockLabel) || blockLabel.StartsWith("$"))
        {
            blockLabel = "Block";
        }

        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child == null || child.name == excludeName)
            {
                continue;
            }

            // Rows named for attack, dodge or bow are ruled out by name before any text is
            // checked. The first remaining child with a label containing the block word wins.
            if (child.name.IndexOf("Attack", StringComparison.OrdinalIgnoreCase) >= 0
                || child.name.IndexOf("Dodge", StringComparison.OrdinalIgnoreCase) >= 0
                || child.name.IndexOf("Bow", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                continue;
            }

            if (child.name.IndexOf("Beeswax", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                continue;
            }

            // includeInactive is true, so labels inside hidden rows still count.
            TextMeshProUGUI[] labels = child.GetComponentsInChildren<TextMeshProUGUI>(true);
            for (int t = 0; t < labels.Length; t++)
            {
                TextMeshProUGUI label = labels[t];
                if (label == null || string.IsNullOrEmpty(label.text))
                {
                    continue;
                }

                if (label.text.IndexOf(blockLabel, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return child.gameObject;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// A label on the row itself wins. Otherwise the first TextMeshProUGUI found in hierarchy order
    /// is used, inactive ones included; the result is null when the row has none.
    /// </summary>
    private static TextMeshProUGUI FindTitleLabel(GameObject tipRow)
    {
        if (tipRow == null)
        {
            return null;
        }

        TextMeshProUGUI direct = tipRow.GetComponent<TextMeshProUGUI>();
        if (direct != null)
        {
            return direct;
        }

        TextMeshProUGUI[] children = tipRow.GetComponentsInChildren<TextMeshProUGUI>(true);
        return children.Length > 0 ? children[0] : null;
    }

    /// <summary>
    /// Three passes, and the first hit wins. Pass one takes any direct child outside the title's
    /// branch. Pass two looks inside that branch for a child that neither is nor contains the
    /// title. Pass three takes a descendant outside the title whose name contains key, input,
    /// glyph, bind, button or icon, lifted to its direct child of the row. Example: children
    /// [Label, KeyBox] give KeyBox in pass one, while a single container holding [Text, Key] gives
    /// Key in pass two.
    /// </summary>
    private static GameObject FindKeyBox(GameObject tipRow)
    {
        if (tipRow == null)
        {
            return null;
        }

        TextMeshProUGUI label = FindTitleLabel(tipRow);
        // When the title sits on the row itself, GetDirectChildBranch yields null, and pass one
        // returns the first child.
        Transform labelBranch = GetDirectChildBranch(tipRow.transform, label != null ? label.transform : null);

        for (int i = 0; i < tipRow.transform.childCount; i++)
        {
            Transform child = tipRow.transform.GetChild(i);
            if (labelBranch != null && child == labelBranch)
            {
                continue;
            }

            return child.gameObject;
        }

        if (labelBranch != null)
        {
            for (int i = 0; i < labelBranch.childCount; i++)
            {
                Transform child = labelBranch.GetChild(i);
                if (label != null && (child == label.transform || label.transform.IsChildOf(child)))
                {
                    continue;
                }

                return child.gameObject;
            }
        }

        Transform[] descendants = tipRow.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < descendants.Length; i++)
        {
            Transform child = descendants[i];
            if (child == tipRow.transform || child == labelBranch)
            {
                continue;
            }

            if (label != null && (child == label.transform || child.IsChildOf(label.transform)))
            {
                continue;
            }

            string childName = child.name;
            if (childName.IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0
                || childName.IndexOf("input", StringComparison.OrdinalIgnoreCase) >= 0
                || childName.IndexOf("glyph", StringComparison.OrdinalIgnoreCase) >= 0
                || childName.IndexOf("bind", StringComparison.OrdinalIgnoreCase) >= 0
                || childName.IndexOf("button", StringComparison.OrdinalIgnoreCase) >= 0
                || childName.IndexOf("icon", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Transform container = GetDirectChildBranch(tipRow.transform, child);
                if (container != null)
                {
                    return container.gameObject;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Walks up from descendant to the ancestor whose parent is root, which is root's direct child
    /// containing it. It returns null when descendant is not below root or is root itself, because
    /// the walk then runs to the top of the hierarchy.
    /// </summary>
    private static Transform GetDirectChildBranch(Transform root, Transform descendant)
    {
        if (root == null || descendant == null)
        {
            return null;
        }

        Transform current = descendant;
        while (current.parent != null && current.parent != root)
        {
            current = current.parent;
        }

        return current.parent == root ? current : null;
    }

    private static void SetTipActive(GameObject tip, bool active)
    {
        // SetActive is only called on a real change, since this runs on every hint update.
        if (tip != null && tip.activeSelf != active)
        {
            tip.SetActive(active);
        }
    }

    private static void CleanupLegacyTips(KeyHints keyHints)
    {
        if (keyHints == null)
        {
            return;
        }

        if (keyHints.m_dodgeKey != null)
        {
            DestroyNamedChild(keyHints.m_dodgeKey.transform.parent, LegacyTipObjectName);
        }

        if (keyHints.m_primaryAttackKB != null)
        {
            DestroyNamedChild(keyHints.m_primaryAttackKB.transform.parent, LegacyTipObjectName);
        }

        if (keyHints.m_primaryAttackGP != null)
        {
            DestroyNamedChild(keyHints.m_primaryAttackGP.transform.parent, LegacyTipObjectName);
        }
    }

    private static void DestroyNamedChild(Transform parent, string name)
    {
        if (parent == null)
        {
            return;
        }

        Transform child = parent.Find(name);
        if (child == null)
        {
            return;
        }

        // Cached rows are spared, so cleanup never deletes what EnsureTips built.
        if (child.gameObject == _tipKb || child.gameObject == _tipGp)
        {
            return;
        }

        UnityEngine.Object.Destroy(child.gameObject);
    }

    private static bool IsAlive(GameObject obj)
    {
        // Relies on UnityEngine.Object's overloaded !=, which treats destroyed objects as null.
        return obj != null;
    }

    [HarmonyPatch(typeof(KeyHints), "UpdateHints")]
    private static class UpdateHintsPatch
    {
        private static void Postfix(KeyHints __instance)
        {
            // Cleanup and creation run before the visibility check, so on the first call the rows
            // already exist or their failure is recorded.
            CleanupLegacyTips(__instance);
            EnsureTips(__instance);

            if (_tipKb == null && _tipGp == null)
            {
                return;
            }

            bool show = ShouldShow(__instance);
            // At most one row is visible: keyboard when no gamepad is active, gamepad otherwise.
            // Both are hidden whenever show is false.
            bool gamepadActive = ZInput.IsGamepadActive();
            bool showKb = show && !gamepadActive && _tipKb != null;
            bool showGp = show && gamepadActive && _tipGp != null;

            SetTipActive(_tipKb, showKb);
            SetTipActive(_tipGp, showGp);
        }
    }
}
