/*
 * Three tones for a dormant placement preview: valid, blocked or backwards.
 */
namespace RenteVo.Shipwright.Fixtures;

public enum DormantPreviewTone
{
    Valid,
    Blocked,
    Backwards,
}
