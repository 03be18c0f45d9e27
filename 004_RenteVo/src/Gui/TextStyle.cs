// The Grimoire's line helpers take their font as a TextStyle: the theme's CairoFont under that name.
global using TextStyle = Vintagestory.API.Client.CairoFont;
