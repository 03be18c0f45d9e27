/*
 * Tracks one entity's body temperature and applies its consequences. On the server,
 * CalculateBodyTemperature advances every temperature modifier each tick. About once per
 * accumulated second it sums their temperatures, passes the sum to the calculator, and turns the
 * resulting body temperature into heatstroke or freezing strengths, max-health loss and a
 * walk-speed penalty; every five seconds it applies health effects. State lives in the entity's
 * watched attributes, mostly the "bodyTemp" tree, so clients can read it. On the client,
 * UpdateAnimations only installs a frost overlay and switches shivering animations from the synced
 * freezing strength.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using VS_ImmersiveBodyTemperature.Modifiers;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace VS_ImmersiveBodyTemperature;

public class BodyTemperatureManager
{
    #region Constructor(s)

    private readonly Entity _entity;
    
    /// <summary>
    /// Holds the modifiers in construction order; their Temperature values are summed into the
    /// environment temperature that the calculator receives.
    /// </summary>
    private readonly List<TemperatureModifier> _temperatureModifiers;

    /// <summary>
    /// Shared with the calculator and with every modifier, so Update and Hardiness changes made
    /// here are seen by all of them.
    /// </summary>
    private readonly BodyTemperatureParameters _bodyTemperatureParameters;

    /// <summary>
    /// Reads the world's harshWinters setting (true when absent) and bodyTemperatureResistance (0
    /// when absent), builds the shared parameters, and fills the fixed modifier list.
    /// </summary>
    public BodyTemperatureManager(Entity entity, ICachingBlockAccessor blockAccessor, float normalBodyTemperature)
    {
        _entity = entity;

        _tempTree = entity.GetTempTree();
        _deadlyTemperatures = StringUtil.ToBool(entity.World.Config.GetString("harshWinters"), true);
        var bodyTemperatureResistanceConfig = StringUtil.ToFloat(entity.World.Config.GetString("bodyTemperatureResistance", null), 0);

        _bodyTemperatureParameters = new BodyTemperatureParameters(_entity, normalBodyTemperature, bodyTemperatureResistanceConfig);
        _calculator = new BodyTemperatureCalculator(_bodyTemperatureParameters);

        const int expectedModifierCount = 13; // Adjust this if you add/remove modifiers
        var modifierList = new List<TemperatureModifier>(expectedModifierCount);
        // SetCount gives the list 13 null slots so the span below can write into them directly.
        // The constant must equal the number of assignments, because a leftover null slot would
        // fail when CalculateBodyTemperature calls Calculate on each element.
        CollectionsMarshal.SetCount(modifierList, expectedModifierCount);
        var modifierSpan = CollectionsMarshal.AsSpan(modifierList);
        var index = 0;
        modifierSpan[index++] = new EnvironmentTemperature(_entity, _bodyTemperatureParameters, blockAccessor);
        modifierSpan[index++] = new EquipmentModifier(_entity, _bodyTemperatureParameters);
        modifierSpan[index++] = new HeatSourceModifier(_entity, _bodyTemperatureParameters, blockAccessor);
        modifierSpan[index++] = new GreenhouseModifier(_entity, _bodyTemperatureParameters);
        modifierSpan[index++] = new ShadehouseModifier(_entity, _bodyTemperatureParameters);
        modifierSpan[index++] = new HumidityModifier(_entity, _bodyTemperatureParameters);
        modifierSpan[index++] = new SprintModifier(_entity, _bodyTemperatureParameters);
        modifierSpan[index++] = new WetnessModifier(_entity, _bodyTemperatureParameters, blockAccessor);
        modifierSpan[index++] = new WindModifier(_entity, _bodyTemperatureParameters, blockAccessor);
        modifierSpan[index++] = new BurningModifier(_entity, _bodyTemperatureParameters);
        modifierSpan[index++] = new HydrationModifier(_entity, _bodyTemperatureParameters);
        modifierSpan[index++] = new SpeciesModifier(_entity, _bodyTemperatureParameters);
        // The last assignment does not advance index; with 13 modifiers it writes slot 12.
        modifierSpan[index] = new DirectSunModifier(_entity, _bodyTemperatureParameters, blockAccessor);

        _temperatureModifiers = modifierList;
    }

    #endregion
    
    #region Parameter(s)
    
    /// <summary>
    /// deltaTime accumulated toward the five-second health check and the one-unit body temperature
    /// update respectively; each is reset to 0 when its step runs.
    /// </summary>
    private float _verySlowInterval;
    private float _interval;

    /// <summary>
    /// When false, AffectHealthBar returns at once, so body temperature never changes max health or
    /// deals damage.
    /// </summary>
    private readonly bool _deadlyTemperatures;

    private readonly BodyTemperatureCalculator _calculator;

    private readonly ITreeAttribute _tempTree;

    #endregion
    
    #region Method(s)
    
    /// <summary>
    /// Kept in watched attributes and marked dirty on each set so the value reaches clients; only
    /// one of this and FreezingEffectStrength is nonzero after an update.
    /// </summary>
    public float HeatStrokeEffectStrength
    {
        get
        {
            return _entity.WatchedAttributes.GetFloat("heatstrokeEffectStrength");
        }
        set
        {
            _entity.WatchedAttributes.SetFloat("heatstrokeEffectStrength", value);
            _entity.WatchedAttributes.MarkPathDirty("heatstrokeEffectStrength");
        }
    }
    
    /// <summary>
    /// Synced the same way; above 0.4 it drives the shivering animations, and it scales the frost
    /// overlay's alpha.
    /// </summary>
    public float FreezingEffectStrength
    {
        get
        {
            return _entity.WatchedAttributes.GetFloat("freezingEffectStrength");
        }
        set
        {
            _entity.WatchedAttributes.SetFloat("freezingEffectStrength", value);
            _entity.WatchedAttributes.MarkPathDirty("freezingEffectStrength");
        }
    }

    /// <summary>
    /// Read from and written to the bodyTemp tree; without that tree the getter returns 37 and the
    /// setter does nothing.
    /// </summary>
    public float CurBodyTemperature
    {
        get => _tempTree?.GetFloat("bodytemp") ?? 37f;
        set => _tempTree?.SetFloat("bodytemp", value);
    }

    /// <summary>
    /// World-calendar hour of the last full update; the difference from the current hour is the
    /// elapsed time used for the temperature step and the health rates.
    /// </summary>
    public double BodyTempUpdateTotalHours
    {
        get => _tempTree?.GetDouble("bodyTempUpdateTotalHours") ?? 0.0;
        set => _tempTree?.SetDouble("bodyTempUpdateTotalHours", value);
    }
    
    /// <summary>
    /// Accumulated max-health loss, kept between 0 and the health behavior's ceiling by
    /// ApplyBodyTemperatureEffects.
    /// </summary>
    public double MaxHealthDamage
    {
        get => _tempTree?.GetDouble("maxHealthDamage") ?? 0.0;
        set => _tempTree?.SetDouble("maxHealthDamage", value);
    }
    
    public TemperatureComfortLevel ApparentTemperature
    {
        get
        {
            // A missing or unparseable string leaves the out value at the enum's default.
            Enum.TryParse(_tempTree.GetString("apparentTemp"), out TemperatureComfortLevel tempLevel);
            return tempLevel;
        }
        set => _tempTree?.SetString("apparentTemp", value.ToString());
    }

    /// <summary>
    /// Write-only; stores the calculator's apparent temperature in Celsius in the same tree.
    /// </summary>
    public float ApparentTemperatureInCelsius
    {
        set => _tempTree?.SetFloat("apparentTempC", value);
    }

    /// <summary>
    /// After installing the frost overlay once, a living player outside creative and spectator
    /// whose freezing strength exceeds 0.4 shivers with coldidleheld when either hand holds an
    /// item, or with coldidle otherwise, stopping the other animation first; in any other case both
    /// animations are stopped.
    /// </summary>
    public void UpdateAnimations()
    {
        // Do not play animations server side
        if (_entity.Api.Side == EnumAppSide.Server)
        {
            return;
        }

        OnFirstTick();

        var entityPlayer = _entity as EntityPlayer;
        var ea = _entity as EntityAgent;
        var holdingStuff = ea?.LeftHandItemSlot?.Itemstack != null || ea?.RightHandItemSlot?.Itemstack != null;
        
        var currentGamemode = entityPlayer?.Player?.WorldData?.CurrentGameMode;
        if (_entity.Alive && currentGamemode is not (EnumGameMode.Creative or EnumGameMode.Spectator) && FreezingEffectStrength > 0.4 )
        {
            if (holdingStuff)
            {
                //stop the resting animation
                if (_entity.AnimManager.IsAnimationActive("coldidle"))
                {
                    _entity.StopAnimation("coldidle");
                }
                
                //play the idle animation if not running.
                if (!_entity.AnimManager.IsAnimationActive("coldidleheld"))
                {
                    _entity.StartAnimation("coldidleheld");
                }
                return; //don't play the two animations at once
            }
            else 
            {
                // stop any other animation that should not be playing.
                if (_entity.AnimManager.IsAnimationActive("coldidleheld"))
                {
                    _entity.StopAnimation("coldidleheld");
                }
                
                //play the idle animation if not running.
                if (!_entity.AnimManager.IsAnimationActive("coldidle"))
                {
                    _entity.StartAnimation("coldidle");
                }
                return; //don't play the two animations at once
            }
            
        }
        
        //stop the animation when we aren't freezing to death
        if (_entity.AnimManager.IsAnimationActive("coldidle"))
        {
            _entity.StopAnimation("coldidle");
        }
        
        if (_entity.AnimManager.IsAnimationActive("coldidleheld"))
        {
            _entity.StopAnimation("coldidleheld");
        }

    }
    
    
    private bool _firstTickHandled;

    /// <summary>
    /// Runs once per manager: it replaces the shape renderer's frost alpha delegate so the overlay
    /// follows this mod's freezing strength. It sets the flag even when the renderer is another
    /// type, so the check is not repeated.
    /// </summary>
    private void OnFirstTick()
    {
        if (_firstTickHandled)
        {
            return;
        }
        
        var currentRenderer = _entity.Properties.Client.Renderer;

        if (currentRenderer is EntityShapeRenderer entityShapeRenderer)
        {
            entityShapeRenderer.getFrostAlpha = () =>
            {
                // Uses only the temperature for the current calendar date at the entity's block.
                var temperature = _entity.World.BlockAccessor.GetClimateAt(
                    _entity.Pos.AsBlockPos, 
                    EnumGetClimateMode.ForSuppliedDate_TemperatureOnly, 
                    _entity.World.Calendar.TotalDays
                ).Temperature;
                
                // The alpha uses how far the date's temperature is below zero, scales it by 1 / 10
                // into 0..1, then by the freezing strength. For example, -5 and a strength of 1
                // gives 0.5.
                var frostAlpha = (float)GameMath.Clamp(Math.Max(0f, -temperature) / 10d, 0d, 1d) * FreezingEffectStrength;
                
                return frostAlpha;
            };
        }
        
        _firstTickHandled = true;
    }

    /// <summary>
    /// Modifiers update on every call with the raw deltaTime, while the body temperature step waits
    /// until the accumulated interval reaches 1, and health effects run once the slow interval
    /// passes 5.
    /// </summary>
    public void CalculateBodyTemperature(float deltaTime, float bodyTemperatureResistance)
    {
        // Do not do any body temperature calculations if side is client.
        if (_entity.Api.Side == EnumAppSide.Client)
        {
            return;
        }
      
        // The passed resistance replaces the value read from world config in the constructor for
        // every later calculation.
        _bodyTemperatureParameters.Hardiness.BodyTemperatureResistance = bodyTemperatureResistance;
        _interval += deltaTime;
        _verySlowInterval += deltaTime;
        
        if (_verySlowInterval > 5)
        {
            AffectHealthBar();
            _verySlowInterval = 0;
        }
        
        foreach (var temperatureModifier in _temperatureModifiers)
        {
            temperatureModifier.Calculate(deltaTime);
        }

        if (_interval < 1)
        {
            return;
        }

        // Parameters are refreshed before the temperature step and before the effects that read
        // them.
        _bodyTemperatureParameters.Update();

        UpdateBodyTemperature();
        
        ApplyBodyTemperatureEffects();

        // Stamped after both steps, because each measures elapsed hours against the previous
        // stamp; stamping earlier would make that elapsed time zero.
        BodyTempUpdateTotalHours = _entity.World.Calendar.TotalHours;
        _entity.WatchedAttributes.MarkPathDirty("bodyTemp");
        _interval = 0;
    }

    /// <summary>
    /// Skips server players who are not fully connected. The comfort level and apparent temperature
    /// stored here come from the calculator's previous run, since CalculateBodyTemp is called after
    /// them.
    /// </summary>
    private void UpdateBodyTemperature()
    {
        var player = (_entity as EntityPlayer)?.Player;
        
        if (player is IServerPlayer { ConnectionState: not EnumClientState.Playing })
        {
            return;
        }

        ApparentTemperature = _calculator.ComfortLevel;
        ApparentTemperatureInCelsius = _calculator.ApparentTemperature;
        
        // Creative and spectator players are held at normal temperature with both effect strengths
        // at zero.
        if (player.WorldData.CurrentGameMode is EnumGameMode.Creative or EnumGameMode.Spectator)
        {
            CurBodyTemperature = _bodyTemperatureParameters.NormalBodyTemperature;
            HeatStrokeEffectStrength = 0;
            FreezingEffectStrength = 0;
            return;
        }

        // Elapsed in-game hours since the last stamp; the summed modifier temperatures act as the
        // apparent environment temperature.
        var hoursSinceLastChange = _entity.World.Calendar.TotalHours - BodyTempUpdateTotalHours;
        var environmentTemperature = _temperatureModifiers.Sum(x => x.Temperature);
        CurBodyTemperature = _calculator.CalculateBodyTemp(CurBodyTemperature, hoursSinceLastChange, environmentTemperature);
    }

    private void ApplyBodyTemperatureEffects()
    {
        var maxHealthDamageCeiling = _entity.GetBehavior<EntityBehaviorHealth>().GetMaxHealthDamageCeiling();
        // Elapsed hours capped at 1, so a long gap scales damage and recovery as at most one hour.
        var changeRate = Math.Min((float)(_entity.World.Calendar.TotalHours - BodyTempUpdateTotalHours), 1);

        if (CurBodyTemperature >= _bodyTemperatureParameters.NormalBodyTemperature)
        {
            // Strength begins once the temperature exceeds normal by 2 degrees and reaches 1 at 6
            // above. With a normal of 37, a temperature of 41 gives 4 / 4 - 0.5 = 0.5, and 43
            // gives 1.
            HeatStrokeEffectStrength = GameMath.Clamp((float)((CurBodyTemperature - _bodyTemperatureParameters.NormalBodyTemperature) / 4 - .5), 0f, 1f);

            if (FreezingEffectStrength != 0)
            {
                FreezingEffectStrength = 0;
            }
        }
        else
        {
            FreezingEffectStrength = GameMath.Clamp((float)((_bodyTemperatureParameters.NormalBodyTemperature - CurBodyTemperature) / 4 - .5), 0f, 1f);

            if (HeatStrokeEffectStrength != 0)
            {
                HeatStrokeEffectStrength = 0;
            }
        }

        // Above 0.5, meaning more than 4 degrees from normal, hourly damage is set and max-health
        // loss grows toward the ceiling. Otherwise there is no damage, and while the player is
        // comfy the loss shrinks by 2 per hour.
        if (FreezingEffectStrength > .5f || HeatStrokeEffectStrength > .5f)
        {
            _healthDamage = ModConfigServer.Instance.HealthDamagePerHour * changeRate;
            MaxHealthDamage = GameMath.Clamp(MaxHealthDamage + (ModConfigServer.Instance.MaxHealthDamagePerHour * changeRate), 0, maxHealthDamageCeiling);
        }
        else
        {
            _healthDamage = 0;
            
            if (ApparentTemperature == TemperatureComfortLevel.Comfy)
            {
                MaxHealthDamage = GameMath.Clamp(MaxHealthDamage - (changeRate * 2), 0, maxHealthDamageCeiling);
            }
        }

        // With the penalty disabled, any earlier walkspeed entry under this key is removed.
        if (ModConfigServer.Instance.SpeedPenalty == false)
        {
            _entity.Stats?.Remove("walkspeed", "bodytemperature");
            return;
        }

        float modifier = 0;

        // Cases are tested in order, and > 41 comes before > 39, so 40 gives -0.15 and 42 gives
        // -0.05. Temperatures from 35 to 39 inclusive give no penalty and clear the entry.
        switch (CurBodyTemperature)
        {
            case < 33:
                modifier = -0.1f;
                break;
            case < 35:
                modifier = -0.05f;
                break;
            case > 41:
                modifier = -0.05f;
                break;
            case > 39:
                modifier = -0.15f;
                break;
        }

        if (modifier == 0)
        {
            _entity.Stats?.Remove("walkspeed", "bodytemperature");
            return;
        }
        
        _entity.Stats?.Set("walkspeed", "bodytemperature", modifier, true);
    }

    /// <summary>
    /// Health lost per damage application while a strength exceeds 0.5, already scaled by
    /// changeRate; AffectHealthBar applies it.
    /// </summary>
    private float _healthDamage;

    /// <summary>
    /// Applies the max-health reduction when that option is on. Once the loss is within 0.1 of the
    /// ceiling and damage is pending, it deals weather damage of the current strength's type unless
    /// the player is sleeping. For example, a base max health of 20 gives a ceiling of 10.
    /// </summary>
    private void AffectHealthBar()
    {
        if (_deadlyTemperatures == false)
        {
            return;
        }

        var entityBehaviorHealth = _entity.GetBehavior<EntityBehaviorHealth>();
        var maxHealthCeiling = entityBehaviorHealth.GetMaxHealthDamageCeiling();
        var takeDamage = Math.Abs(MaxHealthDamage - maxHealthCeiling) < .1 && _healthDamage > 0;

        // Reduce the max health bar.
        if (entityBehaviorHealth is not null && ModConfigServer.Instance.ReduceMaxHealthBeforeTakingDamage && MaxHealthDamage > 0)
        {
            entityBehaviorHealth.SetMaxHealthModifiers("bodytemperature", (float)MaxHealthDamage * -1);
        }
        else
        {
            entityBehaviorHealth?.SetMaxHealthModifiers("bodytemperature", 0);
        }

        // Deal damage after the max health bar has reach maximum.
        if (!takeDamage || _bodyTemperatureParameters.IsSleeping)
        {
            return;
        }

        EnumDamageType damageType;

        // Frost is checked first; if neither strength is positive, no damage is dealt.
        if (FreezingEffectStrength > 0)
        {
            damageType = EnumDamageType.Frost;
        }
        else if (HeatStrokeEffectStrength > 0)
        {
            damageType = EnumDamageType.Heat;
        }
        else
        {
            return;
        }

        _entity.ReceiveDamage(new DamageSource { DamageTier = 0, Source = EnumDamageSource.Weather, Type = damageType }, _healthDamage);
    }

    #endregion
}
