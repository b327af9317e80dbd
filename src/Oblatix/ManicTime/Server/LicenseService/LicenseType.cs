/*
 * Declares the LicenseType enum: TrialUser, which is value 0, and Licensed.
 */
namespace Oblatix.ManicTime.Server.LicenseService;

public enum LicenseType
{
   TrialUser,
   Licensed
}
