using System.Diagnostics.CodeAnalysis;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using static RenteVo.Systems.Probes.JourneyStringKeys;

namespace RenteVo.Systems.Probes;
