/*
 * Two video profiles with fixed numbers; a default value is Quality.
 */
namespace Corkboard.Media;

public enum VideoProfile
{
    Quality = 0,
    Performance = 1,
}
