// Namespaces some files import without using a type from them.
namespace RenteVo.Common { }
namespace RenteVo.Core { }
namespace RenteVo.Shipwright.Idol { }
namespace RenteVo.Shipwright.Entities { }
namespace RenteVo.Shipwright.Logging { }
namespace RenteVo.Shipwright.Shipyard { }
