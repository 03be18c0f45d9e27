/*
 * Mutable record of one loaded trigger: identifiers, case-insensitive parameters, magnitude,
 * nightly chance, optional item target, listener status and a health fraction defaulting to 0.1.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
namespace RenteVo.Celestial;
public sealed class LoadedTrigger {
    public string Code = ""; public string Pool = ""; public string Signal = "";
    public Dictionary<string,string> Params = new(StringComparer.OrdinalIgnoreCase);
    public TriggerMagnitude Magnitude; public float NightlyChance;
    public AssetLocation? ItemTarget; public bool ListenerArmed; public string ListenerNote = "";
    public float HealthFractionMax = 0.1f;}
