/*
 * Applies an activation code, taken from the operation's request text, to the organisation's
 * licence record. It first checks that the initiating user may apply a licence. It then looks up
 * the first licence record with the system service and creates a trial licence if none exists.
 * Finally it writes the code with the calling user's service and puts "OK" or the error message in
 * the operation's response.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Data.Models.Requests;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;

namespace DuplicateDetection.Plugins.Operations
{
    public class UpdateLicenseCodeOperation : BaseOperation
    {
        public void UpdateLicenseCode(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            if (!LicenceOperations.CanApply(pluginContext.OrganizationService, pluginContext.InitiatingUserId))
            {
                operation.cow_Response = "Applying a licence needs write access to the licence (the Data Quality App - Admin role).";
                return;
            }

            Guid? licenseId;
            using (var context = new DataContext(pluginContext.OrganizationServiceAsSystem))
            {
                licenseId = (from l in context.cow_cowialicenseSet select (Guid?)l.cow_cowialicenseId).FirstOrDefault();
            }

            if (licenseId == null)
            {
                // A null return is possible here and is handled by the next check.
                licenseId = LicenseValidation.CreateTrialLicense(pluginContext.OrganizationServiceAsSystem);
            }

            if (licenseId == null)
            {
                operation.cow_Response = "No licence record exists on this organisation and one could not be created.";
                return;
            }

            var license = new cow_cowialicense { cow_cowialicenseId = licenseId.Value, cow_ActivateCode = operation.cow_Request };
            try
            {
                // This runs as the calling user, not as system, so their own write access to the
                // licence applies.
                pluginContext.OrganizationService.Update(license);
                operation.cow_Response = "OK";
            }
            catch (Exception ex)
            {
                operation.cow_Response = ex.Message;
                // The error message is recorded in the response, and then the exception is
                // rethrown so the failure still reaches the caller.
                throw;
            }
        }
    }
}
