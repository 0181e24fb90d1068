/*
 * Marks a picker button with a priority level: a coloured four-strip frame, a corner badge holding
 * a letter, and a reason appended to the button's tooltip body. Initialize must run first, because
 * it builds the hidden overlay that Paint later shows, recolours or hides. Paint also records the
 * tooltip's prior state so RestoreTooltip can undo only what this component added. NeedsRefresh
 * reports when other code has replaced that text, and Restore or OnDestroy removes both the
 * overlay and the tooltip change.
 */
using System;
using System.Collections.Generic;
using HG;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace BeginnerBuilds;

public sealed class NativePickerMark : MonoBehaviour {
    /// <summary>
    /// Indexed by level, so levels 1 to 4 select these tints; entry 0 is clear because level 0
    /// hides the overlay.
    /// </summary>
    private static readonly Color[] Colors = {
        Color.clear,
        new Color(0.56f, 0.63f, 0.72f),
        new Color(0.43f, 0.80f, 0.53f),
        new Color(0.36f, 0.82f, 0.95f),
        new Color(1.00f, 0.79f, 0.30f)
    };
    internal MPButton Button;
    private GameObject root;
    private readonly List<Image> borders = new List<Image>();
    private TextMeshProUGUI badge;
    private TooltipProvider tooltip;
    private bool createdTooltip;
    private bool originalEnabled;
    private string originalBody;
    private string lastBody;
    private string lastAddition;
    private string createdTitle;
    private string createdToken;
    /// <summary>
    /// True while the overlay is shown but the tooltip is gone, disabled, or holds a body other
    /// than the one Paint last wrote, so a caller knows to paint again.
    /// </summary>
    internal bool NeedsRefresh =>
        root && root.activeSelf && (!tooltip || !tooltip.enabled || tooltip.overrideBodyText != lastBody);

    internal void Initialize(MPButton button) {
        Button = button;
        // The badge borrows its font from the button's own text, or failing that from the first
        // text under the enclosing PickupPickerPanel.
        TextMeshProUGUI source = button.GetComponentInChildren<TextMeshProUGUI>();
        if (!source) {
            source = GetComponentInParent<PickupPickerPanel>().GetComponentInChildren<TextMeshProUGUI>();
        }

        root = new GameObject("BeginnerBuilds_Priority", typeof(RectTransform));
        root.transform.SetParent(button.transform, false);
        RectTransform rootRect = (RectTransform)root.transform;
        rootRect.anchorMin = Vector2.zero;
        rootRect.anchorMax = Vector2.one;
        rootRect.offsetMin = rootRect.offsetMax = Vector2.zero;
        // Ignoring layout keeps a layout group on the button from moving the overlay, and the
        // non-blocking CanvasGroup lets clicks pass through to the button.
        root.AddComponent<LayoutElement>().ignoreLayout = true;
        CanvasGroup group = root.AddComponent<CanvasGroup>();
        group.interactable = false;
        group.blocksRaycasts = false;
        // Indices 0 and 1 are the bottom and top strips (anchor y equals index); 2 and 3 are the
        // left and right strips (anchor x equals index minus 2). For index 1, pivot y 1 and offset
        // -2 put the top strip 2 units below the top edge; each strip is 2 thick and 4 shorter
        // than the side.
        for (int index = 0; index < 4; ++index) {
            GameObject border = new GameObject("PriorityBorder", typeof(RectTransform));
            border.transform.SetParent(rootRect, false);
            RectTransform rect = (RectTransform)border.transform;
            if (index < 2) {
                rect.anchorMin = new Vector2(0f, index);
                rect.anchorMax = new Vector2(1f, index);
                rect.pivot = new Vector2(0.5f, index);
                rect.sizeDelta = new Vector2(-4f, 2f);
                rect.anchoredPosition = new Vector2(0f, index == 0 ? 2f : -2f);
            } else {
                rect.anchorMin = new Vector2(index - 2, 0f);
                rect.anchorMax = new Vector2(index - 2, 1f);
                rect.pivot = new Vector2(index - 2, 0.5f);
                rect.sizeDelta = new Vector2(2f, -4f);
                rect.anchoredPosition = new Vector2(index == 2 ? 2f : -2f, 0f);
            }
            Image image = border.AddComponent<Image>();
            image.raycastTarget = false;
            borders.Add(image);
        }
        // A 19 by 17 dark tile pinned 3 units in from the top-left corner.
        GameObject tile = new GameObject("PriorityBadge", typeof(RectTransform));
        tile.transform.SetParent(rootRect, false);
        RectTransform tileRect = (RectTransform)tile.transform;
        tileRect.anchorMin = tileRect.anchorMax = new Vector2(0f, 1f);
        tileRect.pivot = new Vector2(0f, 1f);
        tileRect.anchoredPosition = new Vector2(3f, -3f);
        tileRect.sizeDelta = new Vector2(19f, 17f);
        Image tileImage = tile.AddComponent<Image>();
        tileImage.color = new Color(0.025f, 0.030f, 0.035f, 0.88f);
        tileImage.raycastTarget = false;
        GameObject textObject = new GameObject("Level", typeof(RectTransform));
        textObject.transform.SetParent(tileRect, false);
        RectTransform textRect = (RectTransform)textObject.transform;
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = textRect.offsetMax = Vector2.zero;
        badge = textObject.AddComponent<HGTextMeshProUGUI>();
        if (source) {
            badge.font = source.font;
            badge.fontSharedMaterial = source.fontSharedMaterial;
        }
        if (!badge.font) {
            badge.font = TMP_Settings.defaultFontAsset;
        }
        badge.fontSize = 13f;
        badge.fontStyle = FontStyles.Bold;
        badge.alignment = TextAlignmentOptions.Center;
        badge.raycastTarget = false;
        badge.enableWordWrapping = false;
        // Stays hidden until Paint receives a positive level.
        root.SetActive(false);
    }

    internal void Paint(int level, PickupDef pickup, string reason) {
        root.SetActive(level > 0);
        if (level > 0) {
            foreach (Image border in borders) {
                border.color = Colors[level];
            }
            // Level 3, for example, shows "A" in the third tint.
            badge.text = new[] { "", "C", "B", "A", "S" }[level];
            badge.color = Colors[level];
        }
        if (level <= 0) {
            RestoreTooltip();
            return;
        }
        // With no remembered tooltip, reuse the button's provider or add one whose tokens come
        // from the item description, else the equipment description, else the pickup token; those
        // tokens are kept to tell later whether the added provider was left untouched.
        if (!tooltip) {
            tooltip = Button.GetComponent<TooltipProvider>();
            if (!tooltip) {
                tooltip = Button.gameObject.AddComponent<TooltipProvider>();
                createdTooltip = true;
                ItemDef item = pickup == null ? null : ItemCatalog.GetItemDef(pickup.itemIndex);
                EquipmentDef equipment = pickup == null ? null : EquipmentCatalog.GetEquipmentDef(pickup.equipmentIndex);
                tooltip.titleToken = pickup?.nameToken;
                tooltip.bodyToken = item ? item.descriptionToken : equipment ? equipment.descriptionToken : pickup?.pickupToken;
                createdTitle = tooltip.titleToken;
                createdToken = tooltip.bodyToken;
            }
            originalBody = tooltip.overrideBodyText;
            originalEnabled = tooltip.enabled;
        } else if (lastBody != null && tooltip.overrideBodyText != lastBody) {
            originalBody = TooltipText.RemoveOwned(tooltip.overrideBodyText, lastAddition);
            originalEnabled = tooltip.enabled;
        }
        string addition = "\n\n" + reason;
        lastAddition = addition;
        // Without an override body the localized body token is the base, so base "Heals." and
        // reason "Early pick" give "Heals.\n\nEarly pick".
        string bodyText = string.IsNullOrEmpty(originalBody) ? Language.GetString(tooltip.bodyToken ?? "") : originalBody;
        lastBody = bodyText + addition;
        tooltip.overrideBodyText = lastBody;
        tooltip.enabled = true;
    }

    private void RestoreTooltip() {
        if (tooltip) {
            // Destroys a provider this component added if nothing else changed it, restores the
            // saved body if the text is still the one last written, and otherwise only strips the
            // appended reason.
            bool ownsCurrentBody = tooltip.overrideBodyText == lastBody;
            if (createdTooltip && ownsCurrentBody && tooltip.titleToken == createdTitle && tooltip.bodyToken == createdToken) {
                tooltip.enabled = false;
                UnityEngine.Object.Destroy(tooltip);
            } else if (ownsCurrentBody) {
                tooltip.overrideBodyText = originalBody;
                tooltip.enabled = originalEnabled;
            } else {
                tooltip.overrideBodyText = TooltipText.RemoveOwned(tooltip.overrideBodyText, lastAddition);
            }
        }
        // Clearing all state makes the next Paint treat the tooltip as new.
        tooltip = null;
        createdTooltip = false;
        originalBody = lastBody = lastAddition = createdTitle = createdToken = null;
    }

    /// <summary>
    /// After the first call root and tooltip are null, so a repeat call from OnDestroy skips the
    /// overlay and tooltip and only clears fields.
    /// </summary>
    internal void Restore() {
        if (root) {
            root.SetActive(false);
            Destroy(root);
            root = null;
        }
        RestoreTooltip();
    }

    private void OnDestroy() {
        Restore();
    }
}
