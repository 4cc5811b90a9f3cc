// Stand-in for the game's achievements, their window, the localisation and the UI text that the
// rows use: fields the plug-ins read and write, plain bodies for the patched methods.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public enum PlayerStatType { Deaths, Jumps, Builds, EnemyKills, ItemsPickedUp }

public class Achievements : MonoBehaviour
{
    public class Achievement
    {
        public string m_name;
        public bool m_isSecret;
    }

    public class AchievementList
    {
        public List<Achievement> m_achievements = new();
    }

    public List<AchievementList> m_achievementLists = new();
    /// <summary>The achievements the window lists: all but the secret ones.</summary>
    public readonly List<Achievement> m_shown = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize()
    {
        m_shown.Clear();
        foreach (AchievementList list in m_achievementLists)
            foreach (Achievement achievement in list.m_achievements)
                if (!achievement.m_isSecret) m_shown.Add(achievement);
    }
}

public class AchievementDetailUnlockCondition : MonoBehaviour
{
    public TMPro.TMP_Text StatName;
    public TMPro.TMP_Text Progress;
}

public class AchievementsGui : MonoBehaviour
{
    public GameObject m_achievementDetailsElementPrefab;
    public Transform m_achievementDetailsListRoot;

    /// <summary>Adds one requirement's row to the details list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateStatRow(string statKey, float currentAmount, float totalAmount)
    {
        GameObject row = Instantiate(m_achievementDetailsElementPrefab, m_achievementDetailsListRoot);
        row.SetActive(true);
        AchievementDetailUnlockCondition ui = row.GetComponent<AchievementDetailUnlockCondition>();
        ui.StatName.text = Localization.instance.Localize(statKey);
        ui.Progress.text = $"{Mathf.Min(currentAmount, totalAmount)} / {totalAmount}";
    }
}

public class Localization
{
    public static Localization instance { get; } = new();
    public readonly Dictionary<string, string> m_translations = new();

    /// <summary>Replaces each $word by its translation; a word with none stays as written.</summary>
    public string Localize(string text)
        => Regex.Replace(text ?? "", @"\$[A-Za-z0-9_]+", m => m_translations.TryGetValue(m.Value.Substring(1), out string t) ? t : m.Value);
}

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
    }
}
