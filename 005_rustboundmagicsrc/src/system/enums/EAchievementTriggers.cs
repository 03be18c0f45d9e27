namespace rustboundmagic.src.system.enums;

/// <summary>The magical achievements items unlock for the player; the name is the achievement code.</summary>
public enum EAchievementTriggers
{
    achievementmagearmor
}
