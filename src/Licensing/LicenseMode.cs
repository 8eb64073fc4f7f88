/*
 * Enumerates license states: none, trial active, expired or locked, and full.
 */
namespace FormulaTracerVSTO.Licensing
{
    public enum LicenseMode
    {
        None,
        TrialActive,
        TrialExpired,
        TrialLocked,
        Full
    }
}
