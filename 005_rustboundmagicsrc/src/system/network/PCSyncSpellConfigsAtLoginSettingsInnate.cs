/*
 * Carries the innate spell and buff settings at login. FieldInfo.SetValue on the client throws
 * when a value's type does not match the config field, so each type here must equal the config
 * field's type.
 */
using ProtoBuf;

namespace rustboundmagic.src.system;

/// <summary>The login sync packet RMHelpers.SendPacketSyncSpellConfigsAtLoginSettingsInnate sends: a field per setting it carries.</summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class PCSyncSpellConfigsAtLoginSettingsInnate
{
    /// <summary>
    /// Durations are floats, unlike the int settings in most other login packets.
    /// </summary>
    public float GLOBALBUFF_RIFTBLOOMTEA1_DURATION;
    public float GLOBALBUFF_RIFTBLOOMTEA2_DURATION;
    public float GLOBALBUFF_RIFTBLOOMTEA3_DURATION;
    public float GLOBALBUFF_ENCHANTEDRIFTBLOOMTEA1_DURATION;
    public float GLOBALBUFF_ENCHANTEDRIFTBLOOMTEA2_DURATION;
    public float GLOBALBUFF_ENCHANTEDRIFTBLOOMTEA3_DURATION;
    public float GLOBALDEBUFF_ESSENCEEXHAUSTION_DURATION;
    /// <summary>
    /// Each transmutation tier has an int mana cost and float cast time, range and damage. Serenity
    /// tiers have no damage field.
    /// </summary>
    public int TRANSMUTATION1_BASE_MANACOST;
    public float TRANSMUTATION1_BASE_CASTTIME;
    public float TRANSMUTATION1_BASE_RANGE;
    public float TRANSMUTATION1_BASE_DAMAGE;
    public int TRANSMUTATION2_BASE_MANACOST;
    public float TRANSMUTATION2_BASE_CASTTIME;
    public float TRANSMUTATION2_BASE_RANGE;
    public float TRANSMUTATION2_BASE_DAMAGE;
    public int TRANSMUTATION3_BASE_MANACOST;
    public float TRANSMUTATION3_BASE_CASTTIME;
    public float TRANSMUTATION3_BASE_RANGE;
    public float TRANSMUTATION3_BASE_DAMAGE;
    public int SERENITY1_BASE_MANACOST;
    public float SERENITY1_BASE_CASTTIME;
    public float SERENITY1_BASE_RANGE;
    public int SERENITY2_BASE_MANACOST;
    public float SERENITY2_BASE_CASTTIME;
    public float SERENITY2_BASE_RANGE;
    /// <summary>
    /// Sent alongside the brick's base values, which arrive even when the flag is false.
    /// </summary>
    public bool MAGICIANSBRICK_ENABLED;
    public int MAGICIANSBRICK_BASE_MANACOST;
    public float MAGICIANSBRICK_BASE_CASTTIME;
    public float MAGICIANSBRICK_BASE_DURATION;
    public float MAGICIANSBRICK_BASE_DAMAGE;
    public float MAGICIANSBRICK_BASE_STATS;
    public float MAGICIANSBRICK_BASE_RANGE;
}
