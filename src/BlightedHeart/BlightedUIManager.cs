/*
 * Draws a custom boss HUD under Valheim's Hud root: one wide bar for a registered heart and two
 * narrower bars for its two defensive sub-bosses. RegisterHeart records the heart and builds the
 * UI if Hud.instance already exists. Each LateUpdate refreshes the cached heart position and
 * sub-boss references while the heart lives. It then shows or hides the whole root depending on
 * whether anything tracked is alive and whether the local player is within 100 units of the cached
 * position. UpdateBars toggles each bar, scales its fill and rearranges the sub-bars for whichever
 * combination is still alive. Because the sub-boss cache and the position are not cleared when the
 * heart dies or unregisters, the sub-bosses keep their bars afterwards.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BlightedHeart
{
    public class BlightedUIManager : MonoBehaviour
    {
        /// <summary>
        /// Assigned in every Awake, so the most recently awakened component is the one Instance
        /// returns.
        /// </summary>
        private static BlightedUIManager _instance;
        public static BlightedUIManager Instance => _instance;

        private GameObject _uiRoot;
        /// <summary>
        /// Drives the main bar; becomes null only through UnregisterHeart with this same heart.
        /// </summary>
        private BlightedWorldHeartAI _activeHeart;
        
        // Persistent cache for defensive sub-bosses
        private Character _trackedSubBoss1;
        private Character _trackedSubBoss2;
        /// <summary>
        /// Last known heart position for the 100-unit distance check; it keeps its value after the
        /// heart is gone and stays at the origin until a heart is registered.
        /// </summary>
        private Vector3 _heartPosition = Vector3.zero;

        /// <summary>
        /// This and the other bar triples are filled by CreateHealthBar's out parameters and stay
        /// null until CreateUI succeeds.
        /// </summary>
        private RectTransform _mainBossBar;
        private Image _mainBossFill;
        private Text _mainBossName;
        
        private RectTransform _subBoss1Bar;
        private Image _subBoss1Fill;
        private Text _subBoss1Name;
        
        private RectTransform _subBoss2Bar;
        private Image _subBoss2Fill;
        private Text _subBoss2Name;
        
        /// <summary>
        /// Null when no Text exists under the HUD root, in which case CreateHealthBar falls back to
        /// Arial.
        /// </summary>
        private Font _valheimFont;

        public void Awake()
        {
            _instance = this;
        }

        /// <summary>
        /// Replacing the heart does not reset the sub-boss cache; the old sub-bosses stay tracked
        /// until the new heart supplies non-null ones.
        /// </summary>
        public void RegisterHeart(BlightedWorldHeartAI heart)
        {
            _activeHeart = heart;
            if (_activeHeart != null)
            {
                _heartPosition = _activeHeart.transform.position;
            }

            // The UI is built at most once here; if the Hud is not ready yet, LateUpdate builds it
            // later.
            if (_uiRoot == null && Hud.instance != null)
            {
                CreateUI();
            }
        }

        public void UnregisterHeart(BlightedWorldHeartAI heart)
        {
            // The identity check keeps a late unregister from an older heart from dropping a newer
            // registered one.
            if (_activeHeart == heart)
            {
                _activeHeart = null;
            }
        }

        private void CreateUI()
        {
            // Returning early leaves _uiRoot null, so LateUpdate retries on a later frame.
            if (Hud.instance == null || Hud.instance.m_rootObject == null) return;
            
            // Extract font from native Valheim HUD
            var vanillaText = Hud.instance.m_rootObject.GetComponentInChildren<Text>(true);
            // GetComponentInChildren(true) also searches inactive children, so a font is found
            // even when that HUD text is hidden.
            if (vanillaText != null)
            {
                _valheimFont = vanillaText.font;
            }

            // The root has no size of its own; children anchor to its top-center point, 50 px
            // below the top of the HUD root.
            _uiRoot = new GameObject("BlightedCustomBossUI");
            _uiRoot.transform.SetParent(Hud.instance.m_rootObject.transform, false);
            
            var rootRt = _uiRoot.AddComponent<RectTransform>();
            rootRt.anchorMin = new Vector2(0.5f, 1f);
            rootRt.anchorMax = new Vector2(0.5f, 1f);
            rootRt.pivot = new Vector2(0.5f, 1f);
            rootRt.anchoredPosition = new Vector2(0, -50); // Below vanilla boss bar
            
            // Main Boss Bar (Heart)
            CreateHealthBar("MainBossBar", _uiRoot.transform, new Vector2(0, 0), new Vector2(600, 30), out _mainBossBar, out _mainBossFill, out _mainBossName);
            
            // Defensive Sub-Boss 1
            CreateHealthBar("SubBoss1Bar", _uiRoot.transform, new Vector2(-200, -50), new Vector2(250, 20), out _subBoss1Bar, out _subBoss1Fill, out _subBoss1Name);
            
            // Defensive Sub-Boss 2
            CreateHealthBar("SubBoss2Bar", _uiRoot.transform, new Vector2(200, -50), new Vector2(250, 20), out _subBoss2Bar, out _subBoss2Fill, out _subBoss2Name);
            
            // Starts hidden; LateUpdate activates it once something tracked is alive and near.
            _uiRoot.SetActive(false);
        }

        /// <summary>
        /// Children render in sibling order: gold trim first, black background over it, then the
        /// fill, then the name text on top. The bar hangs from a top-center pivot, so a negative y
        /// in anchoredPos moves it down.
        /// </summary>
        private void CreateHealthBar(string name, Transform parent, Vector2 anchoredPos, Vector2 size, out RectTransform rootRt, out Image fill, out Text nameText)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            rootRt = go.AddComponent<RectTransform>();
            rootRt.anchorMin = new Vector2(0.5f, 1f);
            rootRt.anchorMax = new Vector2(0.5f, 1f);
            rootRt.pivot = new Vector2(0.5f, 1f);
            rootRt.anchoredPosition = anchoredPos;
            rootRt.sizeDelta = size;

            // Gold border (Trim)
            var trim = new GameObject("Trim");
            trim.transform.SetParent(go.transform, false);
            var trimRt = trim.AddComponent<RectTransform>();
            trimRt.anchorMin = Vector2.zero;
            trimRt.anchorMax = Vector2.one;
            // Extends the trim 2 px past each edge, so a 600x30 bar gets a 604x34 gold frame
            // around it.
            trimRt.offsetMin = new Vector2(-2, -2); // Border thickness
            trimRt.offsetMax = new Vector2(2, 2);
            var trimImg = trim.AddComponent<Image>();
            trimImg.color = new Color(1f, 0.84f, 0f, 1f); // Gold

            // Background (Black)
            var bkg = new GameObject("Bkg");
            bkg.transform.SetParent(go.transform, false);
            var bkgRt = bkg.AddComponent<RectTransform>();
            bkgRt.anchorMin = Vector2.zero;
            bkgRt.anchorMax = Vector2.one;
            // With stretch anchors, a zero sizeDelta makes the background exactly cover the bar.
            bkgRt.sizeDelta = Vector2.zero;
            var bkgImg = bkg.AddComponent<Image>();
            bkgImg.color = new Color(0f, 0f, 0f, 0.9f);

            // Fill
            var fillGo = new GameObject("Fill");
            fillGo.transform.SetParent(go.transform, false);
            var fillRt = fillGo.AddComponent<RectTransform>();
            fillRt.anchorMin = new Vector2(0, 0);
            fillRt.anchorMax = new Vector2(1, 1);
            fillRt.sizeDelta = Vector2.zero;
            // The left-edge pivot makes UpdateFill's x scale shrink toward the left; a scale of
            // 0.25 on a 600 px bar leaves 150 px filled from the left edge.
            fillRt.pivot = new Vector2(0f, 0.5f); 
            fill = fillGo.AddComponent<Image>();
            // UpdateBars overwrites this every frame the bar is shown.
            fill.color = Color.magenta; // Placeholder color

            // Name Text
            var nameGo = new GameObject("NameText");
            nameGo.transform.SetParent(go.transform, false);
            var nameTextRt = nameGo.AddComponent<RectTransform>();
            nameTextRt.anchorMin = Vector2.zero;
            nameTextRt.anchorMax = Vector2.one;
            nameTextRt.pivot = new Vector2(0.5f, 0.5f);
            // Insets the text 4 px from the left and right and lets it reach 2 px above and below
            // the bar.
            nameTextRt.offsetMin = new Vector2(4, -2);
            nameTextRt.offsetMax = new Vector2(-4, 2);
            
            nameText = nameGo.AddComponent<Text>();
            nameText.alignment = TextAnchor.MiddleCenter;
            nameText.color = Color.white;
            nameText.fontSize = 20;
            // Multi-line wrapping configuration
            nameText.horizontalOverflow = HorizontalWrapMode.Wrap;
            nameText.verticalOverflow = VerticalWrapMode.Truncate;
            
            // Let the text shrink its font size to fit the bar without truncation
            nameText.resizeTextForBestFit = true;
            nameText.resizeTextMinSize = 10;
            // The best-fit cap starts equal to the font size; FitName keeps the two matched when
            // UpdateBars changes fontSize.
            nameText.resizeTextMaxSize = nameText.fontSize;
            
            if (_valheimFont != null)
            {
                nameText.font = _valheimFont;
            }
            else
            {
                nameText.font = Resources.GetBuiltinResource<Font>("Arial.ttf"); // Built-in fallback
            }
            
            // Add text shadow for better visibility
            var shadow = nameGo.AddComponent<Shadow>();
            shadow.effectColor = Color.black;
            shadow.effectDistance = new Vector2(1f, -1f);
        }

        public void LateUpdate()
        {
            // No HUD means nothing to attach to or update.
            if (Hud.instance == null) return;
            
            // Update cache if the main heart is still alive
            if (_activeHeart != null && _activeHeart.m_health > 0)
            {
                _heartPosition = _activeHeart.transform.position;
                // Only non-null values replace the cache, so a sub-boss the heart no longer
                // references stays tracked; IsDead then decides whether it still shows.
                if (_activeHeart.m_subBoss1 != null) _trackedSubBoss1 = _activeHeart.m_subBoss1;
                if (_activeHeart.m_subBoss2 != null) _trackedSubBoss2 = _activeHeart.m_subBoss2;
            }
            
            // Computed after the cache refresh, so all three flags describe the same frame.
            bool heartAlive = _activeHeart != null && _activeHeart.m_health > 0;
            bool sb1Alive = _trackedSubBoss1 != null && !_trackedSubBoss1.IsDead();
            bool sb2Alive = _trackedSubBoss2 != null && !_trackedSubBoss2.IsDead();

            // Hides the UI once nothing tracked is alive; the bars are not destroyed and can
            // return if a live heart is registered.
            if (!heartAlive && !sb1Alive && !sb2Alive)
            {
                if (_uiRoot != null && _uiRoot.activeSelf)
                {
                    _uiRoot.SetActive(false);
                }
                return;
            }

            // Distance check based on main crystal cache
            if (Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, _heartPosition) > 100f)
            {
                if (_uiRoot != null && _uiRoot.activeSelf)
                {
                    _uiRoot.SetActive(false);
                }
                return;
            }

            // Lazy creation covers a heart that was registered before the Hud existed.
            if (_uiRoot == null)
            {
                CreateUI();
            }

            // Still null when the Hud root is missing; the next frame tries again.
            if (_uiRoot == null) return;

            if (!_uiRoot.activeSelf)
            {
                _uiRoot.SetActive(true);
            }

            UpdateBars(heartAlive, sb1Alive, sb2Alive);
        }

        private void UpdateBars(bool heartAlive, bool sb1Alive, bool sb2Alive)
        {
            // Update Main Boss (Crystal)
            if (heartAlive)
            {
                _mainBossBar.gameObject.SetActive(true);
                float h = _activeHeart.m_health;
                float maxH = _activeHeart.m_maxHealth;
                
                // Recolored every frame, so a change in CurrentBiome shows immediately.
                _mainBossFill.color = GetBiomeColor(_activeHeart.CurrentBiome);
                _mainBossName.text = BlightedText.L(BlightedText.HeartName);
                UpdateFill(_mainBossFill, h, maxH);
            }
            else
            {
                _mainBossBar.gameObject.SetActive(false);
            }

            // Update Sub-Boss 1
            if (sb1Alive)
            {
                _subBoss1Bar.gameObject.SetActive(true);
                _subBoss1Name.text = GetLocalizedBlightedName(_trackedSubBoss1.m_name);
                _subBoss1Fill.color = new Color(0.2f, 0.6f, 1f, 1f);
                // Sub-boss fills are the same fixed blue, unlike the heart's biome-dependent
                // color.
                UpdateFill(_subBoss1Fill, _trackedSubBoss1.GetHealth(), _trackedSubBoss1.GetMaxHealth());
            }
            else
            {
                _subBoss1Bar.gameObject.SetActive(false);
            }

            // Update Sub-Boss 2
            if (sb2Alive)
            {
                _subBoss2Bar.gameObject.SetActive(true);
                _subBoss2Name.text = GetLocalizedBlightedName(_trackedSubBoss2.m_name);
                _subBoss2Fill.color = new Color(0.2f, 0.6f, 1f, 1f);
                UpdateFill(_subBoss2Fill, _trackedSubBoss2.GetHealth(), _trackedSubBoss2.GetMaxHealth());
            }
            else
            {
                _subBoss2Bar.gameObject.SetActive(false);
            }

            // Dynamic coordinates and font scaling based on living entities
            float subYOffset = heartAlive ? -50f : 0f;

            // Both alive: side by side at x = ±200. One alive with the heart dead: it takes the
            // main bar's 600x30 slot at font 24. One alive with the heart alive: it is centered
            // under the main bar at 250x20. When neither sub-boss lives, no case applies and their
            // hidden bars keep their last layout.
            if (sb1Alive && sb2Alive)
            {
                _subBoss1Bar.sizeDelta = new Vector2(250, 20);
                _subBoss1Bar.anchoredPosition = new Vector2(-200f, subYOffset);
                _subBoss1Name.fontSize = 20;

                _subBoss2Bar.sizeDelta = new Vector2(250, 20);
                _subBoss2Bar.anchoredPosition = new Vector2(200f, subYOffset);
                _subBoss2Name.fontSize = 20;
            }
            else if (sb1Alive && !sb2Alive && !heartAlive)
            {
                _subBoss1Bar.sizeDelta = new Vector2(600, 30);
                _subBoss1Bar.anchoredPosition = new Vector2(0f, 0f);
                _subBoss1Name.fontSize = 24;
            }
            else if (!sb1Alive && sb2Alive && !heartAlive)
            {
                _subBoss2Bar.sizeDelta = new Vector2(600, 30);
                _subBoss2Bar.anchoredPosition = new Vector2(0f, 0f);
                _subBoss2Name.fontSize = 24;
            }
            else if (sb1Alive && !sb2Alive && heartAlive)
            {
                _subBoss1Bar.sizeDelta = new Vector2(250, 20);
                _subBoss1Bar.anchoredPosition = new Vector2(0f, subYOffset);
                _subBoss1Name.fontSize = 20;
            }
            else if (!sb1Alive && sb2Alive && heartAlive)
            {
                _subBoss2Bar.sizeDelta = new Vector2(250, 20);
                _subBoss2Bar.anchoredPosition = new Vector2(0f, subYOffset);
                _subBoss2Name.fontSize = 20;
            }

            // Keep the best-fit maximum in step with the current font size
            FitName(_mainBossName);
            FitName(_subBoss1Name);
            FitName(_subBoss2Name);
        }

        // Acts only when dimensions change to prevent performance overhead
        private static void FitName(Text t)
        {
            // Writes only on change; the same size is set every frame, and this check avoids
            // reassigning the cap each time.
            if (t != null && t.resizeTextMaxSize != t.fontSize)
            {
                t.resizeTextMaxSize = t.fontSize;
            }
        }

        private void UpdateFill(Image fill, float current, float max)
        {
            // For example, 300 of 1200 gives 0.25. A max of 0 gives 0, and a current value above
            // max or below zero is clamped into 0..1.
            float pct = Mathf.Clamp01(max > 0 ? current / max : 0f);
            fill.transform.localScale = new Vector3(pct, 1f, 1f);
        }

        private string GetLocalizedBlightedName(string rawName)
        {
            // An empty or null name is shown as the Blighted format around the localized unknown
            // text.
            if (string.IsNullOrEmpty(rawName)) return BlightedText.L(BlightedText.HudBlighted, BlightedText.L(BlightedText.HudUnknown));
            // Names already starting with "Blighted" are returned unchanged, without localization.
            if (rawName.StartsWith("Blighted")) return rawName; // Already prefixed
            // Otherwise the raw name is localized first and then passed into the Blighted format.
            return BlightedText.L(BlightedText.HudBlighted, BlightedText.L(rawName));
        }

        private Color GetBiomeColor(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return new Color(0.2f, 0.8f, 0.2f); // Green
                case Heightmap.Biome.BlackForest: return new Color(0.5f, 0.1f, 0.8f); // Purple
                case Heightmap.Biome.Swamp: return new Color(0.45f, 0.85f, 0.15f); // Light Green Acid
                case Heightmap.Biome.Mountain: return new Color(0.8f, 0.9f, 1f); // White/Blue
                case Heightmap.Biome.Plains: return new Color(0.9f, 0.7f, 0.2f); // Dark Yellow
                case Heightmap.Biome.Mistlands: return new Color(0.65f, 0.4f, 1f); // Epic Bluish-Purple
                case Heightmap.Biome.AshLands: return new Color(1f, 0.2f, 0f); // Red/Orange Magma
                case Heightmap.Biome.DeepNorth: return new Color(0.9f, 0.9f, 1f); // Ice
                // Any biome not listed above gets a white fill.
                default: return Color.white;
            }
        }
    }
}
