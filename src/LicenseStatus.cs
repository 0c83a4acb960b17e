/*
 * License states; members after Expired = 3 count on implicitly, so BadProof is 4 and TrialExpired
 * is 9.
 */
namespace MelveVo.Plugin.Misc.SageAccounting;
public enum LicenseStatus { Unregistered = 0, Registered, Expired = 3, BadProof, BadSerialNumber, Development, ContactToSupport, TrialExpired }
