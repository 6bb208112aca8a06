namespace Server76.Logic.Papyrus.Enums
{
    /// <summary>
    /// The perk entry points the server evaluates itself. A value is compared with the entry
    /// point index a PRKE effect carries (PRKE.Entrypoint).
    /// </summary>
    public enum EntryPoints
    {
        mod_melee_damage = 0,
        mod_unarmed_damage = 1,
        mod_outgoing_damage = 2,
        weapon_range_multiplier = 3,
        rad_exposure_mod = 4,
        SetMagnitude = 5,
        SetDuration = 6,
        APPLY_WEAPON_DAMAGE = 7,
        CalculateMyDamage = 8,
        ChanceToRefillMagazine = 9,
        HAS_KILLED = 10,
        IF_ATTACK_WILL_KNOCK_DOWN = 11,
        IS_DANGEROUS = 12,
        ModifyItemConditionLoss = 13,
        OnDamageResistDeteriorationPenetrationUseSigArmaModifier = 14,
        OnExplosionReceived = 15,
        OnHitReceive = 16,
        OnReceiveRadsHealModifier = 17,
        On_Attack_ADS_Mode = 18,
        On_Attack_Action = 19,
        On_Modify_Dispersion_Spread = 20,
        SPRINT_ACTION_POINTS_DRAIN = 21,
    }
}
