/*
 * Ranks how firmly a correction is grounded, from Uncertain (0) to Explicit (4).
 */
namespace Dadeum;

// 교정 근거의 확신 단계.
public enum ConfidenceLevel
{
    Uncertain = 0,
    Pattern = 1,
    Known = 2,
    Personal = 3,
    Explicit = 4,
}
