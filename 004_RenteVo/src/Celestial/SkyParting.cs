using System;
using RenteVo.Systems;
using RenteVo.Util;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RenteVo.Celestial;

/// <summary>
/// The sky parting an astral answer may ask for when clouds hide its constellation: the weather's
/// precipitation near the player is banished and the player's clouds melt over the dissolve time
/// (a CloudMeltPacket), after which the reveal can follow. Also answers how cloudy the sky is and how
/// far the night has run, which the deliverer's parting policy reads.
/// </summary>
public sealed class SkyParting
{
    private readonly ICoreServerAPI _sapi;
    private readonly RitualNetwork _network;
    private bool _warnedNoWeather;

    public SkyParting(ICoreServerAPI sapi, RitualNetwork network)
    {
        _sapi = sapi ?? throw new ArgumentNullException(nameof(sapi));
        _network = network ?? throw new ArgumentNullException(nameof(network));
    }

    private WeatherSystemServer Weather => _sapi.ModLoader.GetModSystem<WeatherSystemServer>(true);

    /// <summary>How clouded the sky is at a position (0 clear .. 1 overcast): the weather's precipitation there.</summary>
    public double BlendedCloudDensityAt(Vec3d pos) => Weather?.GetPrecipitation(pos) ?? 0;

    /// <summary>Game hours since the sun last sank below its disc at this position (walked back in quarter hours, at most a day).</summary>
    public double HoursSinceDusk(Vec3d pos)
    {
        var calendar = _sapi.World.Calendar;
        float hoursPerDay = Math.Max(1f, calendar.HoursPerDay);
        float disc = RenteVoModSystem.Config?.SkyClock?.SunDiscRadiusY ?? 0.05f;
        double now = calendar.TotalDays;
        for (float h = 0; h <= hoursPerDay; h += 0.25f)
            if (calendar.GetSunPosition(pos, now - h / hoursPerDay).Y > disc) return h;
        return hoursPerDay;
    }

    /// <summary>The share of the night already spent: hours since dusk over the whole night (1 when there is no night left).</summary>
    public static double NightFractionSpent(double hoursSinceDusk, double hoursUntilSunUp)
    {
        double night = hoursSinceDusk + hoursUntilSunUp;
        return night <= 0 ? 1 : GameMath.Clamp(hoursSinceDusk / night, 0, 1);
    }

    /// <summary>Parts the sky for one player: precipitation banished around them, their clouds melted over dissolveSeconds.</summary>
    public bool TryPart(IServerPlayer player, int dissolveSeconds)
    {
        var weather = Weather;
        if (player?.Entity == null || weather == null)
        {
            if (weather == null && !_warnedNoWeather)
            {
                _warnedNoWeather = true;
                ModLog.Warn(_sapi.Logger, "[RA Astral] Sky parting unavailable: no WeatherSystemServer this session.");
            }
            return false;
        }
        BanishPrecipitation(_sapi, weather, player.Entity.Pos.AsBlockPos, out string report);
        _network.SendCloudMelt(player, new CloudMeltPacket { DurationMs = Math.Max(1, dissolveSeconds) * 1000 });
        ModLog.Debug(_sapi.Logger, $"[RA Astral] Sky parted for {player.PlayerName}: {report}");
        return true;
    }

    /// <summary>Stops the precipitation around the anchor and says what was there before.</summary>
    public static void BanishPrecipitation(ICoreServerAPI sapi, WeatherSystemServer weather, BlockPos anchor, out string report)
    {
        float before = weather.GetPrecipitation(anchor.ToVec3d());
        weather.Precipitation = 0;
        report = $"Precipitation at {anchor.X},{anchor.Z} banished (was {before:0.00}).";
    }
}
