/*
 * Shows on-screen health bars for one heart boss and up to two sub-bosses, built as UI objects
 * under the game HUD's root. A heart hands itself to RegisterHeart, which records its position and
 * builds the UI if the HUD already exists. Each frame LateUpdate copies the sub-boss references
 * from the living heart, hides everything when nothing is alive or the local player is over 100
 * units from the heart's last position, builds the UI lazily if needed, and then calls UpdateBars.
 * UpdateBars shows or hides each bar, sets its fill and color, and lays the sub-boss bars out
 * according to which of the three bosses are alive.
 */
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Utils;

namespace BlightedHeart
{
    public class BlightedUIManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it stays null until a component wakes, and if several wake the last one
        /// wins.
        /// </summary>
        private static BlightedUIManager _instance;
        public static BlightedUIManager Instance => _instance;

        /// <summary>
        /// Null means the UI has not been built yet; RegisterHeart and LateUpdate both test it
        /// before calling CreateUI.
        /// </summary>
        private GameObject _uiRoot;
        
        // Tracking specific bosses dynamically
        private BlightedWorldHeartAI _activeHeart;
        /// <summary>
        /// Copied from the heart only while it lives and never cleared in this class, so sub-boss
        /// bars outlive the heart and hide only when the sub-boss is dead or its reference compares
        /// to null.
        /// </summary>
        private Character _trackedSubBoss1;
        private Character _trackedSubBoss2;
        /// <summary>
        /// Last known heart position, kept after the heart dies or unregisters, so the distance
        /// check still centres on where the fight was while sub-bosses remain.
        /// </summary>
        private Vector3 _heartPosition;

        // Bar References
        private RectTransform _mainBossBar;
        private Image _mainBossFill;
        private Text _mainBossName;

        private RectTransform _subBoss1Bar;
        private Image _subBoss1Fill;
        private Text _subBoss1Name;

        private RectTransform _subBoss2Bar;
        private Image _subBoss2Fill;
        private Text _subBoss2Name;

        // Custom Font
        private Font _valheimFont;

        public void Awake()
        {
            _instance = this;
        }

        /// <summary>
        /// Replaces any earlier heart; a null heart clears the slot and leaves the old position
        /// untouched. If the HUD is not ready yet, LateUpdate builds the UI later.
        /// </summary>
        public void RegisterHeart(BlightedWorldHeartAI heart)
        {
            _activeHeart = heart;
            if (_activeHeart != null)
            {
                _heartPosition = _activeHeart.transform.position;
            }
            if (_uiRoot == null && Hud.instance != null) CreateUI();
        }

        public void UnregisterHeart(BlightedWorldHeartAI heart)
        {
            // Clears only when the same heart unregisters, so a late call from an older heart
            // cannot drop a newer one; sub-bosses and position are kept.
            if (_activeHeart == heart)
            {
                _activeHeart = null;
            }
        }

        private void CreateUI()
        {
            // Returning here leaves _uiRoot null, so later calls retry the build.
            if (Hud.instance == null || Hud.instance.m_rootObject == null) return;

            // Find a native Valheim font to ensure the UI text matches the game style
            Text nativeText = Hud.instance.m_rootObject.GetComponentInChildren<Text>(true);
            // Takes the font of the first Text found under the HUD root, inactive ones included;
            // this must run before the CreateHealthBar calls, which read _valheimFont and fall
            // back to Arial when it is null.
            if (nativeText != null) _valheimFont = nativeText.font;

            // The root sits at the HUD's top centre, 50 units down, and all bar positions are
            // measured from its top edge.
            _uiRoot = new GameObject("BlightedCustomBossUI");
            _uiRoot.transform.SetParent(Hud.instance.m_rootObject.transform, false);
            RectTransform rootRt = _uiRoot.AddComponent<RectTransform>();
            rootRt.anchorMin = new Vector2(0.5f, 1f);
            rootRt.anchorMax = new Vector2(0.5f, 1f);
            rootRt.pivot = new Vector2(0.5f, 1f);
            rootRt.anchoredPosition = new Vector2(0f, -50f);

            // Create Main Boss Bar
            CreateHealthBar("MainBossBar", _uiRoot.transform, new Vector2(0f, 0f), new Vector2(600f, 30f), out _mainBossBar, out _mainBossFill, out _mainBossName);
            
            // Create Sub Boss 1 Bar
            CreateHealthBar("SubBoss1Bar", _uiRoot.transform, new Vector2(-200f, -50f), new Vector2(250f, 20f), out _subBoss1Bar, out _subBoss1Fill, out _subBoss1Name);
            
            // Create Sub Boss 2 Bar
            CreateHealthBar("SubBoss2Bar", _uiRoot.transform, new Vector2(200f, -50f), new Vector2(250f, 20f), out _subBoss2Bar, out _subBoss2Fill, out _subBoss2Name);

            // Starts hidden; LateUpdate shows it only when there is something to display.
            _uiRoot.SetActive(false);
        }

        /// <summary>
        /// Children are added trim, background, fill, then text, and Unity UI draws later siblings
        /// on top, so this order keeps the text over the fill and the fill over the background.
        /// </summary>
        private void CreateHealthBar(string name, Transform parent, Vector2 anchoredPos, Vector2 size, out RectTransform rootRt, out Image fill, out Text nameText)
        {
            GameObject barObj = new GameObject(name);
            barObj.transform.SetParent(parent, false);
            rootRt = barObj.AddComponent<RectTransform>();
            rootRt.anchorMin = new Vector2(0.5f, 1f); // Top center anchor
            rootRt.anchorMax = new Vector2(0.5f, 1f);
            rootRt.pivot = new Vector2(0.5f, 1f); // Pivot at top center
            rootRt.anchoredPosition = anchoredPos;
            rootRt.sizeDelta = size;

            // Trim (Yellow Border)
            GameObject trimObj = new GameObject("Trim");
            trimObj.transform.SetParent(barObj.transform, false);
            RectTransform trimRt = trimObj.AddComponent<RectTransform>();
            trimRt.anchorMin = Vector2.zero;
            trimRt.anchorMax = Vector2.one;
            // The trim stretches to the bar and reaches 2 units past each edge; the background
            // then covers the inside, so only a 2-unit gold border stays visible.
            trimRt.offsetMin = new Vector2(-2, -2);
            trimRt.offsetMax = new Vector2(2, 2);
            Image trimImg = trimObj.AddComponent<Image>();
            trimImg.color = new Color(1f, 0.84f, 0f, 1f); // Gold

            // Background
            GameObject bkgObj = new GameObject("Bkg");
            bkgObj.transform.SetParent(barObj.transform, false);
            RectTransform bkgRt = bkgObj.AddComponent<RectTransform>();
            bkgRt.anchorMin = Vector2.zero;
            bkgRt.anchorMax = Vector2.one;
            bkgRt.sizeDelta = Vector2.zero;
            Image bkgImg = bkgObj.AddComponent<Image>();
            bkgImg.color = new Color(0f, 0f, 0f, 0.9f);

            // Fill
            GameObject fillObj = new GameObject("Fill");
            fillObj.transform.SetParent(barObj.transform, false);
            RectTransform fillRt = fillObj.AddComponent<RectTransform>();
            fillRt.anchorMin = new Vector2(0f, 0f);
            fillRt.anchorMax = new Vector2(1f, 1f);
            fillRt.sizeDelta = Vector2.zero;
            // The fill stretches over the whole bar, and the left pivot makes the x-scale set in
            // UpdateFill shrink it toward the left edge: a scale of 0.25 on a 600-wide bar leaves
            // 150 units filled.
            fillRt.pivot = new Vector2(0f, 0.5f); // Pivot on left middle for grow/shrink effect
            fill = fillObj.AddComponent<Image>();
            // UpdateBars replaces this color before the bar is shown: the main bar gets the biome
            // color and sub bars get blue.
            fill.color = Color.magenta;

            // Boss Name
            GameObject nameObj = new GameObject("NameText");
            nameObj.transform.SetParent(barObj.transform, false);
            RectTransform textRt = nameObj.AddComponent<RectTransform>();
            textRt.anchorMin = new Vector2(0.5f, 0.5f);
            textRt.anchorMax = new Vector2(0.5f, 0.5f);
            textRt.pivot = new Vector2(0.5f, 0.5f);
            textRt.anchoredPosition = new Vector2(0f, 0f);
            // A fixed 500 by 30 box centred on the bar, so on a 250-wide sub bar the text can run
            // past the bar's edges.
            textRt.sizeDelta = new Vector2(500f, 30f); // Wider to allow text to grow
            nameText = nameObj.AddComponent<Text>();
            nameText.alignment = TextAnchor.MiddleCenter;
            nameText.color = Color.white;
            nameText.fontSize = 20;

            // Apply native font
            if (_valheimFont != null)
                nameText.font = _valheimFont;
            else
                nameText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");

            // Shadow for text
            Shadow shadow = nameObj.AddComponent<Shadow>();
            shadow.effectColor = Color.black;
            // Offsets the black copy 1 unit right and 1 unit down.
            shadow.effectDistance = new Vector2(1, -1);
        }

        public void LateUpdate()
        {
            if (Hud.instance == null) return;
            // The heart counts as alive only while it exists and its health is above zero; only
            // then are its position and sub-boss references refreshed.
            if (_activeHeart != null && _activeHeart.m_health > 0)
            {
                _heartPosition = _activeHeart.transform.position;
                
                // Keep track of sub-bosses while heart is alive
                if (_activeHeart.m_subBoss1 != null)
                    _trackedSubBoss1 = _activeHeart.m_subBoss1;
                // Null sub-bosses on the heart do not overwrite references already held.
                if (_activeHeart.m_subBoss2 != null)
                    _trackedSubBoss2 = _activeHeart.m_subBoss2;
            }
            
            bool hasHeart = _activeHeart != null && _activeHeart.m_health > 0;
            bool hasSb1 = _trackedSubBoss1 != null && !_trackedSubBoss1.IsDead();
            bool hasSb2 = _trackedSubBoss2 != null && !_trackedSubBoss2.IsDead();

            // Hide completely if both main boss and all sub-bosses are dead
            if (!hasHeart && !hasSb1 && !hasSb2)
            {
                // Hides the UI once all three bosses are gone; after that the UI reappears only
                // for a new living boss.
                if (_uiRoot != null && _uiRoot.activeSelf) _uiRoot.SetActive(false);
                return;
            }

            // Distance Check: Hide if player is >100m away
            if (Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, _heartPosition) > 100f)
            {
                // Skipped when there is no local player, so the UI can show without one. Until a
                // heart has been registered, the position is zero.
                if (_uiRoot != null && _uiRoot.activeSelf) _uiRoot.SetActive(false);
                return;
            }

            // Builds the UI here when RegisterHeart ran before the HUD existed; the second check
            // stops the update if the HUD root is still missing.
            if (_uiRoot == null) CreateUI();
            if (_uiRoot == null) return;
            if (!_uiRoot.activeSelf) _uiRoot.SetActive(true);

            UpdateBars(hasHeart, hasSb1, hasSb2);
        }

        /// <summary>
        /// Each bar's size, position and font are set in every layout branch that uses it, so a bar
        /// enlarged after the heart dies is reset once the heart is alive again.
        /// </summary>
        private void UpdateBars(bool heartAlive, bool sb1Alive, bool sb2Alive)
        {
            // Main Boss Bar Update
            if (heartAlive)
            {
                _mainBossBar.gameObject.SetActive(true);
                
                float heartHealth = _activeHeart.m_health;
                float heartMaxHealth = _activeHeart.m_maxHealth;
                
                _mainBossFill.color = GetBiomeColor(_activeHeart.CurrentBiome);
                _mainBossName.text = "Blighted World Heart";
                UpdateFill(_mainBossFill, heartHealth, heartMaxHealth);
            }
            else
            {
                _mainBossBar.gameObject.SetActive(false);
            }

            // Adjust Y pos of sub bosses to avoid overlapping
            float yOffset = heartAlive ? -50f : 0f;

            // Sub Boss 1 Bar Update
            if (sb1Alive)
            {
                _subBoss1Bar.gameObject.SetActive(true);
                _subBoss1Name.text = GetLocalizedBlightedName(_trackedSubBoss1.m_name);
                _subBoss1Fill.color = new Color(0.2f, 0.6f, 1f, 1f); // Standard boss blue
                
                UpdateFill(_subBoss1Fill, _trackedSubBoss1.GetHealth(), _trackedSubBoss1.GetMaxHealth());
            }
            else
            {
                _subBoss1Bar.gameObject.SetActive(false);
            }

            // Sub Boss 2 Bar Update
            if (sb2Alive)
            {
                _subBoss2Bar.gameObject.SetActive(true);
                _subBoss2Name.text = GetLocalizedBlightedName(_trackedSubBoss2.m_name);
                _subBoss2Fill.color = new Color(0.2f, 0.6f, 1f, 1f); // Standard boss blue
                
                UpdateFill(_subBoss2Fill, _trackedSubBoss2.GetHealth(), _trackedSubBoss2.GetMaxHealth());
            }
            else
            {
                _subBoss2Bar.gameObject.SetActive(false);
            }

            // Dynamic Centering and Scaling for Sub Bosses
            if (sb1Alive && sb2Alive)
            {
                // Both sub-bosses alive: standard size on left/right
                _subBoss1Bar.sizeDelta = new Vector2(250f, 20f);
                _subBoss1Bar.anchoredPosition = new Vector2(-200f, yOffset);
                _subBoss1Name.fontSize = 20;

                _subBoss2Bar.sizeDelta = new Vector2(250f, 20f);
                _subBoss2Bar.anchoredPosition = new Vector2(200f, yOffset);
                _subBoss2Name.fontSize = 20;
            }
            else if (sb1Alive && !sb2Alive && !heartAlive)
            {
                // Only Sub Boss 1 remains (after main heart dies) -> center, thicker, bigger text
                _subBoss1Bar.sizeDelta = new Vector2(600f, 30f);
                _subBoss1Bar.anchoredPosition = new Vector2(0f, 0f);
                _subBoss1Name.fontSize = 24;
            }
            else if (!sb1Alive && sb2Alive && !heartAlive)
            {
                // Only Sub Boss 2 remains
                _subBoss2Bar.sizeDelta = new Vector2(600f, 30f);
                _subBoss2Bar.anchoredPosition = new Vector2(0f, 0f);
                _subBoss2Name.fontSize = 24;
            }
            else if (sb1Alive && !sb2Alive && heartAlive)
            {
                // Only Sub Boss 1 remains AND main heart alive -> center with standard thickness/text
                _subBoss1Bar.sizeDelta = new Vector2(250f, 20f);
                _subBoss1Bar.anchoredPosition = new Vector2(0f, yOffset);
                _subBoss1Name.fontSize = 20;
            }
            else if (!sb1Alive && sb2Alive && heartAlive)
            {
                // Only Sub Boss 2 remains AND main heart alive
                _subBoss2Bar.sizeDelta = new Vector2(250f, 20f);
                _subBoss2Bar.anchoredPosition = new Vector2(0f, yOffset);
                _subBoss2Name.fontSize = 20;
            }
        }

        private void UpdateFill(Image fill, float current, float max)
        {
            // Health 750 of 3000 gives 0.25; a max of zero gives 0; values above max clamp to 1
            // and negative values clamp to 0.
            float percent = Mathf.Clamp01((max > 0) ? (current / max) : 0f);
            fill.transform.localScale = new Vector3(percent, 1f, 1f);
        }

        private string GetLocalizedBlightedName(string rawName)
        {
            // Null or empty names get a fixed fallback label instead of a localization lookup.
            if (string.IsNullOrEmpty(rawName)) return "Blighted Unknown";

            bool isAlreadyBlighted = rawName.StartsWith("Blighted");

            // Names that already start with "Blighted" are returned as they are, without
            // localization and without a second prefix.
            if (isAlreadyBlighted) return rawName;

            string locName = Localization.instance.Localize(rawName);
            return "Blighted " + locName;
        }

        private Color GetBiomeColor(Heightmap.Biome biome)
        {
            // Any biome value not listed here, including combined values, falls to white.
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return new Color(0.2f, 0.8f, 0.2f); // Green
                case Heightmap.Biome.BlackForest: return new Color(0.5f, 0.1f, 0.8f); // Purple
                case Heightmap.Biome.Swamp: return new Color(0.4f, 0.3f, 0.1f); // Dark Brown
                case Heightmap.Biome.Mountain: return new Color(0.8f, 0.9f, 1f); // Light Blue/White
                case Heightmap.Biome.Plains: return new Color(0.9f, 0.7f, 0.2f); // Yellow/Orange
                case Heightmap.Biome.Mistlands: return new Color(0.3f, 0.1f, 0.5f); // Dark Purple
                case Heightmap.Biome.AshLands: return new Color(1f, 0.2f, 0f); // Red/Orange
                case Heightmap.Biome.DeepNorth: return new Color(0.9f, 0.9f, 1f); // White/Blue
                default: return Color.white;
            }
        }
    }
}
