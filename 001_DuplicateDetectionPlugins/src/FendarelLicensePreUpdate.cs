using DuplicateDetection.Data;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using System;

namespace DuplicateDetection.Plugins
{
    /// <summary>
    /// When an update carries an activation code, this checks the code. It then sets status,
    /// valid-until and type on the target, so they are saved with the update.
    /// </summary>
    public class FendarelLicensePreUpdate : BasePlugin
    {
        public override void Execute(PluginContext pluginContext, Entity target)
        {
            var license = target.ToEntity<cow_cowialicense>();

            // Updates without a code leave the status fields untouched.
            if (license.cow_ActivateCode != null)
            {
                try
                {
                    var preImage = pluginContext.ExecutionContext.PreEntityImages["PreImage"].ToEntity<cow_cowialicense>();
                    var name = TrueValue(preImage.cow_name, license.cow_name, license, () => license.cow_name) as string;
                    var result = LicenseValidation.CheckLicenseData(name,
                        license.cow_ActivateCode,
                        license.CreatedOn);
                    if (result.IsValid)
                    {
                        if (result.ExpirationDate != null)
                        {
                            license.cow_ActivationStatus = new OptionSetValue((int)LicenseStatus.Activated);
                            // The expiry date is converted with ToLocalTime before it is stored.
                            license.cow_ValidUntil = result.ExpirationDate.Value.ToLocalTime();
                        }
                        else
                        {
                            license.cow_ActivationStatus = new OptionSetValue((int)LicenseStatus.ActivatedIndefinitely);
                            license.cow_ValidUntil = null;
                        }
                        license.cow_Type = result.IsTrial
                            ? new OptionSetValue((int)LicenseType.Trial)
                            : new OptionSetValue((int)LicenseType.Licenced);
                    }
                    else
                    {
                        // Throws if a working code is already stored and differs. Otherwise the
                        // rejected code is saved, marked ExpiredOrInvalid.
                        RefuseIfItWouldReplaceAWorkingLicence(pluginContext, license, preImage, name);

                        license.cow_ActivationStatus = new OptionSetValue((int)LicenseStatus.ExpiredOrInvalid);
                        // A rejected code can still report an expiry date, and that date is kept.
                        license.cow_ValidUntil = result.ExpirationDate == null ? (DateTime?)null : result.ExpirationDate.Value.ToLocalTime();
                    }
                }
                catch (InvalidPluginExecutionException)
                {
                    // Rethrown so the refusal is not swallowed by the generic fallback below.
                    throw;
                }
                catch
                {
                    // Validation issue, generic fallback
                    RefuseIfItWouldReplaceAWorkingLicence(pluginContext, license, null, null);

                    license.cow_ActivationStatus = new OptionSetValue((int)LicenseStatus.ExpiredOrInvalid);
                    license.cow_ValidUntil = null; // If the code was carefully constructed, we can get results out of it, but not if there's something wrong with the code
                }
            }
        }

        // If the organisation already has a working licence, a bad/unverifiable code must not be
        // saved over it.
        //
        // name is the org name from the lookup - checking the stored code against the wrong name
        // (or none) makes a valid code look bad.
        private void RefuseIfItWouldReplaceAWorkingLicence(PluginContext pluginContext, cow_cowialicense incoming, cow_cowialicense preImage, string name)
        {
            // Throws only when a different code is arriving and the stored code still validates.
            // An empty stored code, the same code after trimming, a stored code that fails, or a
            // failed read all let the save proceed.
            try
            {
                cow_cowialicense existing = pluginContext.OrganizationServiceAsSystem
                    .Retrieve(cow_cowialicense.EntityLogicalName, incoming.Id, new Microsoft.Xrm.Sdk.Query.ColumnSet("cow_activatecode", "cow_name", "createdon"))
                    .ToEntity<cow_cowialicense>();

                if (string.IsNullOrWhiteSpace(existing.cow_ActivateCode))
                {
                    return; // Nothing in place - saving the new code as-is is all there is
                }
                if (string.Equals((existing.cow_ActivateCode ?? "").Trim(), (incoming.cow_ActivateCode ?? "").Trim(), StringComparison.Ordinal))
                {
                    return; // Unchanged - saving it again cannot replace anything
                }
                // The stored code can only be checked against the same org name it was issued for
                if (!LicenseValidation.CheckLicenseData(string.IsNullOrWhiteSpace(name) ? existing.cow_name : name, existing.cow_ActivateCode, existing.CreatedOn).IsValid)
                {
                    return; // Already broken - nothing working to protect
                }
                throw new InvalidPluginExecutionException(
                    "That activation code is not valid for this organisation, so it has not been applied. " +
                    "The licence already in place is still working and has been left alone. Check the code and try again.");
            }
            catch (InvalidPluginExecutionException)
            {
                throw;
            }
            catch (Exception)
            {
                // Couldn't read the things needed to make the comparison - fail open
                // rather than blocking a change on a platform check failing
            }
        }
    }


}
