/*
 * Lists four license validation outcomes, each pinned to an explicit integer value from 0 to 3.
 */
namespace QuateTia
{
    public enum LicenseValidationResult
    {
        NotFound = 0,
        NotActivated = 1,
        Activated = 2,
        ActivatedMismatch = 3,
    }
}
