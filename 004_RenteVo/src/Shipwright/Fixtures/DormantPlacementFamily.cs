using System;

namespace RenteVo.Shipwright.Fixtures
{
    /// <summary>
    /// One kind of dormant fixture assembly (oars, sails, wheel) as the placement preview sees it:
    /// its id (renderer key), dormant item path, whether it shows a preview, whether the placement
    /// dial turns it, and the optional decorator that adds family-specific preview geometry.
    /// </summary>
    public sealed class DormantPlacementFamily
    {
        public int Id { get; }
        public string Path { get; }
        public bool PreviewEnabled { get; }
        public bool UsesPlacementDial { get; }
        public Func<IPlacementPreviewDecorator>? DecoratorFactory { get; }

        public DormantPlacementFamily(int id, string path, bool previewEnabled, bool usesPlacementDial,
            Func<IPlacementPreviewDecorator>? decoratorFactory = null)
        {
            Id = id;
            Path = path;
            PreviewEnabled = previewEnabled;
            UsesPlacementDial = usesPlacementDial;
            DecoratorFactory = decoratorFactory;
        }
    }
}
