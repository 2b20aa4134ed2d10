// Stand-in for the game's screen parts and text: MessageHud (centre and corner messages, unlock notes),
// DamageText (damage numbers), Hud (the HUD root), InventoryGui (the crafting tabs) and
// Localization. Nothing is drawn: each keeps what it showed so tests can read what a player sees.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class MessageHud : Singleton<MessageHud>
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public class Shown
    {
        public MessageType m_type;
        public string m_text;
        public override string ToString() => m_type + ": " + m_text;
    }

    /// <summary>Every message shown, localized, oldest first.</summary>
    public List<Shown> m_shown = new List<Shown>();

    public string GetLastMessage() => m_shown.Count > 0 ? m_shown[m_shown.Count - 1].m_text : null;

    /// <summary>Every unlock note (new recipe, new item) queued, as "topic description", oldest first.</summary>
    public List<string> m_unlocks = new List<string>();

    public void QueueUnlockMsg(Sprite icon, string topic, string description) => m_unlocks.Add(topic + " " + description);

    /// <summary>Localizes the text for the selected language and shows it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance.Localize(text ?? "");
        if (amount > 1) shown += " x" + amount;
        m_shown.Add(new Shown { m_type = type, m_text = shown });
    }
}

public class DamageText : Singleton<DamageText>
{
    public enum TextType
    {
        Normal,
    }

    public class Shown
    {
        public float m_damage;
    }

    /// <summary>Every number shown (its damage), oldest first.</summary>
    public List<Shown> m_shown = new List<Shown>();

    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false)
    {
        m_shown.Add(new Shown { m_damage = dmg });
    }
}

/// <summary>The HUD: a root object holding a Text that carries the game's font.</summary>
public class Hud : Singleton<Hud>
{
    public GameObject m_rootObject;

    protected override void Awake()
    {
        base.Awake();
        m_rootObject = new GameObject("hudroot");
        m_rootObject.transform.SetParent(transform, false);
        GameObject label = new GameObject("HealthText");
        label.transform.SetParent(m_rootObject.transform, false);
        Text text = label.AddComponent<Text>();
        text.font = new Font { name = "AveriaSerifLibre-Bold" };
        text.fontSize = 18;
    }
}

/// <summary>The crafting window; OnTabCraftPressed / OnTabUpgradePressed pick the tab.</summary>
public class InventoryGui : Singleton<InventoryGui>
{
    private bool m_upgradeTab;

    public void OnTabCraftPressed() => m_upgradeTab = false;
    public void OnTabUpgradePressed() => m_upgradeTab = true;
    public bool InCraftTab() => !m_upgradeTab;
}

/// <summary>
/// Text in the selected language. Each $token is looked up in what Jotunn registered for the
/// selected language, then for English, then in the game's own English words (the content's
/// names); an unknown token comes back as [token]. Then $1, $2, ... are replaced by the words.
/// </summary>
public class Localization
{
    public static Localization m_instance;

    public static Localization instance
    {
        get
        {
            if (m_instance == null) m_instance = new Localization();
            return m_instance;
        }
    }

    /// <summary>The game's own English words, token without '$' to text.</summary>
    internal static readonly Dictionary<string, string> s_gameWords = new Dictionary<string, string>();

    private string m_language = "English";

    public void SetLanguage(string language) => m_language = string.IsNullOrEmpty(language) ? "English" : language;

    public string Localize(string text) => Localize(text, Array.Empty<string>());

    public string Localize(string text, params string[] words)
    {
        if (text == null) return null;
        StringBuilder sb = new StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            // A token is '$' followed by a letter or '_', then letters, digits and '_'.
            if (text[i] == '$' && i + 1 < text.Length && (char.IsLetter(text[i + 1]) || text[i + 1] == '_'))
            {
                int end = i + 1;
                while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
                sb.Append(Translate(text.Substring(i + 1, end - i - 1)));
                i = end;
            }
            else
            {
                sb.Append(text[i]);
                i++;
            }
        }
        string result = sb.ToString();
        if (words != null)
            for (int w = 0; w < words.Length; w++)
                result = result.Replace("$" + (w + 1), words[w]);
        return result;
    }

    private string Translate(string token)
    {
        Jotunn.Managers.LocalizationManager jotunn = Jotunn.Managers.LocalizationManager.Instance;
        if (jotunn != null)
        {
            if (jotunn.TryTranslate(m_language, token, out string text)) return text;
            if (m_language != "English" && jotunn.TryTranslate("English", token, out text)) return text;
        }
        if (s_gameWords.TryGetValue(token, out string word)) return word;
        return "[" + token + "]";
    }
}
