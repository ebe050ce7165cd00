/*
 * Adds a purple "Chaos Mod" area to the game's Match Setup rules card by cloning the card's own
 * section box, heading text, dropdown row and slider row rather than building widgets. Inject
 * walks up from the swing power row to find the template box and the card, then goes through the
 * static provider list in order: each heading entry becomes a cloned title text, and each other
 * entry gets its own emptied box, which that provider fills through the Add* methods. One builder
 * and one ChaosRulesBinder serve every box; the builder's container and rowsHeight are reset
 * before each provider, and CloneRow fills them in before the box is sized. Every row is
 * registered with the binder, and the handlers write a setting only when binder.Suppress is false
 * and LobbySync.CanEditGameplaySettings is true. After all boxes exist, greens in their images,
 * sprites and selectable colours are turned purple.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SuperBattleGolfChaosMod.UI.MatchSetup
{
    /// <summary>
    /// Adds a "Chaos Mod Rules" section to Match Setup > Rules.
    ///
    /// The game's Rules card is a vertical stack of section boxes with a
    /// spacer child under each box.  Instead of building controls from
    /// scratch we clone fully wired rows (overcharge side = a standard
    /// two-choice dropdown, swing power = the slider) and initialize them
    /// with handlers that read and write our settings.
    /// </summary>
    public class MatchSetupRulesBuilder
    {
        /// <summary>
        /// The first box gets this name, and Inject also looks for it under the card to tell that
        /// the section was already added.
        /// </summary>
        const string SectionName = "Chaos Mod Rules";
        const string HeaderName = "Chaos Mod Header";
        /// <summary>
        /// ChaosPurple colours the headings and row labels; ChaosBoxTint is multiplied channel by
        /// channel into the box images by TintBox.
        /// </summary>
        static readonly Color ChaosPurple = new Color(0.4f, 0.2f, 0.6f, 1f);
        static readonly Color ChaosBoxTint = new Color(0.86f, 0.78f, 1f, 1f);

        /// <summary>
        /// rules is where the template rows, tooltip and navigation group are read from; container
        /// is the row container of the box now being filled, reassigned by Inject before each
        /// provider runs.
        /// </summary>
        readonly MatchSetupRules rules;
        Transform container;
        /// <summary>
        /// One binder is shared by every box, so it holds the rows of all providers and RefreshAll
        /// updates them all together.
        /// </summary>
        readonly ChaosRulesBinder binder;
        /// <summary>
        /// Template heights of the rows cloned into the current container; zeroed per box and read
        /// by FixHeight to size that box.
        /// </summary>
        float rowsHeight;

        /// <summary>
        /// Private: instances are created only inside Inject.
        /// </summary>
        MatchSetupRulesBuilder(MatchSetupRules rules, ChaosRulesBinder binder)
        {
            this.rules = rules;
            this.binder = binder;
        }

        /// <summary>
        /// Needs rules with both swingPower and overchargeSideSpin set, or it logs and returns. All
        /// of the body sits in one try, so an exception at any step stops the steps after it and is
        /// logged as a warning instead of reaching the caller.
        /// </summary>
        public static void Inject(MatchSetupRules rules)
        {
            try
            {
                if (rules == null || rules.swingPower == null || rules.overchargeSideSpin == null)
                {
                    Debug.LogWarning("[ChaosMod] Match Setup rules not found; skipping the Chaos Mod section.");
                    return;
                }

                // Assumes the hierarchy slider row -> row container -> section box -> card
                // content; the box found here is the template cloned for every provider.
                Transform templateContainer = rules.swingPower.transform.parent;
                Transform templateBox = templateContainer.parent;
                Transform cardContent = templateBox.parent;
                // Calling Inject again on a card that already has the first box adds nothing.
                if (cardContent.Find(SectionName) != null)
                    return;

                // Put our section after the card's last non-spacer child.
                int insertAt = cardContent.childCount;
                // Trailing spacers and inactive children are skipped, so new boxes and headings go
                // right after the last visible section rather than after its trailing spacer. insertAt
                // is then bumped for each inserted object so they stay in provider order.
                while (insertAt > 0 && IsSpacer(cardContent.GetChild(insertAt - 1)))
                    insertAt--;
                // The sibling just above the template box is used as the heading template when it
                // carries a TMP_Text.
                int after = templateBox.GetSiblingIndex();

                // When the template box is the card's first child there is no heading to clone, so
                // neither the main header nor any sub heading is created.
                Transform above = after > 0 ? cardContent.GetChild(after - 1) : null;
                MatchSetupRulesBuilder builder;
                List<GameObject> boxes;
                int count;
                int rowCount;
                if (above != null && above.GetComponent<TMPro.TMP_Text>() != null)
                {
                    // Clone the heading above the rules box, recoloured.
                    GameObject header = Object.Instantiate(above.gameObject, cardContent, false);
                    header.name = HeaderName;
                    header.SetActive(true);
                    // Localization is stripped before the text is set so the game's localizer
                    // can't replace it; the text uses the TMP rich-text underline tag.
                    StripLocalization(header);
                    header.GetComponent<TMPro.TMP_Text>().text = "<u>Chaos Mod</u>";
                    header.GetComponent<TMPro.TMP_Text>().color = ChaosPurple;
                    // insertAt++ places this object and moves the slot on, so the boxes and
                    // headings that follow land below it in list order.
                    header.transform.SetSiblingIndex(insertAt++);
                }

                // One rules box per provider; section headings become
                // cloned heading texts between the boxes.
                builder = null;
                boxes = new List<GameObject>();
                count = 0;
                rowCount = 0;
                // Same test as for the main header, so sub headings exist exactly when the main
                // header does.
                GameObject subHeaderSource = above != null && above.GetComponent<TMPro.TMP_Text>() != null ? above.gameObject : null;
                foreach (IMatchSetupRows provider in Providers)
                {
                    // Heading entries only produce a title text and never reach AddRows; every
                    // other provider gets a box.
                    SectionHeading subHeading = provider as SectionHeading;
                    if (subHeading != null)
                    {
                        if (subHeaderSource == null)
                            continue; // no heading to clone the title from.

                        GameObject subHeader = Object.Instantiate(
                            subHeaderSource, cardContent, false);
                        subHeader.name = "Chaos Sub Header " + subHeading.Title;
                        subHeader.SetActive(true);
                        StripLocalization(subHeader);
                        subHeader.GetComponent<TMPro.TMP_Text>().text = subHeading.Title;
                        subHeader.GetComponent<TMPro.TMP_Text>().color = ChaosPurple;
                        subHeader.transform.SetSiblingIndex(insertAt++);
                        continue;
                    }

                    GameObject box = Object.Instantiate(
                        templateBox.gameObject, cardContent, false);
                    // count counts boxes only, so the names run "Chaos Mod Rules", "Chaos Mod
                    // Rules 2", "Chaos Mod Rules 3", with headings not taking a number.
                    box.name = count == 0 ? SectionName : (SectionName + " " + (count + 1));
                    box.SetActive(true);
                    box.transform.SetSiblingIndex(insertAt++);

                    // The clone has the template box's layout, so the child at the template
                    // container's index is this box's row container.
                    Transform container = box.transform.GetChild(templateContainer.GetSiblingIndex());
                    // Children are removed from the end, and DestroyImmediate empties the
                    // container at once, so the childCount read after AddRows counts only the new
                    // rows.
                    for (int i = container.childCount - 1; i >= 0; i--)
                        Object.DestroyImmediate(container.GetChild(i).gameObject);
                    TintBox(box.transform, container);

                    boxes.Add(box);
                    // The binder component is attached to the first box created and stays there
                    // for all later boxes.
                    if (builder == null)
                        builder = new MatchSetupRulesBuilder(rules, box.AddComponent<ChaosRulesBinder>());
                    builder.container = container;
                    builder.rowsHeight = 0f;
                    // A provider that throws is logged and skipped; rows it added before the throw
                    // stay, and the box is still sized and counted.
                    try
                    {
                        provider.AddRows(builder);
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogWarning("[ChaosMod] " + provider.GetType().Name + " rows failed: " + e.Message);
                    }
                    builder.FixHeight(templateContainer);
                    // rowCount is used only for the log line below.
                    rowCount += container.childCount;
                    count++;
                }

                // builder is null only when no box was made, e.g. when every provider was a
                // heading; otherwise a single refresh syncs every registered row.
                if (builder != null)
                    builder.binder.RefreshAll();

                // Recolour the green images, sprites and selectable states
                // in our boxes to match the Chaos purple header.
                foreach (GameObject box in boxes)
                {
                    // true includes inactive children, so hidden parts of the rows are recoloured
                    // too.
                    foreach (Image img in box.GetComponentsInChildren<Image>(true))
                        Purplify(img);
                    foreach (Selectable selectable in box.GetComponentsInChildren<Selectable>(true))
                    {
                        // ColorBlock is a struct, so the edited copy has to be assigned back to
                        // take effect; disabledColor is left as it was.
                        ColorBlock colors = selectable.colors;
                        colors.normalColor = ToPurple(colors.normalColor);
                        colors.highlightedColor = ToPurple(colors.highlightedColor);
                        colors.pressedColor = ToPurple(colors.pressedColor);
                        colors.selectedColor = ToPurple(colors.selectedColor);
                        selectable.colors = colors;
                    }
                }

                // Tell the navigation group that the card's children changed.
                try { Traverse.Create(rules).Field("gridNavigationGroup").Method("UpdateNavigation").GetValue(); }
                catch { }

                Debug.Log("[ChaosMod] Added Chaos Mod section to Match Setup > Rules ("
                    + count + " boxes, " + rowCount + " rows).");
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[ChaosMod] Couldn't add the Chaos Mod section to Match Setup: " + e);
            }
        }

        /// <summary>
        /// Dropdown index 0 means on and 1 means off, so a true getLocal opens on 0. The callback
        /// writes only when not suppressed and editing is allowed, but it refreshes all rows either
        /// way, so a refused edit snaps back to the stored value.
        /// </summary>
        public void AddOnOff(string label, string tooltip,
            System.Func<bool> getLocal, System.Action<bool> setLocal, System.Func<bool> getShared)
        {
            GameObject row = CloneRow(rules.overchargeSideSpin.gameObject, label);
            DropdownOption dropdown = row.GetComponent<DropdownOption>();
            var r = new ChaosRulesBinder.OnOffRow
            {
                Dropdown = dropdown,
                Label = FindRowLabel(row, dropdown.Dropdown.transform, null),
                GetLocal = getLocal,
                GetShared = getShared,
            };
            // Suppress is held during Initialize so that any callback run by the initialization
            // can't write the setting.
            binder.Suppress = true;
            dropdown.Initialize(() =>
            {
                if (!binder.Suppress && LobbySync.CanEditGameplaySettings) setLocal(dropdown.value == 0);
                binder.RefreshAll();
            }, getLocal() ? 0 : 1);
            binder.Suppress = false;
            binder.Rows.Add(r);
            RegisterTooltip(row, tooltip);
        }

        /// <summary>Two-state setting rendered as two side-by-side buttons
        /// (the overcharge dropdown's row is swapped for a button pair, same
        /// parent, same slot).</summary>
        public void AddPair(string label, string tooltip, string onText, string offText,
            System.Func<bool> getLocal, System.Action<bool> setLocal, System.Func<bool> getShared)
        {
            // Turns the bool getters into ints (true -> 1, false -> 0) so the two-button layout is
            // built only in AddTriPair.
            AddTriPair(label, tooltip, onText, offText,
                () => getLocal() ? 1 : 0, setLocal, () => getShared() ? 1 : 0);
        }

        /// <summary>Setting with an integer state rendered as two
        /// side-by-side buttons. setLocal receives true or false from the
        /// button that was clicked.</summary>
        public void AddTriPair(string label, string tooltip, string onText, string offText,
            System.Func<int> getLocal, System.Action<bool> setLocal, System.Func<int> getShared)
        {
            // The cloned dropdown control is hidden and disabled and a button group takes its
            // slot; the row itself stays as the label holder and tooltip target.
            GameObject row = CloneRow(rules.overchargeSideSpin.gameObject, label);
            DropdownOption dropdown = row.GetComponent<DropdownOption>();
            RectTransform dropdownView = (RectTransform)dropdown.Dropdown.transform;
            TMPro.TMP_Text style = dropdown.captionText;
            Image dropdownBacking = dropdownView.GetComponent<Image>();

            // The group copies the dropdown's parent, sibling index, anchors, pivot, position and
            // size, so the two buttons cover exactly the space the dropdown had.
            GameObject group = new GameObject("Chaos On/Off Buttons", typeof(RectTransform));
            RectTransform groupRect = (RectTransform)group.transform;
            groupRect.SetParent(dropdownView.parent, false);
            groupRect.SetSiblingIndex(dropdownView.GetSiblingIndex());
            groupRect.anchorMin = dropdownView.anchorMin;
            groupRect.anchorMax = dropdownView.anchorMax;
            groupRect.pivot = dropdownView.pivot;
            groupRect.anchoredPosition = dropdownView.anchoredPosition;
            groupRect.sizeDelta = dropdownView.sizeDelta;

            // With width control and force expand, the two buttons split the padded width equally,
            // 5 units apart.
            HorizontalLayoutGroup layout = group.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 5f;
            layout.padding = new RectOffset(4, 22, 5, 5);
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = layout.childForceExpandHeight = true;

            var r = new ChaosRulesBinder.PairRow
            {
                Label = FindRowLabel(row, dropdownView, null),
                GetLocal = getLocal,
                GetShared = getShared,
            };
            // The On button calls setLocal(true) and the Off button setLocal(false), both through
            // Choose.
            r.On = MakeChoiceButton(groupRect, onText, style, dropdownBacking, () => Choose(true, setLocal));
            r.Off = MakeChoiceButton(groupRect, offText, style, dropdownBacking, () => Choose(false, setLocal));

            dropdownView.gameObject.SetActive(false);
            dropdown.enabled = false;
            binder.Rows.Add(r);
            RegisterTooltip(row, tooltip);
        }

        /// <summary>
        /// Clicks while suppressed or when the player may not edit are ignored and change nothing;
        /// a real change is written and then every row is refreshed so the buttons show it.
        /// </summary>
        void Choose(bool on, System.Action<bool> setLocal)
        {
            if (binder.Suppress || !LobbySync.CanEditGameplaySettings)
                return;
            setLocal(on);
            binder.RefreshAll();
        }

        /// <summary>Button whose background reuses the dropdown's sprite,
        /// with a centred caption styled like the dropdown's caption.</summary>
        static ChaosRulesBinder.ChoiceButton MakeChoiceButton(Transform parent, string text,
            TMPro.TMP_Text style, Image backing, System.Action onClick)
        {
            // The background copies the dropdown's sprite, image type and pixels-per-unit
            // multiplier only when that sprite exists; otherwise it is a plain Image.
            GameObject buttonObject = new GameObject("Chaos " + text,
                typeof(RectTransform));
            buttonObject.transform.SetParent(parent, false);
            Image image = buttonObject.AddComponent<Image>();
            if (backing != null && backing.sprite != null)
            {
                image.sprite = backing.sprite;
                image.type = backing.type;
                image.pixelsPerUnitMultiplier = backing.pixelsPerUnitMultiplier;
            }
            Button button = buttonObject.AddComponent<Button>();
            button.targetGraphic = image;
            // Greys tint the white base on hover and press; disabled is white, so the Button
            // itself adds no tint when it is not interactable.
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(0.92f, 0.92f, 0.92f);
            colors.pressedColor = new Color(0.8f, 0.8f, 0.8f);
            colors.selectedColor = Color.white;
            colors.disabledColor = Color.white;
            button.colors = colors;
            button.onClick.AddListener(() => onClick());

            GameObject textObject = new GameObject("Text", typeof(RectTransform));
            textObject.transform.SetParent(buttonObject.transform, false);
            var label = textObject.AddComponent<TMPro.TextMeshProUGUI>();
            if (style != null)
            {
                label.font = style.font;
                label.fontSharedMaterial = style.fontSharedMaterial;
                label.fontSize = style.fontSize;
                label.fontStyle = style.fontStyle;
            }
            label.text = text;
            label.alignment = TMPro.TextAlignmentOptions.Center;
            // The caption takes no raycasts, so the button's image is the hit target.
            label.raycastTarget = false;
            RectTransform textRect = (RectTransform)textObject.transform;
            // Anchors 0..1 with zero offsets stretch the caption over the whole button.
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = textRect.offsetMax = Vector2.zero;

            return new ChaosRulesBinder.ChoiceButton { Button = button, Image = image, Text = label };
        }

        /// <summary>
        /// options fill the dropdown in order and the setting is stored as the chosen index. The
        /// first shown index is clamped to the options, so getLocal 5 with three options shows
        /// index 2.
        /// </summary>
        public void AddChoice(string label, string tooltip, string[] options,
            System.Func<int> getLocal, System.Action<int> setLocal, System.Func<int> getShared,
            bool fadeFirstOption = true)
        {
            GameObject row = CloneRow(rules.overchargeSideSpin.gameObject, label);
            DropdownOption dropdown = row.GetComponent<DropdownOption>();
            // The clone copied the overcharge dropdown's localization hookup
            // (its "localized" component and any LocalizeDropdown), which
            // could overwrite our options; drop both.
            try
            {
                // The localization component sits in a non-public field, reached by reflection:
                // the field is cleared, then the component is destroyed; failures are ignored.
                Component stale = Traverse.Create(dropdown).Field("localized").GetValue<Component>();
                Traverse.Create(dropdown).Field("localized").SetValue(null);
                if (stale != null) Object.DestroyImmediate(stale);
            }
            catch { }
            // LocalizeDropdown is matched by its type name string, in the row and all its
            // children, inactive ones included.
            foreach (Component c in row.GetComponentsInChildren<Component>(true))
            {
                if (c != null && c.GetType().Name == "LocalizeDropdown") Object.DestroyImmediate(c);
            }
            // Options are set only once both localization hookups are gone, so nothing rewrites
            // them afterwards.
            dropdown.SetOptions(new List<string>(options));
            var r = new ChaosRulesBinder.ChoiceRow
            {
                Dropdown = dropdown,
                Label = FindRowLabel(row, dropdown.Dropdown.transform, null),
                GetLocal = getLocal,
                GetShared = getShared,
                FadeFirst = fadeFirstOption,
            };
            binder.Suppress = true;
            dropdown.Initialize(() =>
            {
                // Stores the selected index; as in AddOnOff, all rows are refreshed even when the
                // write is refused.
                if (!binder.Suppress && LobbySync.CanEditGameplaySettings) setLocal(dropdown.value);
                binder.RefreshAll();
            }, Mathf.Clamp(getLocal(), 0, options.Length - 1));
            binder.Suppress = false;
            binder.Rows.Add(r);
            RegisterTooltip(row, tooltip);
        }

        /// <summary>
        /// Clones the swing power row and allows fractional values. The callback snaps to multiples
        /// of step counted from zero, then clamps to [min, max]: with min 0, max 2, step 0.25, a
        /// raw 1.13 gives Round(4.52) = 5, so 1.25. It writes only when that differs from the
        /// stored value and, unlike the other Add* methods, does not refresh the other rows.
        /// </summary>
        public void AddSlider(string label, string tooltip, float min, float max, float step,
            System.Func<float, string> format, System.Func<float> getLocal, System.Action<float> setLocal,
            System.Func<float> getShared, System.Func<bool> activeWhen = null)
        {
            GameObject row = CloneRow(rules.swingPower.gameObject, label);
            SliderOption slider = row.GetComponent<SliderOption>();
            slider.Slider.wholeNumbers = false;
            if (slider.label != null)
            {
                // Keep the value text from wrapping; let it overflow instead.
                try { Traverse.Create(slider.label).Property("textWrappingMode").SetValue(
                    System.Enum.ToObject(AccessTools.TypeByName("TMPro.TextWrappingModes"), 0)); }
                catch
                {
                    try { Traverse.Create(slider.label).Property("enableWordWrapping").SetValue(false); }
                    catch { }
                }
                slider.label.overflowMode = TMPro.TextOverflowModes.Overflow;
            }
            // Limits are set before Initialize so the first value, clamped to the same range, fits
            // the slider.
            slider.SetLimits(min, max);
            var r = new ChaosRulesBinder.SliderRow
            {
                Slider = slider,
                Label = FindRowLabel(row, slider.Slider.transform, slider.label),
                Step = step,
                Format = format,
                GetLocal = getLocal,
                GetShared = getShared,
                ActiveWhen = activeWhen,
            };
            binder.Suppress = true;
            slider.Initialize(() =>
            {
                float v = Mathf.Clamp(Mathf.Round(slider.value / step) * step, min, max);
                slider.valueWithoutNotify = v; // keep the nub stepped, too
                slider.SetValueText(format(v));
                if (!binder.Suppress && LobbySync.CanEditGameplaySettings && !Mathf.Approximately(getLocal(), v)) setLocal(v);
            }, Mathf.Clamp(getLocal(), min, max));
            binder.Suppress = false;
            binder.Rows.Add(r);
            RegisterTooltip(row, tooltip);
        }

        /// <summary>
        /// A child counts as a spacer if it is inactive, or if it has no children, no TMP_Text and
        /// no Graphic; e.g. an active empty object holding only a LayoutElement.
        /// </summary>
        static bool IsSpacer(Transform t)
        {
            return !t.gameObject.activeSelf ||
                (t.childCount == 0 && t.GetComponent<TMPro.TMP_Text>() == null &&
                 t.GetComponent<Graphic>() == null);
        }

        /// <summary>
        /// Rows go into the current container, so Inject must set container before a provider's
        /// Add* calls. Only rows with a DropdownOption or SliderOption get their name text set and
        /// coloured.
        /// </summary>
        GameObject CloneRow(GameObject template, string label)
        {
            GameObject row = Object.Instantiate(template, container, false);
            // Unique name so repeated lookups can't find the template itself.
            row.name = "Chaos " + label;
            row.SetActive(true);
            // Drop the template's localization hookup so it can't overwrite
            // our texts.
            StripLocalization(row);
            // The template's height, not the clone's, is added to the box size.
            rowsHeight += ((RectTransform)template.transform).rect.height;

            // Point the visible name text at the rule name.
            TMPro.TMP_Text labelText = null;
            DropdownOption dd = row.GetComponent<DropdownOption>();
            SliderOption sl = row.GetComponent<SliderOption>();
            if (dd != null) labelText = FindRowLabel(row, dd.Dropdown.transform, null);
            else if (sl != null) labelText = FindRowLabel(row, sl.Slider.transform, sl.label);
            if (labelText != null)
            {
                labelText.text = label;
                labelText.color = ChaosPurple;
            }

            return row;
        }

        // Green -> Chaos-purple recolouring.  Greens map to the same purple
        // hue at their original HSV value/saturation; other colours are
        // untouched.
        const float PurpleHue = 0.76f;

        /// <summary>
        /// Green means hue strictly between 0.19 and 0.5 with saturation above 0.05: pure green
        /// (0,1,0) has h 0.333 and s 1 and qualifies, while greys have s 0 and never do.
        /// </summary>
        static bool IsGreen(Color c, out float h, out float s, out float v)
        {
            Color.RGBToHSV(c, out h, out s, out v);
            return s > 0.05f && h > 0.19f && h < 0.5f;
        }

        /// <summary>
        /// Only the hue changes; saturation, value and alpha are kept. Pure green (0,1,0) becomes
        /// HSV(0.76, 1, 1), which is about (0.56, 0, 1).
        /// </summary>
        static Color ToPurple(Color c)
        {
            float h, s, v;
            if (!IsGreen(c, out h, out s, out v))
                return c;
            Color purple = Color.HSVToRGB(PurpleHue, s, v);
            purple.a = c.a;
            return purple;
        }

        /// <summary>
        /// Keyed by source sprite and never cleared, so each sprite is read once per session;
        /// unchanged and failed sprites are cached as themselves.
        /// </summary>
        static readonly Dictionary<Sprite, Sprite> purpleSprites = new Dictionary<Sprite, Sprite>();

        /// <summary>
        /// Recolours the tint and swaps in the recoloured sprite; a null image is skipped.
        /// </summary>
        static void Purplify(Image img)
        {
            if (img == null)
                return;
            img.color = ToPurple(img.color);
            if (img.sprite != null)
            {
                Sprite purple = PurpleSprite(img.sprite);
                if (purple != img.sprite)
                    img.sprite = purple;
            }
        }

        /// <summary>Reads the sprite's pixels and returns a recoloured copy:
        /// greens -> purple at the same HSV value, everything else
        /// untouched.  Sprites with little green come back unchanged, and
        /// failures fall back to the original.  Results are cached.</summary>
        static Sprite PurpleSprite(Sprite sprite)
        {
            Sprite cached;
            if (purpleSprites.TryGetValue(sprite, out cached))
                return cached;
            Sprite result = sprite;
            try
            {
                Texture source = sprite.texture;
                Rect rect = sprite.textureRect;
                int w = Mathf.RoundToInt(rect.width), h = Mathf.RoundToInt(rect.height);
                // Sprites wider or taller than 1024 pixels, or of zero size, are left as they are.
                // The whole texture is blitted and then only the sprite's rect is read back.
                if (source != null && w > 0 && h > 0 && w <= 1024 && h <= 1024)
                {
                    // Blit through a temp RT so non-readable game textures
                    // work too, then read just the sprite's rect.
                    RenderTexture tmp = RenderTexture.GetTemporary(source.width, source.height,
                        0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                    // The active render texture is saved and restored around the read, because
                    // ReadPixels reads from whatever is active.
                    RenderTexture prev = RenderTexture.active;
                    Graphics.Blit(source, tmp);
                    RenderTexture.active = tmp;
                    Texture2D copy = new Texture2D(w, h, TextureFormat.RGBA32, false);
                    copy.ReadPixels(new Rect(rect.x, rect.y, w, h), 0, 0);
                    RenderTexture.active = prev;
                    RenderTexture.ReleaseTemporary(tmp);

                    Color[] pixels = copy.GetPixels();
                    int recoloured = 0;
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        // Pixels with alpha under 0.02 are skipped but still count toward the
                        // total used by the threshold below.
                        if (pixels[i].a < 0.02f)
                            continue;
                        Color p = ToPurple(pixels[i]);
                        if (p != pixels[i])
                        {
                            pixels[i] = p;
                            recoloured++;
                        }
                    }
                    // More than a fiftieth of the pixels must have changed, in integer division: a
                    // 64x64 sprite has 4096 pixels, 4096 / 50 = 81, so 82 or more recoloured
                    // pixels are needed.
                    if (recoloured > pixels.Length / 50)
                    {
                        copy.SetPixels(pixels);
                        copy.Apply();
                        copy.wrapMode = TextureWrapMode.Clamp;
                        copy.filterMode = source.filterMode;
                        // Recompute the pivot in normalized space.
                        Vector2 pivot = new Vector2(sprite.pivot.x / sprite.rect.width,
                                                    sprite.pivot.y / sprite.rect.height);
                        result = Sprite.Create(copy, new Rect(0, 0, w, h), pivot,
                                               sprite.pixelsPerUnit, 0, SpriteMeshType.FullRect, sprite.border);
                        result.name = sprite.name + " (purple)";
                    }
                    else
                    {
                        // The unused copy is destroyed and the original sprite is cached as the
                        // result.
                        Object.Destroy(copy);
                    }
                }
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[ChaosMod] Couldn't recolour sprite " + sprite.name + ": " + e.Message);
            }
            purpleSprites[sprite] = result;
            return result;
        }

        /// <summary>Gentle lavender tint: multiplies the images on the box,
        /// on its row container and on the box's other direct children by
        /// the Chaos box tint.</summary>
        static void TintBox(Transform group, Transform container)
        {
            // RGB is multiplied by the tint and alpha kept, so white (1,1,1) becomes (0.86, 0.78,
            // 1). Only images on these objects themselves are tinted, not on their descendants.
            foreach (Transform t in new[] { group, container })
                foreach (Image img in t.GetComponents<Image>())
                {
                    Color c = img.color;
                    img.color = new Color(c.r * ChaosBoxTint.r, c.g * ChaosBoxTint.g,
                                          c.b * ChaosBoxTint.b, c.a);
                }

            // The box's other direct children (its heading parts) get the
            // same tint; the container was already tinted above.
            foreach (Transform sectionHeader in group)
            {
                if (sectionHeader == container)
                    continue;
                foreach (Image img in sectionHeader.GetComponents<Image>())
                {
                    Color c = img.color;
                    img.color = new Color(c.r * ChaosBoxTint.r, c.g * ChaosBoxTint.g,
                                          c.b * ChaosBoxTint.b, c.a);
                }
            }
        }

        /// <summary>
        /// Returns the first TMP_Text in hierarchy order, inactive ones included, that is neither
        /// valueText nor inside control; null if there is none.
        /// </summary>
        static TMPro.TMP_Text FindRowLabel(GameObject row, Transform control, TMPro.TMP_Text valueText)
        {
            foreach (TMPro.TMP_Text text in row.GetComponentsInChildren<TMPro.TMP_Text>(true))
            {
                if (text == valueText)
                    continue;
                if (control != null && text.transform.IsChildOf(control))
                    continue;
                return text;
            }
            return null;
        }

        /// <summary>
        /// Every LocalizeStringEvent under root, inactive ones included, is removed at once by type
        /// name, so texts set right after stay as written.
        /// </summary>
        static void StripLocalization(GameObject root)
        {
            foreach (Component c in root.GetComponentsInChildren<Component>(true))
            {
                if (c != null && c.GetType().Name == "LocalizeStringEvent")
                    Object.DestroyImmediate(c);
            }
        }

        /// <summary>
        /// Nothing is registered when the rules have no tooltip or the text is null or empty.
        /// </summary>
        void RegisterTooltip(GameObject row, string text)
        {
            if (rules.tooltip != null && !string.IsNullOrEmpty(text))
                rules.tooltip.RegisterTooltip(row.GetComponent<RectTransform>(), text, null);
        }

        /// <summary>Grows the container and its box to fit our rows plus the
        /// template container's unused space.</summary>
        void FixHeight(Transform templateContainer)
        {
            // Spare space is the template container's height minus its active rows, never below
            // zero. A 300-high template with 240 of rows gives 60 spare; three cloned 40-high rows
            // then size the box to 120 + 60 = 180.
            float used = 0f;
            foreach (Transform c in templateContainer)
                if (c.gameObject.activeSelf) used += ((RectTransform)c).rect.height;
            float spare = Mathf.Max(0f, ((RectTransform)templateContainer).rect.height - used);
            float total = rowsHeight + spare;

            foreach (LayoutElement le in new[] { container.GetComponent<LayoutElement>(),
                                                 container.parent.GetComponent<LayoutElement>() })
            {
                if (le == null)
                    continue;
                // Only heights already set above zero are replaced; unset values (0 or -1) are
                // left alone so the layout keeps ignoring them.
                if (le.preferredHeight > 0f) le.preferredHeight = total;
                if (le.minHeight > 0f) le.minHeight = total;
            }
            ((RectTransform)container).SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, total);
            // The rebuild is marked on the card content, so the card lays out its boxes again with
            // the new height.
            LayoutRebuilder.MarkLayoutForRebuild((RectTransform)container.parent.parent);
        }

        /// <summary>
        /// The list order is the order on screen; each SectionHeading becomes a title above the
        /// boxes that follow it, and every other entry gets its own box.
        /// </summary>
        static readonly List<IMatchSetupRows> Providers = new List<IMatchSetupRows>
        {
            new ChaosPresetRows(),
            new HoleSizeRows(),
            new WanderingHoleRows(),
            new ChangingWindsRows(),
            new SpawnAdvantageRows(),
            new ItemGiftingRows(),
            new SectionHeading("Random Events"),
            new RandomEventTimerRows(),
            new RandomEventMasterRows(),
            new SectionHeading(RandomEvents.CategoryTitle(EffectCategory.Player)),
            new RandomEventEffectRows(EffectCategory.Player),
            new SectionHeading(RandomEvents.CategoryTitle(EffectCategory.Ball)),
            new RandomEventEffectRows(EffectCategory.Ball),
            new SectionHeading(RandomEvents.CategoryTitle(EffectCategory.World)),
            new RandomEventEffectRows(EffectCategory.World),
            new SectionHeading(RandomEvents.CategoryTitle(EffectCategory.Other)),
            new RandomEventEffectRows(EffectCategory.Other),
        };
    }

    /// <summary>Heading between provider boxes: its title is shown by
    /// cloning a game heading; if there is no heading to clone, it is
    /// skipped.  It adds no rows itself.
    /// </summary>
    public class SectionHeading : IMatchSetupRows
    {
        /// <summary>
        /// Title is the heading's shown text and also part of its object name.
        /// </summary>
        public readonly string Title;
        public SectionHeading(string title) { Title = title; }
        /// <summary>
        /// Empty because Inject handles headings itself and moves on before AddRows is ever reached
        /// for them.
        /// </summary>
        public void AddRows(MatchSetupRulesBuilder rows) { }
    }
}
