using System;
using System.Collections.Generic;
using RenteVo.Config;
using RenteVo.Util;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace RenteVo.Celestial
{
    /// <summary>
    /// The witness mastery evaluator: after each registered witness it advances the constellation's
    /// rung to what the ledger earns (each star in its own lane, never lowered), and after each rung
    /// change it checks the constellation recipes, telling the player once per session when one is
    /// satisfied.
    /// </summary>
    public sealed class ConstellationLore : IDisposable
    {
        /// <summary>One piece a recipe still misses: the shape, the rung it needs and the rung held.</summary>
        public readonly record struct RecipeGap(string Code, int NeededRungValue, int HaveRungValue);

        private readonly ICoreServerAPI _sapi;
        private readonly HashSet<(string playerUid, string recipe)> _firedThisSession = new();

        public ConstellationLore(ICoreServerAPI sapi)
        {
            _sapi = sapi ?? throw new ArgumentNullException(nameof(sapi));
            AstralWitnessEvents.WitnessRegistered += OnWitnessRegistered;
            AstralWitnessEvents.RungAdvanced += OnRungAdvanced;
        }

        public void Dispose()
        {
            AstralWitnessEvents.WitnessRegistered -= OnWitnessRegistered;
            AstralWitnessEvents.RungAdvanced -= OnRungAdvanced;
        }

        public bool HasFiredThisSession(string playerUid, string recipeCode)
            => _firedThisSession.Contains((playerUid, recipeCode));

        /// <summary>
        /// The rung the ledger counts earn: a reveal gives Glimpsed, a full witness Marked, enough
        /// distinct nights Studied, and enough witnesses with a special condition Attuned. True when
        /// that is above the stored rung.
        /// </summary>
        public static bool ShouldAdvance(ConstellationWitnessState state, AstralWitnessConfig cfg, out WitnessRung computed)
        {
            computed = WitnessRung.None;
            if (state == null || cfg == null) return false;
            if (state.RevealCount > 0) computed = WitnessRung.Glimpsed;
            if (computed == WitnessRung.Glimpsed && state.WitnessCount > 0) computed = WitnessRung.Marked;
            if (computed == WitnessRung.Marked && state.DistinctNightCount >= cfg.StudiedNightsRequired) computed = WitnessRung.Studied;
            if (computed == WitnessRung.Studied && state.WitnessCount >= cfg.AttunedWitnessCount && state.ConditionsMaskValue != 0)
                computed = WitnessRung.Attuned;
            return (int)computed > state.RungValue;
        }

        /// <summary>The recipe's pieces whose held rung is below the needed one (empty when satisfied).</summary>
        public static List<RecipeGap> MissingPieces(ConstellationRecipe recipe, Func<string, int> rungOf)
        {
            var gaps = new List<RecipeGap>();
            foreach (var (code, needed) in recipe.Requires)
            {
                int have = rungOf(code);
                if (have < needed) gaps.Add(new RecipeGap(code, needed, have));
            }
            return gaps;
        }

        private void OnWitnessRegistered(IServerPlayer player, ConstellationWitnessState state)
        {
            if (ShouldAdvance(state, RenteVoModSystem.Config.AstralWitness, out var computed))
                RenteVoModSystem.WitnessStore?.SetRung(player, state.Code, computed);
        }

        private void OnRungAdvanced(IServerPlayer player, ConstellationWitnessState state, WitnessRung old)
        {
            var store = RenteVoModSystem.WitnessStore;
            if (store == null) return;
            foreach (var recipe in ConstellationRecipes.All)
            {
                if (!recipe.Requires.ContainsKey(state.Code) || HasFiredThisSession(player.PlayerUID, recipe.Code)) continue;
                if (MissingPieces(recipe, code => store.GetState(player, code)?.RungValue ?? 0).Count > 0) continue;
                _firedThisSession.Add((player.PlayerUID, recipe.Code));
                player.SendMessage(GlobalConstants.GeneralChatGroup,
                    Lang.Get("rentevo:constellation-recipe-" + recipe.Code), EnumChatType.Notification);
                ModLog.Info(_sapi.Logger, $"[astral] recipe satisfied: {player.PlayerName} -> {recipe.Code}");
                AstralWitnessEvents.RaiseRecipeSatisfied(player, recipe.Code);
            }
        }
    }
}
