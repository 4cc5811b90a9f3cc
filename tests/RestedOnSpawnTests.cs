/*
 * Checks that the 006_RestedOnSpawn plug-in sets the Resting effect's time to 20 once comfort
 * reaches 2 after a spawn. Later changes to that time are kept, and the effect is set again after
 * a respawn.
 */
using UnityEngine;
using Xunit;

public class RestedOnSpawnTests
{
    [Fact]
    public void RestedGetsTwentySecondsOncePerSpawnWhenComfortable()
    {
        Start.Plugin("006_RestedOnSpawn");
        Player player = Start.Spawn<Player>();
        StatusEffect resting = player.m_seman.AddStatusEffect(ScriptableObject.CreateInstance<StatusEffect>());
        resting.name = "Resting";

        player.OnSpawned();
        Loader.RunFrames(2);
        // Before comfort reaches 2, the time stays untouched.
        Assert.Equal(0f, resting.m_time);

        player.m_comfortLevel = 2;
        Loader.RunFrames(1);
        Assert.Equal(20f, resting.m_time);

        resting.m_time = 5f;
        Loader.RunFrames(2);
        // A value changed later in the same spawn is not reset.
        Assert.Equal(5f, resting.m_time);

        player.OnRespawn();
        Loader.RunFrames(1);
        Assert.Equal(20f, resting.m_time);
        Object.Destroy(player.gameObject);
    }
}
