using DuplicateDetection.Data;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;

namespace DuplicateDetection.Plugins.Helpers
{
    /// <summary>
    /// Reads the one licence row (<c>cow_cowialicense</c>) and decides what it allows.
    ///
    /// The row's cow_name is the organisation id ("N" format) and cow_activatecode holds the code.
    /// The only codes read here are the trial codes <see cref="CreateTrialLicense"/> writes: a trial
    /// starts by itself the first time a rule is created or a duplicate check runs, and ends
    /// <see cref="TrialDays"/> after the row was created. Any other code is unreadable, so it gives
    /// no licence.
    /// </summary>
    public static class LicenseValidation
    {
        /// <summary>Active duplicate detection rules a trial allows in total.</summary>
        public const int MaxRulesInTrialMode = 3;

        /// <summary>Records a trial merges per bulk run, and duplicates it lists per record or set.</summary>
        public const int MaxMergeRecordsInTrial = 10;

        /// <summary>Length of a trial, counted from the licence row's createdon.</summary>
        public const int TrialDays = 30;

        /// <summary>Days after the end of a full licence during which what is already here keeps running.</summary>
        public const int GraceDays = 14;

        /// <summary>Starts every trial code; the organisation id and the end date follow, joined by '-'.</summary>
        private const string TrialPrefix = "TRIAL";

        private const string DateFormat = "yyyyMMddHHmmss";

        /// <summary>What a licence allows at the moment it was checked.</summary>
        [DataContract]
        public class LicenseValidationResult
        {
            /// <summary>Licensed now: a readable code for this organisation that has not ended.</summary>
            [DataMember]
            public bool IsValid { get; set; }

            /// <summary>Valid, or a full licence in its grace period.</summary>
            [DataMember]
            public bool IsUsable { get; set; }

            [DataMember]
            public bool IsTrial { get; set; }

            [DataMember]
            public bool IsInGrace { get; set; }

            [DataMember]
            public bool SkipTrialLimitsValidation { get; set; }

            /// <summary>End of the licence; null for one without an end date.</summary>
            [DataMember]
            public DateTime? ExpirationDate { get; set; }

            [DataMember]
            public DateTime? GraceEndsOn { get; set; }

            /// <summary>Why the licence is not valid, for <see cref="Explain"/>; null when it is.</summary>
            internal string Reason { get; set; }
        }

        private const string ReasonNone = "none";
        private const string ReasonUnreadable = "unreadable";
        private const string ReasonOtherOrganisation = "other";
        private const string ReasonEnded = "ended";

        /// <summary>
        /// Refuses, by throwing, what the licence does not allow. Starts the trial when there is no
        /// licence row yet. Not usable: everything is refused. With <paramref name="isCreate"/>: in
        /// grace, or a trial already at <see cref="MaxRulesInTrialMode"/> active duplicate rules, is
        /// refused too.
        /// </summary>
        public static void CheckNumberOfRules(IOrganizationService system, bool isCreate)
        {
            Entity licence = ReadLicence(system);
            if (licence == null)
            {
                CreateTrialLicense(system);
                licence = ReadLicence(system);
            }

            LicenseValidationResult result = Check(licence);

            if (!result.IsUsable)
            {
                throw new InvalidPluginExecutionException("A Data Quality App licence is needed for this. " + Explain(result) + " Apply one under Administration > License.");
            }

            if (!isCreate)
            {
                return;
            }

            if (result.IsInGrace)
            {
                throw new InvalidPluginExecutionException("The licence expired on " + result.ExpirationDate.GetValueOrDefault().ToString("yyyy-MM-dd")
                    + ". What is already here keeps running until " + result.GraceEndsOn.GetValueOrDefault().ToString("yyyy-MM-dd")
                    + ", but no new rules can be created until a licence is applied.");
            }

            if (result.IsTrial && !result.SkipTrialLimitsValidation)
            {
                QueryExpression query = new QueryExpression("cow_duplicatedetectionrule")
                {
                    NoLock = true,
                    ColumnSet = new ColumnSet(false)
                };
                query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
                int active = Common.GetAllWithPaging(query, system).Count;

                if (active >= MaxRulesInTrialMode)
                {
                    throw new InvalidPluginExecutionException("This is a trial, which allows " + MaxRulesInTrialMode + " duplicate detection rules in total, and there "
                        + (active == 1 ? "is 1" : "are " + active) + " here already. Apply a licence under Administration > License to create more.");
                }
            }
        }

        /// <summary>
        /// The licence as the row stands. No row gives a result that is not usable; it does not start
        /// a trial.
        /// </summary>
        public static LicenseValidationResult CheckLicenseResultOnly(IOrganizationService system)
        {
            return Check(ReadLicence(system));
        }

        /// <summary>
        /// Checks <paramref name="activateCode"/> against the organisation <paramref name="name"/>.
        /// A trial ends <see cref="TrialDays"/> after <paramref name="createdOn"/> (the row's
        /// createdon) at the latest, whatever its code says. A code that is read but refused still
        /// reports its end date.
        /// </summary>
        public static LicenseValidationResult CheckLicenseData(string name, string activateCode, DateTime? createdOn)
        {
            LicenseValidationResult result = new LicenseValidationResult();

            string licencedFor;
            DateTime? validUntil;
            bool isTrial;

            if (!TryReadCode(activateCode, out licencedFor, out validUntil, out isTrial))
            {
                result.Reason = string.IsNullOrWhiteSpace(activateCode) ? ReasonNone : ReasonUnreadable;
                return result;
            }

            if (isTrial && createdOn != null)
            {
                DateTime trialEnd = createdOn.Value.ToUniversalTime().AddDays(TrialDays);
                if (validUntil == null || validUntil.Value > trialEnd)
                {
                    validUntil = trialEnd;
                }
            }

            result.IsTrial = isTrial;
            result.ExpirationDate = validUntil;

            if (!string.Equals(licencedFor, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            {
                result.Reason = ReasonOtherOrganisation;
                return result;
            }

            DateTime now = DateTime.UtcNow;
            if (validUntil == null || now < validUntil.Value)
            {
                result.IsValid = true;
                result.IsUsable = true;
                return result;
            }

            result.Reason = ReasonEnded;
            if (!isTrial)
            {
                // Only a full licence has a grace period.
                result.GraceEndsOn = validUntil.Value.AddDays(GraceDays);
                result.IsInGrace = now < result.GraceEndsOn.Value;
                result.IsUsable = result.IsInGrace;
            }

            return result;
        }

        /// <summary>
        /// Creates the licence row with a trial code for this organisation, unless a row exists.
        /// Returns the row's id, or null when it could not be created.
        /// </summary>
        public static Guid? CreateTrialLicense(IOrganizationService system)
        {
            try
            {
                Entity existing = ReadLicence(system);
                if (existing != null)
                {
                    return existing.Id;
                }

                QueryExpression query = new QueryExpression("organization")
                {
                    NoLock = true,
                    TopCount = 1,
                    ColumnSet = new ColumnSet("organizationid")
                };
                Entity organisation = system.RetrieveMultiple(query).Entities.FirstOrDefault();
                if (organisation == null)
                {
                    return null;
                }

                // FendarelLicensePreCreate names the row after the organisation id.
                Guid id = system.Create(new Entity(cow_cowialicense.EntityLogicalName));

                // Set by an update so that FendarelLicensePreUpdate fills status, type and valid-until.
                Entity update = new Entity(cow_cowialicense.EntityLogicalName, id);
                update["cow_activatecode"] = TrialPrefix + "-" + organisation.Id.ToString("N") + "-"
                    + DateTime.UtcNow.AddDays(TrialDays).ToString(DateFormat, CultureInfo.InvariantCulture);
                system.Update(update);

                return id;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Why <paramref name="result"/> is or is not usable, in full sentences.
        /// </summary>
        public static string Explain(LicenseValidationResult result)
        {
            if (result == null || result.Reason == ReasonNone)
            {
                return "There is no licence here yet, and no trial has started.";
            }
            if (result.Reason == ReasonUnreadable)
            {
                return "The activation code could not be read.";
            }
            if (result.Reason == ReasonOtherOrganisation)
            {
                return "The licence was issued for another organisation.";
            }
            if (result.Reason == ReasonEnded)
            {
                string ended = result.ExpirationDate.GetValueOrDefault().ToString("yyyy-MM-dd");
                if (result.IsTrial)
                {
                    return "The trial ended on " + ended + ".";
                }
                string graceEnds = result.GraceEndsOn.GetValueOrDefault().ToString("yyyy-MM-dd");
                return result.IsInGrace
                    ? "The licence expired on " + ended + " and is in its grace period until " + graceEnds + "."
                    : "The licence expired on " + ended + " and its grace period ended on " + graceEnds + ".";
            }
            if (result.IsTrial)
            {
                return result.ExpirationDate == null
                    ? "A trial is running."
                    : "A trial is running until " + result.ExpirationDate.Value.ToString("yyyy-MM-dd") + ".";
            }
            return result.ExpirationDate == null
                ? "The licence is valid."
                : "The licence is valid until " + result.ExpirationDate.Value.ToString("yyyy-MM-dd") + ".";
        }

        /// <summary>
        /// Reads a code: the organisation it is for, its end date (null: none) and whether it is a
        /// trial. Only the trial codes <see cref="CreateTrialLicense"/> writes can be read; it checks
        /// neither the organisation nor the date.
        /// </summary>
        public static bool TryReadCode(string code, out string licencedFor, out DateTime? validUntil, out bool isTrial)
        {
            licencedFor = null;
            validUntil = null;
            isTrial = false;

            if (string.IsNullOrWhiteSpace(code))
            {
                return false;
            }

            string[] parts = code.Trim().Split('-');
            Guid organisation;
            DateTime end;
            if (parts.Length != 3
                || !string.Equals(parts[0], TrialPrefix, StringComparison.Ordinal)
                || parts[1].Length != 32
                || !Guid.TryParseExact(parts[1], "N", out organisation)
                || !DateTime.TryParseExact(parts[2], DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out end))
            {
                return false;
            }

            licencedFor = organisation.ToString("N");
            validUntil = DateTime.SpecifyKind(end, DateTimeKind.Utc);
            isTrial = true;
            return true;
        }

        private static LicenseValidationResult Check(Entity licence)
        {
            if (licence == null)
            {
                return new LicenseValidationResult { Reason = ReasonNone };
            }

            return CheckLicenseData(licence.GetAttributeValue<string>("cow_name"),
                licence.GetAttributeValue<string>("cow_activatecode"),
                licence.GetAttributeValue<DateTime?>("createdon"));
        }

        private static Entity ReadLicence(IOrganizationService system)
        {
            QueryExpression query = new QueryExpression(cow_cowialicense.EntityLogicalName)
            {
                NoLock = true,
                TopCount = 1,
                ColumnSet = new ColumnSet("cow_name", "cow_activatecode", "createdon")
            };
            return system.RetrieveMultiple(query).Entities.FirstOrDefault();
        }
    }
}
