/*
 * Checks and completes a duplicate detection rule as it is created or updated, setting derived
 * columns on the rule entity. It resolves each configuration column from the PreImage and the save
 * through TrueValue. It refreshes view and key metadata when a target entity and result view are
 * known, and sets or checks the source and target filter FetchXML according to each filter option.
 * A save that carries none of the configuration columns skips all of that. Every path ends in
 * RequireMayChangeAutoMerge, which asks DqaRoles for a role only when TurnsOnOrChangesAutoMerge
 * reports auto-merge being switched on or reconfigured.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Plugins.Operations;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;

namespace DuplicateDetection.Plugins
{
    public class DuplicateDetectionRulePreCreateOrUpdate : BasePlugin
    {
        /// <summary>
        /// Option-set values of cow_EntityFilter and cow_TargetFilter: all records empties the
        /// filter FetchXML, select view copies it from a named view, and advanced keeps the
        /// supplied FetchXML and only checks that GetQueryFromFetch returns a query for it.
        /// </summary>
        private const int AllRecordsFilter = 181470000;
        private const int SelectViewFilter = 181470001;
        private const int AdvancedFilter = 181470002;

        /// <summary>Auto-merge flag columns.</summary>
        public static readonly string[] AutoMergeFlags = { "cow_automergeconfigured", "cow_backgroundautomergeconfigured" };

        /// <summary>Auto-merge setting columns.</summary>
        public static readonly string[] AutoMergeSettings = { "cow_automergesettings", "cow_automergebackgroundsettings" };

        /// <summary>
        /// The steps run in a fixed order: license check, early return, metadata refresh, filter
        /// FetchXML, manual-merge view fields, advanced-filter checks, auto-merge reset, and
        /// finally the permission check; an InvalidPluginExecutionException at any step rejects the
        /// save.
        /// </summary>
        public override void Execute(PluginContext pluginContext, Entity target)
        {
            // Runs before any other step, including for saves that change no configuration; the
            // flag passed is true only for Create, compared case-insensitively.
            LicenseValidation.CheckNumberOfRules(pluginContext.OrganizationServiceAsSystem, pluginContext.ExecutionContext.MessageName.ToLowerInvariant() == "create");

            var duplicateDetectionRule = target.ToEntity<cow_duplicatedetectionrule>();

            // On Create the "pre-image" is the saved rule itself, so each TrueValue call below
            // receives the same value twice; on Update the image registered as PreImage is read by
            // name.
            var preImageDuplicateDetectionRule = duplicateDetectionRule;
            if (pluginContext.ExecutionContext != null && pluginContext.ExecutionContext.MessageName.ToLower() == "update")
            {
                preImageDuplicateDetectionRule = pluginContext.ExecutionContext.PreEntityImages["PreImage"].ToEntity<cow_duplicatedetectionrule>();
            }

            // These properties read the saved columns only, so a column sent as null looks the
            // same as one not sent; an update carrying only auto-merge columns, for example,
            // touches no metadata or FetchXML and goes straight to the permission check.
            if (duplicateDetectionRule.cow_TargetEntity == null
                && duplicateDetectionRule.cow_ResultView == null
                && (duplicateDetectionRule.cow_UpdateMetadata ?? false) == false
                && duplicateDetectionRule.cow_SourceEntity == null
                && duplicateDetectionRule.cow_EntityFilter == null
                && duplicateDetectionRule.cow_FilteringFetchXML == null
                && duplicateDetectionRule.cow_filteringview == null
                && duplicateDetectionRule.cow_TargetFilter == null
                && duplicateDetectionRule.cow_TargetFilteringFetchXML == null
                && duplicateDetectionRule.cow_TargetFilteringView == null
                && duplicateDetectionRule.cow_ManualMergeFilterView == null
                && (duplicateDetectionRule.cow_RegisterFormScripts ?? false) == false)
            {
                RequireMayChangeAutoMerge(pluginContext, target);
                return;
            }

            // Any save that gets past the early return has UpdateMetadata written as false here,
            // whatever value it carried.
            duplicateDetectionRule.cow_UpdateMetadata = false;

            // Each value is resolved by TrueValue from the pre-image value, the saved value and
            // the saved rule; the as casts give null when the resolved value is not of the
            // expected type.
            var targetEntity = TrueValue(preImageDuplicateDetectionRule.cow_TargetEntity, duplicateDetectionRule.cow_TargetEntity, duplicateDetectionRule, () => duplicateDetectionRule.cow_TargetEntity) as string;
            var sourceEntity = TrueValue(preImageDuplicateDetectionRule.cow_SourceEntity, duplicateDetectionRule.cow_SourceEntity, duplicateDetectionRule, () => duplicateDetectionRule.cow_SourceEntity) as string;
            var resultView = TrueValue(preImageDuplicateDetectionRule.cow_ResultView, duplicateDetectionRule.cow_ResultView, duplicateDetectionRule, () => duplicateDetectionRule.cow_ResultView) as string;
            var sourceFilter = TrueValue(preImageDuplicateDetectionRule.cow_EntityFilter, duplicateDetectionRule.cow_EntityFilter, duplicateDetectionRule, () => duplicateDetectionRule.cow_EntityFilter) as OptionSetValue;
            var sourceFilterView = TrueValue(preImageDuplicateDetectionRule.cow_filteringview, duplicateDetectionRule.cow_filteringview, duplicateDetectionRule, () => duplicateDetectionRule.cow_filteringview) as string;
            var targetFilter = TrueValue(preImageDuplicateDetectionRule.cow_TargetFilter, duplicateDetectionRule.cow_TargetFilter, duplicateDetectionRule, () => duplicateDetectionRule.cow_TargetFilter) as OptionSetValue;
            var targetFilterView = TrueValue(preImageDuplicateDetectionRule.cow_TargetFilteringView, duplicateDetectionRule.cow_TargetFilteringView, duplicateDetectionRule, () => duplicateDetectionRule.cow_TargetFilteringView) as string;
            var manualMergeFilterView = TrueValue(preImageDuplicateDetectionRule.cow_ManualMergeFilterView, duplicateDetectionRule.cow_ManualMergeFilterView, duplicateDetectionRule, () => duplicateDetectionRule.cow_ManualMergeFilterView) as string;

            var duplicateDetectionOperation = new Operations.DuplicateDetection(null);

            // Metadata is refreshed only when both a target entity and a result view are resolved;
            // otherwise the stored metadata columns are left as they are.
            if (targetEntity != null && resultView != null)
            {
                var metadata = duplicateDetectionOperation.RefreshMetadata(pluginContext.OrganizationServiceAsSystem, targetEntity, resultView, sourceEntity);
                // An empty view id is treated as the named result view not being found for the
                // target entity, and the save is rejected.
                if (string.IsNullOrEmpty(metadata.cow_ResultViewId))
                {
                    throw new InvalidPluginExecutionException($"Could not find view for entity {targetEntity} with name {resultView}");
                }

                // All ten derived columns are overwritten together from one refresh, so they
                // describe the same target, source and view.
                duplicateDetectionRule.cow_SourcePrimaryIdAttribute = metadata.cow_SourcePrimaryIdAttribute;
                duplicateDetectionRule.cow_PrimaryIdAttribute = metadata.cow_PrimaryIdAttribute;
                duplicateDetectionRule.cow_SourcePrimaryField = metadata.cow_SourcePrimaryField;
                duplicateDetectionRule.cow_TargetPrimaryField = metadata.cow_TargetPrimaryField;
                duplicateDetectionRule.cow_SourceTypeCode = metadata.cow_SourceTypeCode;
                duplicateDetectionRule.cow_TargetTypeCode = metadata.cow_TargetTypeCode;
                duplicateDetectionRule.cow_LayoutXML = metadata.cow_LayoutXML;
                duplicateDetectionRule.cow_ResultViewId = metadata.cow_ResultViewId;
                duplicateDetectionRule.cow_MetadataXML = metadata.cow_MetadataXML;
                duplicateDetectionRule.cow_SourceOrganizationOwned = metadata.cow_SourceOrganizationOwned;
            }

            // All records stores an empty string, not null, in the filter FetchXML column.
            if (sourceFilter != null && sourceFilter.Value == AllRecordsFilter)
            {
                duplicateDetectionRule.cow_FilteringFetchXML = "";
            }

            if (targetFilter != null && targetFilter.Value == AllRecordsFilter)
            {
                duplicateDetectionRule.cow_TargetFilteringFetchXML = "";
            }

            // Select view replaces the source FetchXML with the chosen view's query only when the
            // source entity and view name are both resolved; otherwise the column keeps what the
            // save holds.
            if (sourceEntity != null && sourceFilter != null && sourceFilter.Value == SelectViewFilter && sourceFilterView != null)
            {
                duplicateDetectionRule.cow_FilteringFetchXML = duplicateDetectionOperation.GetViewFetchXml(pluginContext.OrganizationServiceAsSystem, sourceEntity, sourceFilterView);
            }

            if (targetEntity != null && targetFilter != null && targetFilter.Value == SelectViewFilter && targetFilterView != null)
            {
                duplicateDetectionRule.cow_TargetFilteringFetchXML = duplicateDetectionOperation.GetViewFetchXml(pluginContext.OrganizationServiceAsSystem, targetEntity, targetFilterView);
            }

            // The "-- None --" choice counts as no view. Otherwise the view is looked up on the
            // target entity and its columns are stored comma-joined, so fields name and email give
            // "name,email".
            if (!string.IsNullOrWhiteSpace(manualMergeFilterView) && manualMergeFilterView != "-- None --")
            {
                try
                {
                    var dataContext = new DataContext(pluginContext.OrganizationServiceAsSystem);
                    var manualMergeFilterViewLayoutXml = duplicateDetectionOperation.GetViewLayoutXml(dataContext, targetEntity, manualMergeFilterView, out var _);
                    var manualMergeFilterViewFields = duplicateDetectionOperation.GetViewFields(manualMergeFilterViewLayoutXml);

                    duplicateDetectionRule.cow_ManualMergeFilterViewFields = string.Join(",", manualMergeFilterViewFields);
                }
                catch
                {
                    // Every failure while reading the view or its columns ends in this one
                    // message, and the original exception is not passed on.
                    throw new InvalidPluginExecutionException("Error getting columns from Manual Merge Filtering View. Please try another view.");
                }
            }
            else
            {
                // With no view, both the manual-merge FetchXML and the field list are emptied,
                // whereas the branch above sets only the field list.
                duplicateDetectionRule.cow_ManualMergeFilterViewFetchXML = "";
                duplicateDetectionRule.cow_ManualMergeFilterViewFields = "";
            }

            // Advanced filters are only validated: the FetchXML, resolved from pre-image and save
            // like the other columns, is left unchanged, and a null query from GetQueryFromFetch
            // rejects the save.
            if (sourceFilter != null && sourceFilter.Value == AdvancedFilter)
            {
                var fetchXml = TrueValue(preImageDuplicateDetectionRule.cow_FilteringFetchXML, duplicateDetectionRule.cow_FilteringFetchXML, duplicateDetectionRule, () => duplicateDetectionRule.cow_FilteringFetchXML) as string;
                var query = duplicateDetectionOperation.GetQueryFromFetch(pluginContext.OrganizationServiceAsSystem, fetchXml);
                if (query == null)
                {
                    throw new InvalidPluginExecutionException("Invalid Source Filtering Fetch XML. Please provide a valid Fetch XML for filtering or select a different Entity Filter option.");
                }
            }

            if (targetFilter != null && targetFilter.Value == AdvancedFilter)
            {
                var fetchXml = TrueValue(preImageDuplicateDetectionRule.cow_TargetFilteringFetchXML, duplicateDetectionRule.cow_TargetFilteringFetchXML, duplicateDetectionRule, () => duplicateDetectionRule.cow_TargetFilteringFetchXML) as string;
                var query = duplicateDetectionOperation.GetQueryFromFetch(pluginContext.OrganizationServiceAsSystem, fetchXml);
                if (query == null)
                {
                    throw new InvalidPluginExecutionException("Invalid Target Filtering Fetch XML. Please provide a valid Fetch XML for filtering or select a different Entity Filter option.");
                }
            }

            // A new rule, or one whose source or target entity was reconfigured,
            // starts without any auto-merge configuration.
            var entityChanged = pluginContext.ExecutionContext?.MessageName?.ToLower() != "update"
                || (duplicateDetectionRule.cow_TargetEntity != null && preImageDuplicateDetectionRule.cow_TargetEntity != null
                        && !string.Equals(duplicateDetectionRule.cow_TargetEntity, preImageDuplicateDetectionRule.cow_TargetEntity, StringComparison.OrdinalIgnoreCase))
                || (duplicateDetectionRule.cow_SourceEntity != null && preImageDuplicateDetectionRule.cow_SourceEntity != null
                        && !string.Equals(duplicateDetectionRule.cow_SourceEntity, preImageDuplicateDetectionRule.cow_SourceEntity, StringComparison.OrdinalIgnoreCase));
            // The entity comparison ignores case and needs both old and new values, so clearing an
            // entity column does not count as a change; on Create, or with no execution context,
            // this is always true.
            if (entityChanged)
            {
                duplicateDetectionRule.cow_AutoMergeConfigured = false;
                duplicateDetectionRule.cow_BackgroundAutoMergeConfigured = false;
                duplicateDetectionRule.cow_AutoMergeSettings = null;
                duplicateDetectionRule.cow_AutoMergeBackgroundSettings = null;
            }

            // The permission check runs last and looks at target, the incoming save.
            RequireMayChangeAutoMerge(pluginContext, target);
        }

        /// <summary>
        /// Turning auto-merge on, or changing its configuration, is limited to
        /// DQA Administrators and Bulk Operators. Rows written by the system's
        /// own background operation are exempt.
        /// </summary>
        private static void RequireMayChangeAutoMerge(PluginContext pluginContext, Entity target)
        {
            // A save carrying none of the four auto-merge columns needs no role.
            if (!AutoMergeFlags.Concat(AutoMergeSettings).Any(target.Contains))
            {
                return;
            }

            // On Update the current values are read with the system service, not from the
            // pre-image, and only the four auto-merge columns are read; otherwise stored is null,
            // so any flag set true or any non-blank setting counts as a change.
            var stored = pluginContext.ExecutionContext?.MessageName?.ToLowerInvariant() == "update"
                ? pluginContext.OrganizationServiceAsSystem.Retrieve(
                    target.LogicalName, target.Id, new ColumnSet(AutoMergeFlags.Concat(AutoMergeSettings).ToArray()))
                : null;

            if (!TurnsOnOrChangesAutoMerge(target, stored))
            {
                return;
            }

            // Consulted only after the change test, so the background-operation exemption matters
            // only when a role would otherwise be required.
            if (BackgroundOperationPreCreate.IsCreatedBySystem(pluginContext))
            {
                return;
            }

            // The role is checked for the initiating user, while the lookup uses the system
            // service.
            DqaRoles.RequireAdminOrBulkOperator(
                pluginContext.OrganizationServiceAsSystem,
                pluginContext.InitiatingUserId,
                "Setting up auto-merge on a duplicate rule");
        }

        /// <summary>
        /// True when the change switches auto-merge on (a flag going from off or
        /// unset to on) or sets a stored setting to a new, non-empty value. A
        /// change that only switches it off, clears a setting, or keeps the same
        /// setting value needs no role.
        /// </summary>
        public static bool TurnsOnOrChangesAutoMerge(Entity target, Entity stored)
        {
            // Flags absent from the save are skipped. For example, stored false with saved true
            // returns true; saved true over stored true, or saved false, moves on.
            foreach (var flag in AutoMergeFlags)
            {
                if (!target.Contains(flag))
                {
                    continue;
                }

                // A null flag counts as off, and so does a missing stored row on Create.
                var becomesOn = target.GetAttributeValue<bool?>(flag) == true;
                var wasOn = stored?.GetAttributeValue<bool?>(flag) == true;
                if (becomesOn && !wasOn)
                {
                    return true;
                }
            }

            foreach (var setting in AutoMergeSettings)
            {
                if (!target.Contains(setting))
                {
                    continue;
                }

                // Example: stored "A" and saved "a" differ under the ordinal comparison and return
                // true, while saving "A" again, "" or whitespace does not.
                var changed = target.GetAttributeValue<string>(setting);
                var stayed = stored?.GetAttributeValue<string>(setting);
                // Clearing a setting does not turn auto-merge on.
                if (!string.IsNullOrWhiteSpace(changed) && !string.Equals(changed, stayed, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
