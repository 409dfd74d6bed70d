/*
 * Names three banner severities, Neutral, Warning and Danger, valued 0 to 2.
 */
namespace ZalvaBex.Agent;

public enum BannerTone
{
    Neutral,
    Warning,
    Danger,
}
