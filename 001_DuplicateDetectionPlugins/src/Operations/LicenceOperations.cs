/*
 * Reports, applies and toggles settings on the single licence record, through plugin operations
 * that each read a JSON request from the operation record and write a JSON reply back. Each plugin
 * entry calls an overload that takes a system service and a user service. The overload checks the
 * caller's write privilege with the user service, writes with it, and reads with the system
 * service. Status gathers the organisation id, the permission, the licence row, the solution
 * versions and the environment facts, and Describe turns the decoded activation code into a type,
 * a state, labels and notes. Apply and SetOffline rerun Status after writing, so every reply
 * carries the freshly read state. A static flag shared by all instances records whether the
 * offline column could be read; ReadLicence sets it, and the code that checks the flag relies on a
 * ReadLicence call having already run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Organization;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Reports and changes the one row kept in <c>cow_cowialicense</c>.
    ///
    /// Reporting is allowed to read the days left in a licence and which organisation it was issued
    /// for, even once the period has run out: if a dead licence locks the person out of the dialog,
    /// they cannot ask anyone for one.
    /// </summary>
    public class LicenceOperations : BaseOperation
    {
        /// <summary>The most recent digits shown as a receipt. Not enough to rebuild the code.</summary>
        private const int TailLength = 6;

        /// <summary>Starts the amber warning that the licence is about to lapse.</summary>
        public const int ExpiringWithinDays = 30;

        /// <summary>
        /// Yes/No field on the licence record: whether this environment activates offline, without
        /// the app contacting the vendor to collect a licence.
        /// </summary>
        public const string OfflineField = "cow_offlineactivation";

        /// <summary>
        /// Set the first time a read includes <see cref="OfflineField"/>. <see langword="null"/> means
        /// the column has not been probed yet.
        /// </summary>
        private static bool? _offlineFieldExists;

        /// <summary>"orgXXXXXXXXXXXXXXXX" - the only name a licence can be valid under.</summary>
        public Func<IOrganizationService, string> OrganisationLookup { get; set; }

        /// <summary>Who may create or change the licence record in this environment.</summary>
        public Func<IOrganizationService, Guid, bool> CanApplyLookup { get; set; }

        /// <summary>Environment identity and size, for an attached diagnostics file.</summary>
        public Func<IOrganizationService, EnvironmentFacts> EnvironmentLookup { get; set; }

        /// <summary>The current time, in UTC.</summary>
        public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

        /// <summary>Reports the licence as last saved.</summary>
        public void Status(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            // Declared outside the try so that a result and a failure both end up serialized into
            // the same response field.
            LicenceStatusResponse response;
            try
            {
                // The system service reads the licence and environment data, while the user
                // service and the initiating user id are used only for the permission check.
                response = Status(pluginContext.OrganizationServiceAsSystem, pluginContext.OrganizationService, pluginContext.InitiatingUserId);
            }
            catch (Exception ex)
            {
                // Never let the report itself be the thing that hides a problem.
                response = new LicenceStatusResponse
                {
                    Error = ex.Message,
                    Notes = new List<string>()
                };
            }

            // Failures arrive here as a response with Error set rather than as a thrown exception,
            // so the caller always receives JSON it can show.
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Builds the full report. ReadLicence must run before the offline fields are filled in,
        /// because that read is what sets the schema flag they depend on.
        /// </summary>
        public LicenceStatusResponse Status(IOrganizationService systemService, IOrganizationService userService, Guid userId)
        {
            // A value of -1 marks the day counts as not applicable. They stay -1 when there is no
            // record, when the code is unreadable or names another organisation, and when the
            // licence has no end date.
            var response = new LicenceStatusResponse
            {
                Notes = new List<string>(),
                DaysRemaining = -1,
                GraceDaysRemaining = -1,
                TrialRuleLimit = LicenseValidation.MaxRulesInTrialMode,
                TrialMergeLimit = LicenseValidation.MaxMergeRecordsInTrial
            };

            // When no lookup is supplied, this reads the organization table and gets the 32-digit
            // id, or null if it cannot be read.
            response.OrganisationId = (OrganisationLookup ?? ReadOrganisationId).Invoke(systemService);
            // Permission is judged with the caller's own service, so the privileges checked are
            // those of the person asking.
            response.CanApply = (CanApplyLookup ?? CanApply).Invoke(userService, userId);

            // Only the first row returned is used; null means the table is empty.
            var licence = ReadLicence(systemService);

            if (licence == null)
            {
                response.HasLicence = false;
                response.Type = "none";
                response.TypeLabel = "No licence yet";
                response.State = "none";
                response.StateLabel = "Not started";
                // The note uses LicenseValidation.TrialDays, so the text follows that constant.
                response.Notes.Add("A " + LicenseValidation.TrialDays + "-day trial starts by itself the first time a rule is created or a duplicate check runs.");
            }
            else
            {
                response.HasLicence = true;
                var name = licence.GetAttributeValue<string>("cow_name");
                var code = licence.GetAttributeValue<string>("cow_activatecode");
                response.LicencedFor = name;
                // CodeLength is 0 for a missing code, so the dialog can tell "no code" apart from
                // a short one.
                response.CodeLength = code == null ? 0 : code.Length;
                // The tail is the last six characters, and only when the code is longer than six.
                // For example, a 40-character code yields characters 34 to 39, and a code of six
                // characters or fewer yields null, so the tail is never the whole code.
                response.CodeTail = code != null && code.Length > TailLength ? code.Substring(code.Length - TailLength) : null;

                // Describe fills in Type, State, labels, dates, day counts and notes, and may set
                // CodeIsForThisOrganisation, which the check below reads.
                Describe(response, name, code, licence.GetAttributeValue<DateTime?>("createdon"));
            }

            // Bound means the record's stored name equals the environment id, ignoring case.
            // LicencedFor is null when there is no record, so the result is false in that case.
            response.BoundToThisOrganisation = !string.IsNullOrEmpty(response.OrganisationId)
                && string.Equals(response.OrganisationId, response.LicencedFor, StringComparison.OrdinalIgnoreCase);

            // This generic mismatch note is skipped when Describe has already explained that the
            // same code only needs applying again, and when the environment id is unknown.
            if (response.HasLicence && !response.BoundToThisOrganisation && !string.IsNullOrEmpty(response.OrganisationId) && !response.CodeIsForThisOrganisation)
            {
                response.Notes.Add("This licence was issued for organisation " + (string.IsNullOrEmpty(response.LicencedFor) ? "(unknown)" : response.LicencedFor) + ", not for this environment. Ask for a licence for " + response.OrganisationId + ".");
            }

            // True only if the read just made by ReadLicence, including the offline column,
            // succeeded at some point.
            response.OfflineSupported = _offlineFieldExists == true;
            // False when there is no record or the column was not part of the read.
            response.OfflineActivation = licence != null && licence.Contains(OfflineField) && licence.GetAttributeValue<bool>(OfflineField);
            // Both readers catch their own errors and return nulls or -1 counts, so a diagnostics
            // failure does not replace the licence report.
            response.Version = ReadVersion(systemService);
            response.Environment = (EnvironmentLookup ?? ReadEnvironment).Invoke(systemService);

            return response;
        }

        /// <summary>
        /// The checks run in order: readable, name matches, no end date, expired, within the
        /// warning window, then valid. Each branch returns early, so every later check can assume
        /// the earlier ones passed.
        /// </summary>
        private void Describe(LicenceStatusResponse response, string name, string code, DateTime? createdOn)
        {
            string licencedFor;
            DateTime? validUntil;
            bool isTrial;

            // When the code cannot be decoded, no type, date or day count is reported, and the
            // only detail given is whether the code was empty.
            if (!LicenseValidation.TryReadCode(code, out licencedFor, out validUntil, out isTrial))
            {
                response.Type = "none";
                response.TypeLabel = "Unreadable licence";
                response.State = "invalid";
                response.StateLabel = "Not valid";
                response.Notes.Add(string.IsNullOrWhiteSpace(code) ? "The licence record has no activation code." : "The activation code could not be read. Paste it again, or ask us for a new one.");
                return;
            }

            response.Type = isTrial ? "trial" : "full";
            response.TypeLabel = isTrial ? "Trial" : "Full licence";
            // A code with no end date counts as perpetual, whether it is a trial or a full
            // licence.
            response.Perpetual = validUntil == null;

            // This compares the organisation inside the code with the record's trimmed name, not
            // with the environment id. A null name is treated as empty.
            if (!string.Equals(licencedFor, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            {
                response.State = "invalid";

                // The one case a plain "not valid" is misleading: the organisation id is right there
                // in the code, so pasting it again applies it fine.
                if (!string.IsNullOrEmpty(response.OrganisationId) && string.Equals(licencedFor, response.OrganisationId, StringComparison.OrdinalIgnoreCase))
                {
                    // This flag makes Status skip its generic "issued for another organisation"
                    // note, because this branch adds a more specific one.
                    response.CodeIsForThisOrganisation = true;
                    response.StateLabel = "Needs applying again";
                    response.Notes.Add("The activation code saved here was issued for this environment, but the licence record still names " + (string.IsNullOrWhiteSpace(name) ? "no organisation" : name.Trim()) + ". Paste the same code below and press Apply - you do not need a new licence.");
                }
                else
                {
                    response.StateLabel = "Not valid for this organisation";
                }
                return;
            }

            // There is no end date, so ValidUntil stays unset and DaysRemaining stays -1.
            if (validUntil == null)
            {
                response.State = "valid";
                response.StateLabel = isTrial ? "Trial, no end date" : "Licensed";
                return;
            }

            // The round-trip "o" format keeps the full date, time and kind, so the client can
            // parse it exactly.
            response.ValidUntil = validUntil.Value.ToString("o");

            // Days is fractional and is floored for display. For example, 2.7 days gives 2 and
            // -0.3 days gives -1.
            var days = (validUntil.Value - Now()).TotalDays;
            response.DaysRemaining = (int)Math.Floor(days);

            // A licence whose end time is exactly now already counts as expired.
            if (days <= 0)
            {
                response.State = "expired";
                response.StateLabel = isTrial ? "Trial ended" : "Expired";

                // Trials get no grace period, so an ended trial has only the "Trial ended" label
                // and no note.
                if (!isTrial)
                {
                    // Grace counts from the end date. For example, with a 14-day grace and a
                    // licence that ended 3.5 days ago, graceDays is 10.5, so GraceDaysRemaining is
                    // 10 and InGrace is true.
                    var graceEnds = validUntil.Value.AddDays(LicenseValidation.GraceDays);
                    var graceDays = (graceEnds - Now()).TotalDays;
                    response.GraceEndsOn = graceEnds.ToString("o");
                    response.InGrace = graceDays > 0;
                    // Once grace has ended, -1 is reported instead of a negative count.
                    response.GraceDaysRemaining = response.InGrace ? (int)Math.Floor(graceDays) : -1;
                    response.StateLabel = response.InGrace ? "Expired - in grace" : "Expired";

                    string graceMessage;
                    // A value of 0 means less than a whole day of grace is left. The -1 value also
                    // lands here, but that text is only used while in grace.
                    if (response.GraceDaysRemaining <= 0)
                    {
                        graceMessage = "until the end of today";
                    }
                    else if (response.GraceDaysRemaining == 1)
                    {
                        graceMessage = "today and tomorrow";
                    }
                    else
                    {
                        graceMessage = "for another " + response.GraceDaysRemaining + " days";
                    }

                    response.Notes.Add(response.InGrace
                        ? "Your rules and bulk operations keep running " + graceMessage + ", but no new rules can be created. Duplicate checks when users save records keep working either way."
                        : "The " + LicenseValidation.GraceDays + "-day grace period has ended. Bulk detection and merges stop, duplicate results and the merge screens cannot be opened, and rules cannot be created or changed. Duplicate checks when users save records keep working.");
                }
                return;
            }

            // The warning window comes from the public ExpiringWithinDays constant.
            const int expiringWithinDays = ExpiringWithinDays;

            // Days here is above 0. For example, 30.0 days left is "expiring" and 30.2 days is
            // "valid". Under one whole day floors to 0, which gives "Expires today".
            if (days <= expiringWithinDays)
            {
                response.State = "expiring";
                response.StateLabel = response.DaysRemaining <= 0
                    ? "Expires today"
                    : response.DaysRemaining == 1 ? "Expires tomorrow" : "Expires in " + response.DaysRemaining + " days";
            }
            else
            {
                response.State = "valid";
                response.StateLabel = isTrial ? "Trial" : "Licensed";
            }
        }

        /// <summary>Validate the code and write it to the licence record.</summary>
        public void Apply(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            LicenceApplyResponse response;
            try
            {
                // A missing request becomes "{}", and a null deserialized object becomes an empty
                // request. A missing code therefore reaches the overload as null and is rejected
                // there with a message.
                var request = JsonConvert.DeserializeObject<LicenceApplyRequest>(operation.cow_Request ?? "{}") ?? new LicenceApplyRequest();
                response = Apply(pluginContext.OrganizationServiceAsSystem, pluginContext.OrganizationService, pluginContext.InitiatingUserId, request.Code);
            }
            catch (Exception ex)
            {
                response = new LicenceApplyResponse { Error = ex.Message };
            }

            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// The checks run in a fixed order before anything is written: permission, non-empty,
        /// readable, issued for this environment or for the name already stored, and not expired.
        /// </summary>
        public LicenceApplyResponse Apply(IOrganizationService systemService, IOrganizationService userService, Guid userId, string code)
        {
            if (!(CanApplyLookup ?? CanApply).Invoke(userService, userId))
            {
                throw new InvalidPluginExecutionException("You do not have permission to change the licence. Ask a system administrator to apply it.");
            }

            // Null becomes empty and surrounding whitespace is removed, so a pasted code with
            // stray spaces or line ends still decodes.
            code = (code ?? "").Trim();
            if (code.Length == 0)
            {
                throw new InvalidPluginExecutionException("Paste the activation code first.");
            }

            string licencedFor;
            DateTime? validUntil;
            bool isTrial;

            if (!LicenseValidation.TryReadCode(code, out licencedFor, out validUntil, out isTrial))
            {
                throw new InvalidPluginExecutionException("That is not a valid activation code. Copy it again from the message we sent you - it is one long line with no spaces.");
            }

            // The environment id is null when the organisation cannot be read, and then only a
            // match on the stored name can let the code through.
            var environmentId = (OrganisationLookup ?? ReadOrganisationId).Invoke(systemService);
            var current = ReadLicence(systemService);
            var existingName = current == null ? null : current.GetAttributeValue<string>("cow_name");

            // A code keyed to this organisation id may land on a record that still names something
            // else, so repairing the name is as legitimate as adding the code.
            var codeMatchesEnvironment = !string.IsNullOrEmpty(environmentId) && string.Equals(licencedFor, environmentId, StringComparison.OrdinalIgnoreCase);
            // The stored name is trimmed before comparing, the same way Describe compares it.
            var codeMatchesName = !string.IsNullOrEmpty(existingName) && string.Equals(licencedFor, existingName.Trim(), StringComparison.OrdinalIgnoreCase);

            if (!codeMatchesEnvironment && !codeMatchesName)
            {
                throw new InvalidPluginExecutionException("This code was issued for organisation " + licencedFor + ", and this environment is " + (string.IsNullOrEmpty(environmentId) ? "(unknown)" : environmentId) + ". Ask us for a licence for this environment.");
            }

            // A code whose end time is now or earlier is refused. Codes with no end date skip this
            // check.
            if (validUntil != null && validUntil.Value <= Now())
            {
                throw new InvalidPluginExecutionException("That code expired on " + validUntil.Value.ToString("yyyy-MM-dd") + ". Ask us for a current one.");
            }

            var created = false;

            // With no record yet, an empty one is created through the caller's service and then
            // filled by the update below.
            if (current == null)
            {
                current = new Entity(cow_cowialicense.EntityLogicalName);
                current.Id = userService.Create(current);
                created = true;
                // Clearing the name forces the environment id to be written into the new record
                // when the code matched the environment.
                existingName = null;
            }

            var update = new Entity(cow_cowialicense.EntityLogicalName, current.Id);
            update["cow_activatecode"] = code;

            var nameRepaired = false;
            // The name is rewritten only when the code matched the environment and the record does
            // not already name it. A code accepted only through the stored name leaves that name
            // as it is.
            if (codeMatchesEnvironment && !string.IsNullOrEmpty(environmentId) && !string.Equals(existingName ?? "", environmentId, StringComparison.OrdinalIgnoreCase))
            {
                update["cow_name"] = environmentId;
                // A new record is not counted as repaired; its message gets the "created" sentence
                // instead.
                nameRepaired = !created;
            }

            // Use the caller's own service (not the system one) so the change is made as the
            // person who pressed Apply.
            userService.Update(update);

            // Rereading gives the reply the state that would be reported now, so the message below
            // reflects what actually validates after the write.
            var status = Status(systemService, userService, userId);

            // The success text uses the end date of the code just applied, shown as day, month
            // name and year.
            var message = status.State == "valid" || status.State == "expiring"
                ? (status.Perpetual
                    ? "Licence applied."
                    : "Licence applied. Valid until " + validUntil.Value.ToString("d MMMM yyyy") + ".")
                : "The code was saved, but the licence still does not validate. Please send us the organisation id shown above.";

            // The extra sentences are appended after the main message, repair first and creation
            // second.
            if (nameRepaired)
            {
                message += " The licence record now names this environment.";
            }
            if (created)
            {
                message += " A licence record was created.";
            }

            return new LicenceApplyResponse { Message = message, Status = status };
        }

        /// <summary>Turns offline activation on or off.</summary>
        public void SetOffline(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            LicenceApplyResponse response;
            try
            {
                // Same envelope as Apply: any failure, including a permission refusal, comes back
                // as Error in the JSON reply.
                var request = JsonConvert.DeserializeObject<LicenceOfflineRequest>(operation.cow_Request ?? "{}") ?? new LicenceOfflineRequest();
                response = SetOffline(pluginContext.OrganizationServiceAsSystem, pluginContext.OrganizationService, pluginContext.InitiatingUserId, request.Offline);
            }
            catch (Exception ex)
            {
                response = new LicenceApplyResponse { Error = ex.Message };
            }

            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// The read has to come before the schema check, because ReadLicence is what sets the flag,
        /// and the flag is still null on the first call after a load or after ForgetSchemaProbe.
        /// </summary>
        public LicenceApplyResponse SetOffline(IOrganizationService systemService, IOrganizationService userService, Guid userId, bool offline)
        {
            if (!(CanApplyLookup ?? CanApply).Invoke(userService, userId))
            {
                throw new InvalidPluginExecutionException("You do not have permission to change this. Ask a system administrator.");
            }

            var current = ReadLicence(systemService);

            // Both false and a still-unknown flag are refused here.
            if (!(_offlineFieldExists == true))
            {
                throw new InvalidPluginExecutionException("This environment is running a solution version that cannot store the setting yet. Update the Data Quality App solution first.");
            }

            // This setting never creates a record, unlike Apply.
            if (current == null)
            {
                throw new InvalidPluginExecutionException("There is no licence record yet. The setting can be changed once the trial has started or a licence has been applied.");
            }

            var update = new Entity(cow_cowialicense.EntityLogicalName, current.Id);
            // Only the offline column is written; the code and the name are left untouched.
            update[OfflineField] = offline;
            userService.Update(update);

            // The fresh status lets the dialog show the new OfflineActivation value straight away.
            var status = Status(systemService, userService, userId);
            var message = offline
                ? "Offline activation is on. The app will not contact us, and licences arrive by email as before."
                : "Offline activation is off. The app can now collect a licence as soon as one is issued.";

            return new LicenceApplyResponse { Message = message, Status = status };
        }

        /// <summary>Reads the licence record. The first read decides whether the offline column exists.</summary>
        private static Entity ReadLicence(IOrganizationService systemService)
        {
            // The wider read is tried while the flag is unknown or true. Once it is false, only
            // the narrower read is made.
            if (_offlineFieldExists != false)
            {
                try
                {
                    // Any exception from this read sets the flag to false. The flag stays false
                    // for the lifetime of the static field until ForgetSchemaProbe clears it.
                    var licence = ReadLicence(systemService, includeOffline: true);
                    _offlineFieldExists = true;
                    return licence;
                }
                catch (Exception)
                {
                    // Take it that the column does not exist on this environment yet and stop asking.
                    _offlineFieldExists = false;
                }
            }

            // Runs when the flag was already false or the wider read just failed. Its own
            // exceptions propagate to the caller.
            return ReadLicence(systemService, includeOffline: false);
        }

        private static Entity ReadLicence(IOrganizationService systemService, bool includeOffline)
        {
            // These are the columns every environment is expected to have. The offline column is
            // added only when probing for it.
            var columns = new List<string> { "cow_name", "cow_activatecode", "cow_type", "cow_activationstatus", "cow_validuntil", "createdon" };
            if (includeOffline)
            {
                columns.Add(OfflineField);
            }

            // TopCount 1 with no sort returns at most one row. If the table has none,
            // FirstOrDefault yields null.
            var query = new QueryExpression(cow_cowialicense.EntityLogicalName)
            {
                NoLock = true,
                TopCount = 1,
                ColumnSet = new ColumnSet(columns.ToArray())
            };
            return systemService.RetrieveMultiple(query).Entities.FirstOrDefault();
        }

        /// <summary>Clears the remembered schema answer. For tests, which swap the organisation service.</summary>
        public static void ForgetSchemaProbe()
        {
            // Resetting to null makes the next ReadLicence probe the offline column again.
            _offlineFieldExists = null;
        }

        /// <summary>"orgXXXXXXXXXXXXXXXX", or null if it cannot be read.</summary>
        private static string ReadOrganisationId(IOrganizationService systemService)
        {
            try
            {
                // Reads with the system service, so the caller's privileges do not affect the
                // result.
                var query = new QueryExpression("organization")
                {
                    NoLock = true,
                    TopCount = 1,
                    ColumnSet = new ColumnSet("organizationid")
                };
                var organisation = systemService.RetrieveMultiple(query).Entities.FirstOrDefault();
                if (organisation == null)
                {
                    return null;
                }

                var id = organisation.GetAttributeValue<Guid>("organizationid");
                // The "N" format gives 32 hex digits with no hyphens. An empty Guid, a missing row
                // or any error gives null, which makes BoundToThisOrganisation false and leaves
                // Apply with only the name match.
                return id == Guid.Empty ? null : id.ToString("N");
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Identity, edition and size of this environment, for an attached diagnostics file. None of
        /// it needs a write: it describes the environment rather than changing it.
        /// </summary>
        private static EnvironmentFacts ReadEnvironment(IOrganizationService systemService)
        {
            // A count of -1 means it could not be read. The text fields stay null if the
            // organisation details are unavailable.
            var facts = new EnvironmentFacts { UserCount = -1, TotalEnabledUsers = -1 };

            try
            {
                // One request returns the current organisation's details. The Default endpoint
                // access type is requested.
                var detail = ((RetrieveCurrentOrganizationResponse)systemService.Execute(
                    new RetrieveCurrentOrganizationRequest { AccessType = EndpointAccessType.Default })).Detail;

                if (detail != null)
                {
                    facts.FriendlyName = detail.FriendlyName;
                    facts.UrlName = detail.UrlName;
                    facts.UniqueName = detail.UniqueName;
                    facts.PlatformVersion = detail.OrganizationVersion;

                    // Read by name: not every SDK version has these members.
                    facts.TenantId = TextProperty(detail, "TenantId");
                    // Looked up by reflection, so the value is null if this SDK's detail object
                    // has no such property.
                    facts.EnvironmentId = TextProperty(detail, "EnvironmentId");
                    facts.Geo = TextProperty(detail, "Geo");
                }
            }
            catch (Exception)
            {
                // Not worth failing a licence report over.
            }

            // Counting runs outside the try above, so a failed details request does not stop the
            // user counts.
            CountUsers(systemService, facts);

            return facts;
        }

        /// <summary>A top-level text property by name, or null. Defensive against SDK shape changes.</summary>
        private static string TextProperty(object instance, string name)
        {
            if (instance == null)
            {
                return null;
            }

            try
            {
                // GetProperty with only a name finds public instance or static properties. An
                // unknown name gives null rather than an exception.
                var property = instance.GetType().GetProperty(name);
                if (property == null)
                {
                    return null;
                }

                var value = property.GetValue(instance, null);

                // Non-string values are turned into text with ToString, so a Guid or an enum still
                // comes back as text.
                return value == null ? null : value.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Enabled users that are not application accounts: all of them, and those with read-write
        /// access only (<c>accessmode</c> 0).
        /// </summary>
        private static void CountUsers(IOrganizationService systemService, EnvironmentFacts facts)
        {
            try
            {
                // If the first count throws, both counts stay -1. If only the second throws, the
                // total is kept and UserCount stays -1.
                facts.TotalEnabledUsers = CountUsers(systemService, licensedOnly: false);
                facts.UserCount = CountUsers(systemService, licensedOnly: true);
            }
            catch (Exception)
            {
                // A permissions edge case; the counts stay unknown.
            }
        }

        /// <summary>
        /// Counts matching users page by page, since one RetrieveMultiple call returns at most one
        /// page.
        /// </summary>
        private static int CountUsers(IOrganizationService systemService, bool licensedOnly)
        {
            // ColumnSet(false) returns only ids, which is enough for counting. Pages hold 5000
            // rows.
            var query = new QueryExpression("systemuser")
            {
                NoLock = true,
                ColumnSet = new ColumnSet(false),
                PageInfo = new PagingInfo { Count = 5000, PageNumber = 1 }
            };
            query.Criteria.AddCondition("isdisabled", ConditionOperator.Equal, false);
            // Users with an application id are application accounts, so they are excluded from
            // both counts.
            query.Criteria.AddCondition("applicationid", ConditionOperator.Null);

            if (licensedOnly)
            {
                query.Criteria.AddCondition("accessmode", ConditionOperator.Equal, 0); // Read-Write
            }

            var total = 0;

            while (true)
            {
                // For example, 12,000 matching users come back as pages of 5000, 5000 and 2000,
                // giving a total of 12,000.
                var page = systemService.RetrieveMultiple(query);
                total += page.Entities.Count;

                if (!page.MoreRecords)
                {
                    return total;
                }

                query.PageInfo.PageNumber++;
                // The cookie from the previous page is passed along with the next page number, so
                // the service can continue where it stopped.
                query.PageInfo.PagingCookie = page.PagingCookie;
            }
        }

        /// <summary>
        /// Unique name and version of each installed app solution, sorted and joined, for display only.
        /// </summary>
        private static string ReadVersion(IOrganizationService systemService)
        {
            try
            {
                var query = new QueryExpression(Data.Solution.EntityLogicalName)
                {
                    NoLock = true,
                    ColumnSet = new ColumnSet("uniquename", "version")
                };
                // Only these three unique names are looked for. A solution that is not installed
                // is simply missing from the list.
                query.Criteria.AddCondition("uniquename", ConditionOperator.In, "DuplicateDetection", "DataQualityApp", "DuplicateDetectionOFAddon");

                // Each entry reads as "uniquename version". They are sorted so the text comes out
                // the same whichever order the rows arrive in.
                var names = systemService.RetrieveMultiple(query).Entities
                    .Select(e => e.GetAttributeValue<string>("uniquename") + " " + e.GetAttributeValue<string>("version"))
                    .OrderBy(t => t)
                    .ToList();

                // Null means none of the listed solutions was found, or the query failed.
                return names.Count == 0 ? null : string.Join(", ", names);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Checked by the plugin rather than relying on the form: the same operation is reachable from a
        /// custom page or a direct call. Fails open if the check itself cannot run, because locking a
        /// partner out of their own environment over a Dataverse hiccup would be far worse.
        /// </summary>
        internal static bool CanApply(IOrganizationService userService, Guid userId)
        {
            try
            {
                // Asks for the privileges the user holds through roles. A null response or a null
                // list counts as allowed.
                var response = (RetrieveUserPrivilegesResponse)userService.Execute(
                    new RetrieveUserPrivilegesRequest { UserId = userId });

                if (response == null || response.RolePrivileges == null)
                {
                    return true;
                }

                // Looks up the id of the write privilege on the licence table by its name, because
                // role privileges are listed by id only.
                var query = new QueryExpression(Privilege.EntityLogicalName)
                {
                    ColumnSet = new ColumnSet("privilegeid"),
                    TopCount = 1,
                    NoLock = true
                };
                query.Criteria.AddCondition("name", ConditionOperator.Equal, "prvWritecow_cowialicense");

                var privilege = userService.RetrieveMultiple(query).Entities.FirstOrDefault();
                // If that privilege cannot be found, the check allows the change.
                if (privilege == null)
                {
                    return true;
                }

                // The user may apply only if one of their role privileges has that id. The depth
                // of the privilege is not considered.
                return response.RolePrivileges.Any(p => p.PrivilegeId == privilege.Id);
            }
            catch (Exception)
            {
                return true;
            }
        }

    }
}
