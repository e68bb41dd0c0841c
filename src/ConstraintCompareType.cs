/*
 * Selects whether a constraint bound is compared as a minimum or a maximum.
 */
namespace CDM
{
    public enum ConstraintCompareType
    {
        Min = 0,
        Max = 1,
    }
}
