/*
 * Declares the contract for turning a license key string into a LicenseInfo result.
 */
using System.Text.Json;

namespace EasySignature.Core;

public interface ILicenseVerifier
{
    LicenseInfo Verify(string key);
}
