/*
 * Routes a cow_duplicatedetectionoperation request record to the handler chosen by the exact text
 * in its cow_operation field. Handlers receive the plugin context and the typed record, and
 * several branches shown here put their answer into the record's cow_Response field. Execute first
 * leaves on a blank operation name. It then runs a rule-count licence check for every name outside
 * a fixed exemption list, and only after that branches on the pipeline stage. At stage 20, or
 * whenever ForcePreOperationsProcessing is set, one chain of comparisons serves the in-transaction
 * operations; at any other stage a second chain serves exactly the fourteen names that
 * IsPreValidationOnly lists. A matching branch creates its handler object afresh, so nothing is
 * shared between requests except the read-only name fields and the force flag.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using DuplicateDetection.Plugins.Helpers;
using DuplicateDetection.Data;
using DuplicateDetection.Plugins.Operations;
using DuplicateDetection.Data.Models;
using Microsoft.Xrm.Sdk.Query;
using System.Linq;

namespace DuplicateDetection.Plugins
{
    public class DuplicateDetectionOperationPreCreate : BasePlugin
    {
        /// <summary>
        /// Execute compares these values to cow_operation with ==, which is ordinal and
        /// case-sensitive. For example, 'Check_Duplicates_On_Create' matches no branch, and because
        /// it is also outside the exemption list it still triggers the licence check. Renaming a
        /// field is harmless. Changing its text means requests that carry the old text reach no
        /// handler.
        /// </summary>
        private readonly string OperationCheckDuplicatesOnCreate = "check_duplicates_on_create";
        /// <summary>
        /// Create and update checks differ only in this text. Both values lead to the same
        /// CheckDuplicatesOperation call in Execute.
        /// </summary>
        private readonly string OperationCheckDuplicatesOnUpdate = "check_duplicates_on_update";
        private readonly string OperationGetEntities = "get_entities";
        private readonly string OperationNotDuplicateAdd = "notduplicate_add";
        private readonly string OperationNotDuplicateRemove = "notduplicate_remove";
        private readonly string OperationNotDuplicateList = "notduplicate_list";
        private readonly string OperationNotDuplicateRemoveById = "notduplicate_remove_by_id";
        private readonly string OperationGetFields = "get_fields";
        private readonly string OperationGetTextFields = "get_text_fields";
        private readonly string OperationGetViews = "get_views";
        /// <summary>
        /// The text sent is 'find_dupes_for_records_and_rule', with 'records' in the plural,
        /// although the field name uses the singular.
        /// </summary>
        private readonly string OperationFindDupesForRecordAndRule = "find_dupes_for_records_and_rule";
        private readonly string OperationGetAllRecords = "get_all_records";
        private readonly string OperationCreateBulkOperation = "create_bulk_operation";
        /// <summary>
        /// The value 'cleanup_note' does not follow the field name. A request must carry this exact
        /// text to reach CleanupBulkOperation.
        /// </summary>
        private readonly string OperationBulkOperationCleanup = "cleanup_note";
        /// <summary>
        /// 'merge' and 'merge_bulk' are dispatched only in the non-pre-operation branch. Comparing
        /// by equality rather than by prefix keeps 'merge' from also catching 'merge_bulk'.
        /// </summary>
        private readonly string OperationMergeFromResult = "merge";
        private readonly string OperationMergeFromBulkOperation = "merge_bulk";
        private readonly string OperationGetEditableFields = "get_editable_fields";
        private readonly string OperationGetInactiveStatuses = "get_inactive_statuses";
        private readonly string OperationGetResultDupes = "get_result_dupes";
        private readonly string OperationMarkResultMerged = "mark_result_merged";
        /// <summary>
        /// Two licence families exist side by side. 'get_license_status' and 'update_license_code'
        /// go to their own handler classes, while the 'licence_status', 'licence_apply' and
        /// 'licence_offline' values further down all go to LicenceOperations. The spelling sent
        /// decides which family runs.
        /// </summary>
        private readonly string OperationGetLicenseStatus = "get_license_status";
        private readonly string OperationUpdateLicenseCode = "update_license_code";
        private readonly string OperationMarkBulkDetectionCompleted = "mark_bulk_detection_completed";
        private readonly string OperationMarkBulkDetectionStopped = "mark_bulk_detection_stopped";
        private readonly string OperationCanRunBulkAsSystemUser = "can_run_bulk_as_system_user";
        private readonly string OperationCanMergeBulk = "can_merge_bulk";
        private readonly string OperationGetRelationships = "get_relationships";
        private readonly string OperationGetListEnabledRulesForEntity = "get_list_enabled_rules_for_entity";
        private readonly string OperationCreateNote = "create_note";
        private readonly string OperationGetTriggeringFields = "get_triggering_fields";
        private readonly string OperationGetMergeTableData = "get_merge_table_data";
        private readonly string OperationManualMergeFromBulkResultFinalize = "manual_merge_finalize";
        private readonly string OperationPhoneticFillGetTotalCount = "phonetic_fill_get_total_count";
        private readonly string OperationPhoneticFillPerformUpdate = "phonetic_fill_perform_update";
        private readonly string OperationPhoneticUpgradeAlternateColumns = "phonetic_upgrade_alternate_columns";
        private readonly string OperationConfirmExistingBlockingRules = "dataquality_confirm_existing_blocking";
        private readonly string OperationDataQualityRuleGetTotalCount = "data_quality_rule_get_total_count";
        private readonly string OperationDataQualityRuleClearScore = "data_quality_rule_clear_score";
        private readonly string OperationDataQualityRuleBulkCalculation = "data_quality_rule_bulk_calculate";
        private readonly string OperationDataQualityRuleBulkScoreCalculation = "data_quality_rule_bulk_calculate_score";
        private readonly string OperationDataQualityEntityBulkCalculation = "data_quality_entity_bulk_calculate";
        private readonly string OperationSingleRecordDataQualityCheckAndUpdate = "single_record_data_quality_check_and_update";
        /// <summary>
        /// 'delete_record' and the later 'records_delete' are distinct operations. They run in
        /// different branches and are handled by different classes.
        /// </summary>
        private readonly string OperationDeleteRecord = "delete_record";
        private readonly string OperationCreateLabels = "create_labels";
        private readonly string OperationGetLabels = "get_labels_for_area";
        private readonly string OperationGetLocalizedAttributeNames = "get_localized_attribute_names";
        private readonly string OperationDataQualityRulePreview = "data_quality_rule_preview";
        private readonly string OperationDataQualityRuleHealth = "data_quality_rule_health";
        private readonly string OperationDataQualityPanel = "data_quality_panel";
        private readonly string OperationDuplicateRuleHealth = "duplicate_rule_health";
        private readonly string OperationDuplicateRuleOutcomes = "duplicate_rule_outcomes";
        private readonly string OperationDuplicateRuleEstimate = "duplicate_rule_estimate";
        private readonly string OperationDuplicateResultSummary = "duplicate_result_summary";
        private readonly string OperationDuplicateResultSets = "duplicate_result_sets";
        private readonly string OperationMatchAlternatives = "duplicate_match_alternatives";
        private readonly string OperationDuplicateResultRecount = "duplicate_result_recount";
        private readonly string OperationDuplicateRunTidy = "duplicate_run_tidy";
        private readonly string OperationDuplicateSetDetails = "duplicate_set_details";
        private readonly string OperationJobList = "job_list";
        private readonly string OperationJobCancel = "job_cancel";
        private readonly string OperationJobRetry = "job_retry";
        private readonly string OperationJobDetails = "job_details";
        private readonly string OperationJobStart = "job_start";
        private readonly string OperationLicenceStatus = "licence_status";
        private readonly string OperationLicenceApply = "licence_apply";
        private readonly string OperationLicenceOffline = "licence_offline";
        private readonly string OperationRuleExport = "rule_export";
        private readonly string OperationRuleImportCheck = "rule_import_check";
        private readonly string OperationRuleImport = "rule_import";
        private readonly string OperationRuleBundleStarters = "rule_bundle_starters";
        private readonly string OperationDuplicateRunList = "duplicate_run_list";
        private readonly string OperationPhoneticFieldList = "phonetic_field_list";
        private readonly string OperationMatchSynonymBuiltIns = "match_synonym_builtins";
        private readonly string OperationDataQuality360 = "data_quality_360";
        private readonly string OperationTranslationList = "translation_list";
        private readonly string OperationTranslationSave = "translation_save";
        private readonly string OperationRecordsDelete = "records_delete";
        private readonly string OperationMergeTrackingStatus = "merge_tracking_status";
        private readonly string OperationMergeTrackingEnable = "merge_tracking_enable";
        private readonly string OperationMergeHistoryDetail = "merge_history_detail";
        private readonly string OperationMergeHistorySettings = "merge_history_settings";
        private readonly string OperationMergeHistorySettingsSave = "merge_history_settings_save";
        private readonly string OperationMergeHistoryUndo = "merge_history_undo";
        private readonly string OperationMergeHistoryUndoBulk = "merge_history_undo_bulk";
        private readonly string OperationMergeHistoryUndoCount = "merge_history_undo_count";
        /// <summary>
        /// When true, Execute takes the pre-operation branch whatever the stage. In that case the
        /// else branch, with its merge, import, tidy and history operations, can never run, and
        /// those names get a JSON error in cow_Response instead. Left at its default of false, only
        /// stage 20 reaches the first branch.
        /// </summary>
        public bool ForcePreOperationsProcessing { get; set; }

        /// <summary>
        /// Operations that must never run inside the createrecord transaction.
        /// </summary>
        internal bool IsPreValidationOnly(string name)
        {
            // Every name here is exactly one that Execute's else branch dispatches, fourteen in
            // all. If an operation is added to that branch but not listed here, a forced call for
            // it ends with no response instead of the explanatory error. A null name compares
            // unequal to all of them and yields false.
            return name == OperationMergeFromResult
                || name == OperationMergeFromBulkOperation
                || name == OperationRuleImport
                || name == OperationDuplicateResultRecount
                || name == OperationDuplicateRunTidy
                || name == OperationRecordsDelete
                || name == OperationMergeTrackingStatus
                || name == OperationMergeTrackingEnable
                || name == OperationMergeHistoryDetail
                || name == OperationMergeHistorySettings
                || name == OperationMergeHistorySettingsSave
                || name == OperationMergeHistoryUndo
                || name == OperationMergeHistoryUndoBulk
                || name == OperationMergeHistoryUndoCount;
        }
        /// <summary>
        /// Execute returns nothing. The only visible outputs are whatever the handlers do with the
        /// record and the cow_Response assignments made in this method. Within each stage branch,
        /// every matched branch returns at once, so at most one handler runs per request.
        /// </summary>
        public override void Execute(PluginContext pluginContext, Entity target)
        {
            // This is the early-bound view of the incoming target. Every handler and every inline
            // branch below works with this typed object, never with the raw target.
            var dedupeType = target.ToEntity<cow_duplicatedetectionoperation>();
            // Null, empty or whitespace-only names end the call here. No licence check runs and no
            // response is written.
            if (string.IsNullOrWhiteSpace(dedupeType.cow_operation))
                return;
            // The negated list names the operations exempt from the licence check. Every other
            // name reaches CheckNumberOfRules under the system service: unknown names, most
            // in-transaction work such as 'get_entities' or 'data_quality_panel', and 'merge',
            // 'merge_bulk', 'rule_import' and 'merge_tracking_enable'. The check sits before the
            // stage test, so it runs in whichever stage invoked Execute and before any handler.
            if (!(dedupeType.cow_operation == this.OperationCheckDuplicatesOnCreate ||
                  dedupeType.cow_operation == this.OperationCheckDuplicatesOnUpdate ||
                  dedupeType.cow_operation == this.OperationSingleRecordDataQualityCheckAndUpdate ||
                  dedupeType.cow_operation == OperationGetLabels ||
                  dedupeType.cow_operation == OperationGetTriggeringFields ||
                  dedupeType.cow_operation == OperationGetLocalizedAttributeNames ||
                  dedupeType.cow_operation == OperationDataQualityRulePreview ||
                  dedupeType.cow_operation == OperationDataQualityRuleHealth ||
                  dedupeType.cow_operation == OperationDuplicateRuleHealth ||
                  dedupeType.cow_operation == OperationDuplicateRuleOutcomes ||
                  dedupeType.cow_operation == OperationDuplicateRuleEstimate ||
                  dedupeType.cow_operation == OperationDuplicateResultSummary ||
                  dedupeType.cow_operation == OperationMatchAlternatives ||
                  dedupeType.cow_operation == OperationDuplicateResultSets ||
                  dedupeType.cow_operation == OperationDuplicateSetDetails ||
                  dedupeType.cow_operation == OperationJobList ||
                  dedupeType.cow_operation == OperationJobCancel ||
                  dedupeType.cow_operation == OperationJobRetry ||
                  dedupeType.cow_operation == OperationJobDetails ||
                  dedupeType.cow_operation == OperationJobStart ||
                  dedupeType.cow_operation == OperationLicenceStatus ||
                  dedupeType.cow_operation == OperationLicenceApply ||
                  dedupeType.cow_operation == OperationLicenceOffline ||
                  dedupeType.cow_operation == OperationRuleExport ||
                  dedupeType.cow_operation == OperationRuleImportCheck ||
                  dedupeType.cow_operation == OperationRuleBundleStarters ||
                  dedupeType.cow_operation == OperationDuplicateRunList ||
                  dedupeType.cow_operation == OperationDuplicateResultRecount ||
                  dedupeType.cow_operation == OperationDuplicateRunTidy ||
                  dedupeType.cow_operation == OperationRecordsDelete ||
                  dedupeType.cow_operation == OperationMergeTrackingStatus ||
                  dedupeType.cow_operation == OperationMergeHistoryDetail ||
                  dedupeType.cow_operation == OperationMergeHistorySettings ||
                  dedupeType.cow_operation == OperationMergeHistorySettingsSave ||
                  dedupeType.cow_operation == OperationMergeHistoryUndo ||
                  dedupeType.cow_operation == OperationMergeHistoryUndoBulk ||
                  dedupeType.cow_operation == OperationMergeHistoryUndoCount ||
                  dedupeType.cow_operation == OperationPhoneticFieldList ||
                  dedupeType.cow_operation == OperationMatchSynonymBuiltIns ||
                  dedupeType.cow_operation == OperationTranslationList ||
                  dedupeType.cow_operation == OperationTranslationSave ||
                  dedupeType.cow_operation == OperationGetLicenseStatus ||
                  dedupeType.cow_operation == OperationUpdateLicenseCode))
                LicenseValidation.CheckNumberOfRules(pluginContext.OrganizationServiceAsSystem, false);
            // 20 = PreOperation
            if (pluginContext.ExecutionContext.Stage == 20 || this.ForcePreOperationsProcessing)
            {
                // Create and update checks share one handler. Unlike most branches, it receives
                // the service factory and the initiating user id from the execution context rather
                // than the plugin context.
                if (dedupeType.cow_operation == OperationCheckDuplicatesOnCreate
                    || dedupeType.cow_operation == OperationCheckDuplicatesOnUpdate)
                {
                    CheckDuplicatesOperation checkDuplicatesOperation = new CheckDuplicatesOperation();
                    checkDuplicatesOperation.CheckDuplicates(dedupeType, pluginContext.ServiceFactory,
                        pluginContext.ExecutionContext.InitiatingUserId);
                    return;
                }

                // This handler gets the plugin context and also, as separate arguments, the
                // factory and the initiating user id taken from that same context.
                if (dedupeType.cow_operation == this.OperationFindDupesForRecordAndRule)
                {
                    FindDupesForRecordAndRuleOperation findDupesOperation = new FindDupesForRecordAndRuleOperation();
                    findDupesOperation.FindDupesForRecordAndRule(pluginContext, dedupeType, pluginContext.ServiceFactory,
                        pluginContext.ExecutionContext.InitiatingUserId);
                    return;
                }

                // From here on most handlers take the same pair: the plugin context and the typed
                // record.
                if (dedupeType.cow_operation == this.OperationGetResultDupes)
                {
                    GetResultDupesOperation getResultDupesOperation = new GetResultDupesOperation();
                    getResultDupesOperation.GetResultDupes(pluginContext, dedupeType);
                    return;
                }

                if (dedupeType.cow_operation == this.OperationGetEntities)
                {
                    GetEntitiesOperations getEntitiesOperations = new GetEntitiesOperations();
                    getEntitiesOperations.GetEntities(pluginContext, dedupeType);
                    return;
                }

                // The four not-duplicate operations each build a new NotDuplicateOperations. They
                // differ only in the method called: Add, Remove, List or RemoveById.
                if (dedupeType.cow_operation == this.OperationNotDuplicateAdd)
                {
                    NotDuplicateOperations notDuplicateOperations = new NotDuplicateOperations();
                    notDuplicateOperations.Add(pluginContext, dedupeType);
                    return;
                }

                if (dedupeType.cow_operation == this.OperationNotDuplicateRemove)
                {
                    NotDuplicateOperations notDuplicateOperations = new NotDuplicateOperations();
                    notDuplicateOperations.Remove(pluginContext, dedupeType);
                    return;
                }

                if (dedupeType.cow_operation == this.OperationNotDuplicateList)
                {
                    NotDuplicateOperations notDuplicateOperations = new NotDuplicateOperations();
                    notDuplicateOperations.List(pluginContext, dedupeType);
                    return;
                }

                if (dedupeType.cow_operation == this.OperationNotDuplicateRemoveById)
                {
                    NotDuplicateOperations notDuplicateOperations = new NotDuplicateOperations();
                    notDuplicateOperations.RemoveById(pluginContext, dedupeType);
                    return;
                }

                if (dedupeType.cow_operation == this.OperationGetViews)
                {
                    GetViewsOperation getViewsOperation = new GetViewsOperation();
                    getViewsOperation.GetViews(pluginContext, dedupeType);
                    return;
                }

                // 'get_fields' and 'get_text_fields' share GetFieldsOperation. Only the textOnly
                // flag differs: false here and true in the next branch.
                if (dedupeType.cow_operation == this.OperationGetFields)
                {
                    GetFieldsOperation getFieldsOperation = new GetFieldsOperation();
                    getFieldsOperation.GetFields(pluginContext, dedupeType, textOnly: false);
                    return;
                }

                if (dedupeType.cow_operation == this.OperationGetTextFields)
                {
                    GetFieldsOperation getFieldsOperation = new GetFieldsOperation();
                    getFieldsOperation.GetFields(pluginContext, dedupeType, textOnly: true);
                    return;
                }

                if (dedupeType.cow_operation == this.OperationGetAllRecords)
                {
                    GetAllRecordsOperation getAllRecordsOperation = new GetAllRecordsOperation();
                    getAllRecordsOperation.GetAllRecords(pluginContext, dedupeType);
                    return;
                }

                // Creating a bulk operation and its 'cleanup_note' cleanup arrive as separate
                // requests and are handled by separate classes. Nothing in this dispatcher ties
                // one to the other.
                if (dedupeType.cow_operation == this.OperationCreateBulkOperation)
                {
                    CreateBulkOperationOperation createBulkOperationOperation = new CreateBulkOperationOperation();
                    createBulkOperationOperation.CreateBulkOperation(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationBulkOperationCleanup)
                {
                    CleanBulkOperationOperation cleanBulkOperationOperation = new CleanBulkOperationOperation();
                    cleanBulkOperationOperation.CleanupBulkOperation(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationGetEditableFields)
                {
                    GetEditableFieldsOperation getEditableFieldsOperation = new GetEditableFieldsOperation();
                    getEditableFieldsOperation.GetEditableFields(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationGetInactiveStatuses)
                {
                    GetInactiveStatusesOperation getInactiveStatusesOperation = new GetInactiveStatusesOperation();
                    getInactiveStatusesOperation.GetInactiveStatuses(pluginContext, dedupeType);
                    return;
                }

                // Marking a result as merged runs here at stage 20, while the 'merge' operation
                // itself is reachable only in the other branch.
                if (dedupeType.cow_operation == this.OperationMarkResultMerged)
                {
                    MarkResultsMergedOperation markResultMergedOperation = new MarkResultsMergedOperation();
                    markResultMergedOperation.MarkResultMerged(pluginContext, dedupeType);
                    return;
                }

                // 'get_license_status' and 'update_license_code' are both licence-exempt, so they
                // run even when the rule-count check would otherwise be applied.
                if (dedupeType.cow_operation == this.OperationGetLicenseStatus)
                {
                    GetLicenseStatusOperation getLicenseStatusOperation = new GetLicenseStatusOperation();
                    getLicenseStatusOperation.GetLicenseStatus(pluginContext, dedupeType);
                    return;
                }

                if (dedupeType.cow_operation == this.OperationUpdateLicenseCode)
                {
                    UpdateLicenseCodeOperation updateLicenseCodeOperation = new UpdateLicenseCodeOperation();
                    updateLicenseCodeOperation.UpdateLicenseCode(pluginContext, dedupeType);
                    return;
                }

                // The completed and stopped requests share
                // MarkDuplicateDetectionCompleteOperation. They call MarkBulkDetectionCompleted
                // and MarkBulkDetectionStopped respectively.
                if (dedupeType.cow_operation == this.OperationMarkBulkDetectionCompleted)
                {
                    MarkDuplicateDetectionCompleteOperation markDetectionComplete = new MarkDuplicateDetectionCompleteOperation();
                    markDetectionComplete.MarkBulkDetectionCompleted(pluginContext, dedupeType);
                    return;
                }

                if (dedupeType.cow_operation == this.OperationMarkBulkDetectionStopped)
                {
                    MarkDuplicateDetectionCompleteOperation markStop = new MarkDuplicateDetectionCompleteOperation();
                    markStop.MarkBulkDetectionStopped(pluginContext, dedupeType);
                    return;
                }

                if (dedupeType.cow_operation == this.OperationCanRunBulkAsSystemUser)
                {
                    CheckCanRunBulkAsSystemUserOperation checkCanRunBulkAsSystemUserOperation = new CheckCanRunBulkAsSystemUserOperation();
                    checkCanRunBulkAsSystemUserOperation.CheckCanRunBulkAsSystemUser(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationCanMergeBulk)
                {
                    // This request is answered inline with no handler class. The role test runs
                    // under the system service for the initiating user, and the boolean is stored
                    // as the plain text true or false in cow_Response.
                    dedupeType.cow_Response = DqaRoles.IsAdminOrBulkOperator(pluginContext.OrganizationServiceAsSystem, pluginContext.InitiatingUserId) ? "true" : "false";
                    return;
                }
                if (dedupeType.cow_operation == this.OperationGetRelationships)
                {
                    GetRelationshipsOperation getRelationshipsOperation = new GetRelationshipsOperation();
                    // The method called on this handler is GetRelations, not GetRelationships.
                    getRelationshipsOperation.GetRelations(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationGetListEnabledRulesForEntity)
                {
                    GetListEnabledRulesForEntityOperation getListEnabledRulesForEntityOperation = new GetListEnabledRulesForEntityOperation();
                    getListEnabledRulesForEntityOperation.GetRules(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationCreateNote)
                {
                    CreateNoteOperation createNoteOperation = new CreateNoteOperation();
                    createNoteOperation.CreateNote(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationGetTriggeringFields)
                {
                    GetTriggeringFieldsOperation getTriggeringFieldsOperation = new GetTriggeringFieldsOperation();
                    getTriggeringFieldsOperation.GetTriggeringFields(pluginContext, dedupeType);
                    return;
                }
                // The class here is GetMergeTableData, without the Operation suffix, and its entry
                // point is GetTableData.
                if (dedupeType.cow_operation == this.OperationGetMergeTableData)
                {
                    GetMergeTableData getMergeTableData = new GetMergeTableData();
                    getMergeTableData.GetTableData(pluginContext, dedupeType);
                    return;
                }

                // Finalizing a manual merge of a bulk result is an in-transaction operation,
                // unlike 'merge' and 'merge_bulk'.
                if (dedupeType.cow_operation == this.OperationManualMergeFromBulkResultFinalize)
                {
                    ManualMergeFromBulkResultFinalize manualMergeFromBulkResultFinalize = new ManualMergeFromBulkResultFinalize();
                    manualMergeFromBulkResultFinalize.FinalizeManualMergeFromBulkResult(pluginContext, dedupeType);
                    return;
                }

                // The phonetic fill is split into a count request and an update request, both on
                // BulkPhoneticFill. The two upgrade branches between them are separate operations
                // that share only the Upgrade(pluginContext, record) shape.
                if (dedupeType.cow_operation == this.OperationPhoneticFillGetTotalCount)
                {
                    BulkPhoneticFill fill = new BulkPhoneticFill();
                    fill.GetTotalCount(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationConfirmExistingBlockingRules)
                {
                    BlockingConfirmationUpgradeOperation blockingConfirmUpgrade = new BlockingConfirmationUpgradeOperation();
                    blockingConfirmUpgrade.Upgrade(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationPhoneticUpgradeAlternateColumns)
                {
                    PhoneticAlternateUpgradeOperation phoneticUpgrade = new PhoneticAlternateUpgradeOperation();
                    phoneticUpgrade.Upgrade(pluginContext, dedupeType);
                    return;
                }

                if (dedupeType.cow_operation == this.OperationPhoneticFillPerformUpdate)
                {
                    BulkPhoneticFill fill = new BulkPhoneticFill();
                    fill.PerformUpdate(pluginContext, dedupeType);
                    return;
                }

                // Five data quality bulk requests each create a new BulkDataQualityRuleFill. They
                // call GetTotalCount, ClearDataQualityScore, PerformUpdate, PerformScoreUpdate or
                // PerformEntityCalculation respectively. None of the five is licence-exempt.
                if (dedupeType.cow_operation == this.OperationDataQualityRuleGetTotalCount)
                {
                    BulkDataQualityRuleFill dq = new BulkDataQualityRuleFill();
                    dq.GetTotalCount(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationDataQualityRuleClearScore)
                {
                    BulkDataQualityRuleFill dq = new BulkDataQualityRuleFill();
                    dq.ClearDataQualityScore(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationDataQualityRuleBulkCalculation)
                {
                    BulkDataQualityRuleFill dq = new BulkDataQualityRuleFill();
                    dq.PerformUpdate(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationDataQualityRuleBulkScoreCalculation)
                {
                    BulkDataQualityRuleFill dq = new BulkDataQualityRuleFill();
                    dq.PerformScoreUpdate(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationDataQualityEntityBulkCalculation)
                {
                    BulkDataQualityRuleFill dq = new BulkDataQualityRuleFill();
                    dq.PerformEntityCalculation(pluginContext, dedupeType);
                    return;
                }

                // Unlike the bulk data quality requests just above, the single-record check and
                // update is in the licence exemption list.
                if (dedupeType.cow_operation == this.OperationSingleRecordDataQualityCheckAndUpdate)
                {
                    SingleRecordDataQualityCheckAndUpdateOperation singleRecordDataQualityCheckAndUpdateOperation = new SingleRecordDataQualityCheckAndUpdateOperation();
                    singleRecordDataQualityCheckAndUpdateOperation.GetResultsAndUpdateRecord(pluginContext, dedupeType);
                    return;
                }

                // Here 'delete_record' is served by DeleteRecord inside the transaction. The
                // similarly named 'records_delete' goes to RecordsDeleteOperation, and only in the
                // other branch.
                if (dedupeType.cow_operation == this.OperationDeleteRecord)
                {
                    DeleteRecord deleteRecord = new DeleteRecord();
                    deleteRecord.Delete(pluginContext, dedupeType);
                    return;
                }

                // Creating labels is subject to the licence check. 'get_labels_for_area' and
                // 'get_localized_attribute_names', which follow, are exempt.
                if (dedupeType.cow_operation == this.OperationCreateLabels)
                {
                    CreateLabelsOperation createLabelsOperation = new CreateLabelsOperation();
                    createLabelsOperation.CreateLabels(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationGetLabels)
                {
                    GetLabelsForAreaOperation getLabelsForAreaOperation = new GetLabelsForAreaOperation();
                    getLabelsForAreaOperation.GetLabels(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationGetLocalizedAttributeNames)
                {
                    GetLocalizedAttributesNamesOperation getLocalizedAttributesNamesOperation = new GetLocalizedAttributesNamesOperation();
                    getLocalizedAttributesNamesOperation.GetAttributeNames(pluginContext, dedupeType);
                    return;
                }

                // Of the three data quality rule views that follow, preview and health are
                // licence-exempt; 'data_quality_panel' is not.
                if (dedupeType.cow_operation == this.OperationDataQualityRulePreview)
                {
                    DataQualityRulePreviewOperation dqRulePreview = new DataQualityRulePreviewOperation();
                    dqRulePreview.Preview(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationDataQualityRuleHealth)
                {
                    DataQualityRuleHealthOperation dqRuleHealth = new DataQualityRuleHealthOperation();
                    dqRuleHealth.Check(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationDataQualityPanel)
                {
                    DataQualityPanelOperation dqPanel = new DataQualityPanelOperation();
                    dqPanel.Run(pluginContext, dedupeType);
                    return;
                }
                // Rule health, outcomes and estimate each use their own class, and all three are
                // licence-exempt.
                if (dedupeType.cow_operation == this.OperationDuplicateRuleHealth)
                {
                    DuplicateRuleHealthOperation dupHealth = new DuplicateRuleHealthOperation();
                    dupHealth.Check(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationDuplicateRuleOutcomes)
                {
                    DuplicateRuleOutcomesOperation ruleOutcomes = new DuplicateRuleOutcomesOperation();
                    ruleOutcomes.Outcomes(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationDuplicateRuleEstimate)
                {
                    DuplicateRuleEstimateOperation ruleEstimate = new DuplicateRuleEstimateOperation();
                    ruleEstimate.Estimate(pluginContext, dedupeType);
                    return;
                }
                // 'duplicate_result_summary', 'duplicate_match_alternatives',
                // 'duplicate_result_sets' and, further down, 'duplicate_run_list' all use
                // DuplicateResultOperations. Its Recount and Tidy methods are reached only from
                // the other branch.
                if (dedupeType.cow_operation == this.OperationDuplicateResultSummary)
                {
                    DuplicateResultOperations duplicateResultOperations = new DuplicateResultOperations();
                    duplicateResultOperations.Summary(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationMatchAlternatives)
                {
                    DuplicateResultOperations duplicateResultOperations = new DuplicateResultOperations();
                    duplicateResultOperations.MatchAlternatives(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationDuplicateResultSets)
                {
                    DuplicateResultOperations duplicateResultOperations = new DuplicateResultOperations();
                    duplicateResultOperations.Sets(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationDuplicateSetDetails)
                {
                    DuplicateSetDetailsOperation duplicateSetDetailsOperation = new DuplicateSetDetailsOperation();
                    duplicateSetDetailsOperation.Details(pluginContext, dedupeType);
                    return;
                }

                // The five job requests each create a new BackgroundJobOperations and call List,
                // Cancel, Retry, Details or Start. All five are licence-exempt.
                if (dedupeType.cow_operation == this.OperationJobList)
                {
                    BackgroundJobOperations jobOperations = new BackgroundJobOperations();
                    jobOperations.List(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationJobCancel)
                {
                    BackgroundJobOperations jobOperations = new BackgroundJobOperations();
                    jobOperations.Cancel(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationJobRetry)
                {
                    BackgroundJobOperations jobOperations = new BackgroundJobOperations();
                    jobOperations.Retry(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationJobDetails)
                {
                    BackgroundJobOperations jobOperations = new BackgroundJobOperations();
                    jobOperations.Details(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationJobStart)
                {
                    BackgroundJobOperations jobOperations = new BackgroundJobOperations();
                    jobOperations.Start(pluginContext, dedupeType);
                    return;
                }

                // LicenceOperations serves status, apply and offline through Status, Apply and
                // SetOffline. These names are exempt from the licence check, so a request can
                // still reach them when the check applies to other operations.
                if (dedupeType.cow_operation == this.OperationLicenceStatus)
                {
                    LicenceOperations licenceOperations = new LicenceOperations();
                    licenceOperations.Status(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationLicenceApply)
                {
                    LicenceOperations licenceOperations = new LicenceOperations();
                    licenceOperations.Apply(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationLicenceOffline)
                {
                    LicenceOperations licenceOperations = new LicenceOperations();
                    licenceOperations.SetOffline(pluginContext, dedupeType);
                    return;
                }
                // Exporting rules is dispatched here. Starting an import is not: only
                // 'rule_import_check' runs in this branch, while 'rule_import' is
                // pre-validation-only.
                if (dedupeType.cow_operation == this.OperationRuleExport)
                {
                    RuleExportOperation ruleExport = new RuleExportOperation();
                    ruleExport.Export(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationRuleBundleStarters)
                {
                    //The error rides the body rather than failing the step.
                    Helpers.StarterBundles.StarterBundlesResponse bundleResponse;
                    try
                    {
                        // The bundle list is built from the product version, which is read through
                        // RuleExportOperation under the system service. An exception from that
                        // read or from building the list is caught below.
                        bundleResponse = new Helpers.StarterBundles.StarterBundlesResponse
                        {
                            Bundles = Helpers.StarterBundles.All(Operations.RuleExportOperation.ProductVersion(pluginContext.OrganizationServiceAsSystem))
                        };
                    }
                    catch (Exception ex)
                    {
                        // The empty list keeps Bundles present in the serialized body as an empty
                        // array rather than null, alongside the Error message.
                        bundleResponse = new Helpers.StarterBundles.StarterBundlesResponse
                        {
                            Error = ex.Message,
                            Bundles = new List<Helpers.StarterBundles.StarterBundle>()
                        };
                    }
                    // Serialization happens after the try and catch, so a JSON body is written on
                    // success and on failure alike.
                    dedupeType.cow_Response = JsonConvert.SerializeObject(bundleResponse);
                    return;
                }
                // Checking an import runs at stage 20 and is licence-exempt, while the import
                // itself runs only in the other branch and is not exempt.
                if (dedupeType.cow_operation == this.OperationRuleImportCheck)
                {
                    RuleImportCheckOperation ruleImportCheck = new RuleImportCheckOperation();
                    ruleImportCheck.Check(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationDuplicateRunList)
                {
                    DuplicateResultOperations duplicateResultOperations = new DuplicateResultOperations();
                    duplicateResultOperations.RunList(pluginContext, dedupeType);
                    return;
                }

                if (dedupeType.cow_operation == this.OperationPhoneticFieldList)
                {
                    PhoneticFieldListOperation phoneticFieldList = new PhoneticFieldListOperation();
                    phoneticFieldList.List(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationMatchSynonymBuiltIns)
                {
                    // This follows the same pattern as the starter bundles. The built-in
                    // transforms come from a static helper, and any failure becomes a response
                    // object instead of an exception.
                    Data.Models.Responses.MatchSynonymBuiltInsResponse builtInsResponse;
                    try
                    {
                        builtInsResponse = Helpers.MatchKeys.MatchKeyTransforms.BuiltIns();
                    }
                    catch (Exception ex)
                    {
                        // Only Error is set here, so the response's other members keep whatever
                        // defaults the type gives them.
                        builtInsResponse = new Data.Models.Responses.MatchSynonymBuiltInsResponse { Error = ex.Message };
                    }
                    dedupeType.cow_Response = JsonConvert.SerializeObject(builtInsResponse);
                    return;
                }

                // 'data_quality_360' is not in the licence exemption list, so the rule-count check
                // has already run by the time this handler starts.
                if (dedupeType.cow_operation == this.OperationDataQuality360)
                {
                    DataQuality360Operation dataQuality360 = new DataQuality360Operation();
                    dataQuality360.Run(pluginContext, dedupeType);
                    return;
                }

                // Listing and saving translations use separate classes, TranslationListOperation
                // and TranslationSaveOperation, and both are licence-exempt.
                if (dedupeType.cow_operation == this.OperationTranslationList)
                {
                    TranslationListOperation translationList = new TranslationListOperation();
                    translationList.List(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationTranslationSave)
                {
                    TranslationSaveOperation translationSave = new TranslationSaveOperation();
                    translationSave.Save(pluginContext, dedupeType);
                    return;
                }
                //A pre-validation-only operation forced through this path: answer with a
                //clear error in the body instead of running it inside the transaction.
                if (this.ForcePreOperationsProcessing && this.IsPreValidationOnly(dedupeType.cow_operation))
                {
                    // For example, a forced call with 'merge' stores {"error":"'merge' runs
                    // outside the transaction: create a ..."}. Serializing the message string adds
                    // the surrounding quotes and escapes any quote or backslash in the operation
                    // name, so the body stays valid JSON. Names that match nothing fall past this
                    // test and leave cow_Response untouched, as does a pre-validation-only name
                    // arriving at stage 20 without the force flag.
                    dedupeType.cow_Response = "{\"error\":" + JsonConvert.SerializeObject("'" + dedupeType.cow_operation + "' runs outside the transaction: create a cow_duplicatedetectionoperation record for it instead of calling cow_ExecDuplicateDetectionOperation.") + "}";
                }
            }
            else
            {
                // This branch is reached for any stage other than 20 while the force flag is off.
                // Only the fourteen names listed in IsPreValidationOnly are handled; any other
                // name returns with no response.
                if (dedupeType.cow_operation == this.OperationMergeFromResult)
                {
                    SingleMergeOperation singleMergeOperation = new SingleMergeOperation();
                    // The single merge receives the tracing service as an explicit third argument,
                    // besides the plugin context and the record.
                    singleMergeOperation.Merge(pluginContext, dedupeType, pluginContext.TracingService);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationMergeFromBulkOperation)
                {
                    // The merge instructions come from the JSON in cow_Request, parsed before any
                    // authorization or merging.
                    Data.Models.Requests.MergeBulkRequest mergeBulkRequest = JsonConvert.DeserializeObject<Data.Models.Requests.MergeBulkRequest>(dedupeType.cow_Request);
                    //A merge not created by the system is confined to what the caller is authorized for.
                    if (!BackgroundOperationPreCreate.IsCreatedBySystem(pluginContext))
                    {
                        // Authorize returns the request that is used from here on, replacing the
                        // parsed one. Records created by the system skip this step and keep the
                        // request exactly as sent.
                        mergeBulkRequest = BulkMergeAccess.Authorize(pluginContext.OrganizationServiceAsSystem, pluginContext.InitiatingUserId, mergeBulkRequest);
                    }
                    // BulkMergeOperation is given the caller's service, the system service,
                    // tracing and the execution context through its constructor, unlike the stage
                    // 20 handlers, which take the plugin context per call.
                    BulkMergeOperation bulkMergeOperation = new BulkMergeOperation(pluginContext.OrganizationService,
                        pluginContext.OrganizationServiceAsSystem, pluginContext.TracingService, pluginContext.ExecutionContext);
                    // The handler receives the record together with the request as authorized
                    // above, not the raw cow_Request text.
                    bulkMergeOperation.PerformMergeBulk(dedupeType, mergeBulkRequest);
                    return;
                }

                // Importing rules is dispatched here, outside the stage 20 chain, and is not in
                // the licence exemption list.
                if (dedupeType.cow_operation == this.OperationRuleImport)
                {
                    RuleImportOperation ruleImport = new RuleImportOperation();
                    ruleImport.Import(pluginContext, dedupeType);
                    return;
                }

                // Recount and Tidy are the DuplicateResultOperations methods reserved for this
                // branch. The same class's other methods run at stage 20.
                if (dedupeType.cow_operation == this.OperationDuplicateResultRecount)
                {
                    DuplicateResultOperations duplicateResultOperations = new DuplicateResultOperations();
                    duplicateResultOperations.Recount(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationDuplicateRunTidy)
                {
                    DuplicateResultOperations duplicateResultOperations = new DuplicateResultOperations();
                    duplicateResultOperations.Tidy(pluginContext, dedupeType);
                    return;
                }
                // 'records_delete' is handled by RecordsDeleteOperation here, separate from
                // 'delete_record' in the stage 20 chain.
                if (dedupeType.cow_operation == this.OperationRecordsDelete)
                {
                    RecordsDeleteOperation recordsDeleteOperation = new RecordsDeleteOperation();
                    recordsDeleteOperation.Delete(pluginContext, dedupeType);
                    return;
                }

                // Merge tracking status is licence-exempt, while enabling tracking in the next
                // branch is not.
                if (dedupeType.cow_operation == this.OperationMergeTrackingStatus)
                {
                    MergeTrackingOperation mergeTrackingOperation = new MergeTrackingOperation();
                    mergeTrackingOperation.Status(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationMergeTrackingEnable)
                {
                    MergeTrackingOperation mergeTrackingOperation = new MergeTrackingOperation();
                    mergeTrackingOperation.Enable(pluginContext, dedupeType);
                    return;
                }
                // The six merge history requests each create a new MergeHistoryOperation. They
                // call Detail, GetSettings, SaveSettings, Undo, UndoBulk or UndoCount.
                if (dedupeType.cow_operation == this.OperationMergeHistoryDetail)
                {
                    MergeHistoryOperation mergeHistoryOperation = new MergeHistoryOperation();
                    mergeHistoryOperation.Detail(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationMergeHistorySettings)
                {
                    MergeHistoryOperation mergeHistoryOperation = new MergeHistoryOperation();
                    mergeHistoryOperation.GetSettings(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationMergeHistorySettingsSave)
                {
                    MergeHistoryOperation mergeHistoryOperation = new MergeHistoryOperation();
                    mergeHistoryOperation.SaveSettings(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationMergeHistoryUndo)
                {
                    MergeHistoryOperation mergeHistoryOperation = new MergeHistoryOperation();
                    mergeHistoryOperation.Undo(pluginContext, dedupeType);
                    return;
                }
                if (dedupeType.cow_operation == this.OperationMergeHistoryUndoBulk)
                {
                    MergeHistoryOperation mergeHistoryOperation = new MergeHistoryOperation();
                    mergeHistoryOperation.UndoBulk(pluginContext, dedupeType);
                    return;
                }
                // This is the last branch of the chain, so leaving it ends Execute just as a
                // return would.
                if (dedupeType.cow_operation == this.OperationMergeHistoryUndoCount)
                {
                    MergeHistoryOperation mergeHistoryOperation = new MergeHistoryOperation();
                    mergeHistoryOperation.UndoCount(pluginContext, dedupeType);
                }
            }
        }
    }
}
