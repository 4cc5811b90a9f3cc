/*
 * Checks that the 005_KinderDeath plug-in lowers skills on death but not below five levels under
 * each skill's best level, which it keeps as a whole number in the player's custom data. The test
 * also checks that the game's skills-lowered message is shown top left.
 */
using UnityEngine;
using Xunit;

public class KinderDeathTests
{
    [Fact]
    public void DeathCostsNoMoreThanFiveLevelsBelowTheBest()
    {
        Start.Plugin("005_KinderDeath");
        MessageHud hud = Start.Spawn<MessageHud>();
        Player player = Start.Spawn<Player>();
        Skills skills = player.GetSkills();
        Skills.Skill swords = new() { m_level = 30.4f, m_accumulator = 0.7f };
        Skills.Skill bows = new() { m_level = 10f };
        skills.m_skillData[Skills.SkillType.Swords] = swords;
        skills.m_skillData[Skills.SkillType.Bows] = bows;

        // For swords, the best of 30.4 is stored as "30", giving a floor of 25, so 30.4 × 0.75 =
        // 22.8 is lifted to 25 and the accumulator is cleared. For bows, 10 × 0.75 = 7.5 stays
        // above its floor of 5.
        skills.LowerAllSkills(0.25f);
        Assert.Equal(25f, swords.m_level);
        Assert.Equal(0f, swords.m_accumulator);
        Assert.Equal(7.5f, bows.m_level);
        Assert.Equal("30", player.m_customData["KinderDeathSwords"]);
        Assert.Equal((MessageHud.MessageType.TopLeft, "$msg_skills_lowered"), hud.m_shown[^1]);

        // The record only rises: a lower level keeps the old best as the floor.
        skills.LowerAllSkills(0.25f);
        Assert.Equal(25f, swords.m_level);
        Assert.Equal("30", player.m_customData["KinderDeathSwords"]);

        // 40.9 sets a new best of 40, so 40.9 × 0.5 = 20.45 is lifted to the new floor of 35.
        swords.m_level = 40.9f;
        skills.LowerAllSkills(0.5f);
        Assert.Equal("40", player.m_customData["KinderDeathSwords"]);
        Assert.Equal(35f, swords.m_level);
        Object.Destroy(player.gameObject);
        Object.Destroy(hud.gameObject);
    }
}
