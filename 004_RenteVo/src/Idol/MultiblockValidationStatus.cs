/*
 * Multiblock validation result: Valid at zero, or one specific failure kind.
 */
namespace RenteVo.Idol;

public enum MultiblockValidationStatus
{
    Valid,
    NotACandidate,
    UnknownManifest,
    UnknownSubcomponent,
    MissingBlock,
    WrongTemplate,
    WrongSubcomponent,
    SiblingNotReady,
    RotationMismatch,
}
