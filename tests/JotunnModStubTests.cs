/*
 * Drives the 001_JotunnModStub plug-in's changes to the achievements screen: every achievement is
 * listed even when secret, and stat rows made by CreateStatRow get a localized name, a "have /
 * need" progress text and grey text until met. Window builds an inactive row prefab with two
 * TMP_Text children and spawns the GUI around it. LastRow reads the newest child of the list root,
 * so each CreateStatRow call is checked right after it adds its row.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Xunit;

public class JotunnModStubTests
{
    static AchievementsGui Window()
    {
        Start.Plugin("001_JotunnModStub");
        GameObject prefab = new("Row");
        // The prefab is inactive, so the later activeSelf assert shows that CreateStatRow
        // activates the row it instantiates.
        prefab.SetActive(false);
        AchievementDetailUnlockCondition row = prefab.AddComponent<AchievementDetailUnlockCondition>();
        row.StatName = new GameObject("StatName").AddComponent<TMP_Text>();
        row.Progress = new GameObject("Progress").AddComponent<TMP_Text>();
        row.StatName.transform.SetParent(prefab.transform);
        row.Progress.transform.SetParent(prefab.transform);
        return Start.Spawn<AchievementsGui>(gui =>
        {
            gui.m_achievementDetailsElementPrefab = prefab;
            gui.m_achievementDetailsListRoot = new GameObject("List").transform;
        });
    }

    static AchievementDetailUnlockCondition LastRow(AchievementsGui gui)
        => gui.m_achievementDetailsListRoot.GetChild(gui.m_achievementDetailsListRoot.childCount - 1).GetComponent<AchievementDetailUnlockCondition>();

    [Fact]
    public void NoAchievementIsSecretAndUnmetRowsAreGrey()
    {
        Start.Plugin("001_JotunnModStub");
        Achievements achievements = Start.Spawn<Achievements>();
        // Two of the three achievements are secret, so m_shown holding all 3 after Initialize
        // shows that none was held back.
        achievements.m_achievementLists.Add(new Achievements.AchievementList { m_achievements = { new() { m_name = "a", m_isSecret = true }, new() { m_name = "b" } } });
        achievements.m_achievementLists.Add(new Achievements.AchievementList { m_achievements = { new() { m_name = "c", m_isSecret = true } } });
        achievements.Initialize();
        Assert.Equal(3, achievements.m_shown.Count);

        // A bare stat name is looked up under the stat_ prefix, so this key makes the row read
        // "Deaths".
        Localization.instance.m_translations["stat_Deaths"] = "Deaths";
        AchievementsGui gui = Window();
        gui.CreateStatRow("Deaths", 2, 5);
        Assert.Equal(1, gui.m_achievementDetailsListRoot.childCount);
        AchievementDetailUnlockCondition row = LastRow(gui);
        Assert.True(row.gameObject.activeSelf);
        Assert.Equal("Deaths", row.StatName.text);
        Assert.Equal("2 / 5", row.Progress.text);
        // 2 of 5 is unmet, so both texts turn grey.
        Assert.Equal(Color.gray, row.StatName.color);
        Assert.Equal(Color.gray, row.Progress.color);
    }

    [Fact]
    public void StatNamesFallBackAndMetRowsAreTheGames()
    {
        AchievementsGui gui = Window();
        Localization.instance.m_translations["custom_key"] = "Custom";
        // A name that already starts with $ is translated as given, with no stat_ prefix added.
        gui.CreateStatRow("$custom_key", 1, 3);
        Assert.Equal("Custom", LastRow(gui).StatName.text);

        // An empty translation counts as missing, and the row falls back to the raw "$stat_Jumps"
        // token.
        Localization.instance.m_translations["stat_Jumps"] = "";
        gui.CreateStatRow("Jumps", 1, 3);
        Assert.Equal("$stat_Jumps", LastRow(gui).StatName.text);

        // At 3 of 3 the row is met and keeps white text, and the rows pile up to three after three
        // calls.
        gui.CreateStatRow("$custom_key", 3, 3);
        AchievementDetailUnlockCondition met = LastRow(gui);
        Assert.Equal(Color.white, met.StatName.color);
        Assert.Equal("3 / 3", met.Progress.text);
        Assert.Equal(3, gui.m_achievementDetailsListRoot.childCount);
    }
}
