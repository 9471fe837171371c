/*
 * Clones each character-information card template the menu supplies into a hidden sibling placed
 * right after it, then rewrites the clone for the Wolf or, when fox is set, the Fox. On each
 * clone, texts with the two lore keys get fixed wording and lose their LocalizedText component,
 * portrait images get the sprite from FoxPortrait.Get, and stat bars named Fill are set from
 * FoxProfile.MenuRating or to full and empty values. The clones return as an Il2Cpp array, and any
 * failure destroys every clone made so far and rethrows.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SSSGame.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AskaWolfPrototype;

internal static class WolfMenuCards
{
    internal const string Description = "Oh. An actual wolf. With Ragnar being 'the Bear' and Aska 'the Raven,' I assumed... No, it's fine. I can work with this.";

    internal static Il2CppReferenceArray<GameObject> Create(
        Il2CppReferenceArray<GameObject> templates,
        bool fox = false)
    {
        var cards = new List<GameObject>();
        var portraits = 0;
        try
        {
            foreach (var template in templates)
            {
                if (template == null)
                {
                    continue;
                }
                // Instantiating under the template's own parent with worldPositionStays false
                // keeps the clone in the same layout, and SetSiblingIndex puts it directly after
                // its template, e.g. a template at index 2 gets its clone at index 3.
                var card = UnityEngine.Object.Instantiate(template, template.transform.parent, false);
                // The clone is recorded before any further step so the catch below can destroy it
                // if a later line throws.
                cards.Add(card);
                card.SetActive(false);
                card.transform.SetSiblingIndex(template.transform.GetSiblingIndex() + 1);
                foreach (var text in card.GetComponentsInChildren<LocalizedText>(true))
                {
                    // Only the lore key and the lore name key are replaced; every other key maps
                    // to null and keeps its localization.
                    var replacement = text.key == "misc.ragnar_lore"
                        ? fox ? "Wise in the ways of the wild, quick on his paws, and absolutely no thumbs. Shamanism comes naturally; gathering and skinning follow close behind. Crafting, smithing, carpentry and building take considerably more practice." : Description
                        : text.key == "misc.ragnar_lore_name"
                            ? fox ? "The Fox" : "The Wolf"
                            : null;
                    if (replacement == null)
                    {
                        continue;
                    }
                    // Disabling first stops the component at once, since Destroy only takes effect
                    // at the end of the frame; afterwards the label keeps the literal text written
                    // here.
                    text.enabled = false;
                    text.GetComponent<TMP_Text>().text = replacement;
                    UnityEngine.Object.Destroy(text);
                }

                foreach (var image in card.GetComponentsInChildren<Image>(true))
                {
                    // A slot counts as the portrait if its object name starts with Ragnar_Icon or
                    // its current sprite is named IconMenuRagnar; sprite and overrideSprite are
                    // both set so the override cannot keep the old image.
                    if (image.name.StartsWith("Ragnar_Icon", StringComparison.Ordinal) ||
                        image.sprite?.name == "IconMenuRagnar")
                    {
                        var sprite = FoxPortrait.Get();
                        image.sprite = sprite;
                        image.overrideSprite = sprite;
                        image.type = Image.Type.Simple;
                        image.preserveAspect = true;
                        image.enabled = true;
                        portraits++;
                    }

                    if (image.name != "Fill")
                    {
                        continue;
                    }
                    // The stat is named by the Fill image's grandparent, e.g. Fill under a bar
                    // under Strength gives Strength; a missing parent gives null.
                    var owner = image.transform.parent?.parent?.name;
                    if (fox)
                    {
                        // For the Fox, a stat with no rating keeps the cloned bar, and a rating is
                        // clamped to 0..1, so 1.4 shows as full.
                        if (FoxProfile.MenuRating(owner) is { } rating)
                        {
                            image.fillAmount = Mathf.Clamp01(rating);
                        }
                        continue;
                    }
                    // For the Wolf, six stats are drawn full and Intelligence empty; any other bar
                    // is left as cloned.
                    if (owner is "Vitality" or "Stamina" or "Warmth" or "Strength" or "Dexterity" or "Perception")
                    {
                        image.fillAmount = 1f;
                    }
                    else if (owner == "Intelligence")
                    {
                        image.fillAmount = 0f;
                    }
                }

                card.name = (fox ? "Fox_" : "Wolf_") + template.name;
            }

            // Reaching this with no clones means the array was empty or held only nulls, which is
            // treated as a failure.
            if (cards.Count == 0)
            {
                throw new InvalidOperationException("No character information card templates were provided by the menu.");
            }

            Plugin.Logger.LogInfo($"Created {cards.Count} Fox description cards.");
            if (portraits == 0)
            {
                Plugin.Logger.LogWarning("No matching Fox portrait slot found in the character cards.");
            }
            else
            {
                Plugin.Logger.LogInfo($"Installed Nordic Fox portrait in {portraits} character card slot(s).");
            }
            return new Il2CppReferenceArray<GameObject>(cards.ToArray());
        }
        catch
        {
            // The clones already exist in the scene, so they are destroyed before the exception
            // propagates and none outlive a failed call.
            foreach (var card in cards)
            {
                if (card != null)
                {
                    UnityEngine.Object.Destroy(card);
                }
            }
            throw;
        }
    }
}
