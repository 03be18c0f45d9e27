using System.Diagnostics.CodeAnalysis;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using static RenteVo.Systems.Probes.JourneyStringKeys;

namespace RenteVo.Totem.Systems.Facets;
