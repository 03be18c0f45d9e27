/*
 * Three clue survey settings: active, opt-in, or off.
 */
namespace RenteVo.Config;

public enum ClueSurveyMode
{
    Active,
    OptIn,
    Off,
}
