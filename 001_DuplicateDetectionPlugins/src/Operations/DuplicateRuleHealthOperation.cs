/*
 * Checks every duplicate-detection rule for setups that stop it from working, and returns the
 * findings as JSON on the operation row that asked for them. The public Check first reads, in
 * bulk, all rules, all their field rows and the active match keys. It then groups the fields by
 * rule, fetches each rule's last bulk-run date and prefetches the views and users the rules name.
 * After that it walks the rules under a time budget. For each rule it records issues about its
 * definition, its scoring, its match keys, its searchable alternatives, its columns and views, its
 * filter views and its run-as user, and builds a comparison key so rules set up identically can be
 * reported together at the end. Column, view and user lookups share per-check dictionaries:
 * Prefetch fills them in batches or leaves them empty so each lookup falls back to its own
 * request.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.Helpers;
using DuplicateDetection.Plugins.Helpers.MatchKeys;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace DuplicateDetection.Plugins.Operations
{
   /// <summary>
   /// Finds rules that can never succeed: a source or target field that was deleted,
   /// a result view that is gone, or an import that was silently abandoned. Raised by the 'Check rule health'
   /// button; the answer comes back in the operation's Response column.
   /// </summary>
   public class DuplicateRuleHealthOperation : BaseOperation
   {
      // Option value of a rule filter that reads a saved view.
      private const int SavedViewFilter = 181470001;

      /// <summary>
      /// How many milliseconds the check may spend before it stops looking at further rules and reports the
      /// rest as unchecked. The platform kills a plugin at two minutes with a message that does not mention
      /// the button; stopping cleanly with what was found already filled in is an honest answer.
      /// </summary>
      private const int TimeBudgetMs = 80000;

      /// <summary>
      /// How long the one-by-one last-run lookup may take overall. The rules it did not reach are reported
      /// with a "not shown" note.
      /// </summary>
      private const int LastRunBudgetMs = 15000;

      /// <summary>
      /// What a view name resolves to on a table.
      /// </summary>
      public const int ViewIsMissing = 0;
      /// <summary>
      /// Results of ViewNamed and values stored by Prefetch in the name cache. FilterViewIssue
      /// returns quietly only for ViewIsSystem, reports the user-scoped and personal-only cases by
      /// name, and treats every other value, ViewIsMissing included, as a missing view.
      /// </summary>
      public const int ViewIsSystem = 1;
      public const int ViewIsPersonalOnly = 2;
      public const int ViewIsSystemUserScoped = 3;

      /// <summary>
      /// Reads a table's column names; null when the table cannot be read.
      /// </summary>
      public Func<IOrganizationService, string, System.Collections.Generic.HashSet<string>> AttributeLookup { get; set; } =
         RetrieveAttributes;

      /// <summary>
      /// Runs the check with the system service and stores the serialised response in cow_Response.
      /// The method only sets that column on the passed row; it does not save the row itself.
      /// </summary>
      public void Check(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
      {
         DuplicateRuleHealthResponse response;

         try
         {
            response = Check(pluginContext.OrganizationServiceAsSystem);
         }
         catch (Exception ex)
         {
            // Any exception thrown by the check becomes a response with only Error set, so the row
            // still receives JSON instead of the plugin failing.
            response = new DuplicateRuleHealthResponse { Error = ex.Message };
         }

         // Reached on both paths, so the column always holds either a report or an error.
         operation.cow_Response = JsonConvert.SerializeObject(response);
      }

      /// <summary>
      /// Builds the full report. All reads that can be batched happen before the rule loop, and
      /// every per-rule check after that answers from the caches where it can. Checked ends as the
      /// number of rules the loop reached, which is smaller than the number of rules read when the
      /// time budget stops it early.
      /// </summary>
      public DuplicateRuleHealthResponse Check(IOrganizationService orgService)
      {
         DuplicateRuleHealthResponse result = new DuplicateRuleHealthResponse();
         System.Collections.Generic.List<DataQualityRuleHealthIssue> issues = new System.Collections.Generic.List<DataQualityRuleHealthIssue>();
         System.Collections.Generic.List<DuplicateRuleSummary> summaries = new System.Collections.Generic.List<DuplicateRuleSummary>();
         System.Collections.Generic.List<string> notes = new System.Collections.Generic.List<string>();

         // No state condition is set, so inactive rules are read too. They are still checked, and
         // their issues carry Active = false.
         QueryExpression rulesQuery = new QueryExpression(cow_duplicatedetectionrule.EntityLogicalName);
         // NoLock asks for reads that do not wait on row locks, so rules being edited at the same
         // moment do not hold up the check.
         rulesQuery.NoLock = true;
         rulesQuery.ColumnSet = new ColumnSet(
            cow_duplicatedetectionrule.Fields.cow_Name,
            cow_duplicatedetectionrule.Fields.cow_SourceEntity,
            cow_duplicatedetectionrule.Fields.cow_TargetEntity,
            cow_duplicatedetectionrule.Fields.cow_ResultView,
            cow_duplicatedetectionrule.Fields.cow_ResultViewId,
            cow_duplicatedetectionrule.Fields.cow_Trigger,
            cow_duplicatedetectionrule.Fields.cow_EntityFilter,
            cow_duplicatedetectionrule.Fields.cow_FilteringView,
            cow_duplicatedetectionrule.Fields.cow_FilteringFetchXml,
            cow_duplicatedetectionrule.Fields.cow_TargetFilter,
            cow_duplicatedetectionrule.Fields.cow_TargetFilteringView,
            cow_duplicatedetectionrule.Fields.cow_TargetFilteringFetchXml,
            cow_duplicatedetectionrule.Fields.cow_RunAsSystem,
            cow_duplicatedetectionrule.Fields.cow_RunAsUserId,
            cow_duplicatedetectionrule.Fields.cow_AllowSaveDuplicate,
            cow_duplicatedetectionrule.Fields.cow_IncludeInactive,
            cow_duplicatedetectionrule.Fields.cow_ImportNote,
            cow_duplicatedetectionrule.Fields.cow_HighBar,
            cow_duplicatedetectionrule.Fields.cow_ReviewBar,
            "statecode");

         // Every later step, including the summaries, the time budget message and the last-run
         // lookup, works from this list.
         List<Entity> rules = Common.GetAllWithPaging(rulesQuery, orgService);

         // Also reads inactive fields; only the active ones are compared below.
         QueryExpression fieldsQuery = new QueryExpression(cow_duplicatedetectionfield.EntityLogicalName);
         fieldsQuery.NoLock = true;
         fieldsQuery.ColumnSet = new ColumnSet(
            cow_duplicatedetectionfield.Fields.cow_SourceField,
            cow_duplicatedetectionfield.Fields.cow_TargetField,
            cow_duplicatedetectionfield.Fields.cow_FieldType,
            cow_duplicatedetectionfield.Fields.cow_TextComparison,
            cow_duplicatedetectionfield.Fields.cow_TextComparisonN,
            cow_duplicatedetectionfield.Fields.cow_TrimText,
            cow_duplicatedetectionfield.Fields.cow_RemoveWhiteSpace,
            cow_duplicatedetectionfield.Fields.cow_CompareBlankValues,
            cow_duplicatedetectionfield.Fields.cow_CompareLookupsAsText,
            cow_duplicatedetectionfield.Fields.cow_IgnoreWords,
            cow_duplicatedetectionfield.Fields.cow_MatchGroup,
            cow_duplicatedetectionfield.Fields.cow_MatchWeight,
            cow_duplicatedetectionfield.Fields.cow_DuplicateDetectionRuleId,
            "statecode");

         // Fields for all rules come from one query and are matched to their rules in memory
         // below, instead of one query per rule.
         List<Entity> fields = Common.GetAllWithPaging(fieldsQuery, orgService);

         // Which table+column can ever be matched through. Only rules that must search - one condition for the
         // whole rule being 'similar enough' - get compared against this: a rule with an exact or starts-with
         // comparison searches on that, and similar enough can still match a pair it never saw.
         HashSet<string> blockableColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

         // Table|column -> one match key that uses it, for the phonetic check below. A rule compares the
         // original columns, and the key watches every save but never revisits records saved before it, so
         // an un-filled backlog is invisible from the rule's own row.
         Dictionary<string, Entity> keysByColumn = new Dictionary<string, Entity>(StringComparer.OrdinalIgnoreCase);

         // Only active match keys are read (statecode 0). Key type, region, alternate column and
         // the fill flag are requested by literal column name.
         QueryExpression keysQuery = new QueryExpression(cow_PhoneticMatchField.EntityLogicalName);
         keysQuery.NoLock = true;
         keysQuery.ColumnSet = new ColumnSet(
            cow_PhoneticMatchField.Fields.cow_name,
            cow_PhoneticMatchField.Fields.cow_EntitySchemaName,
            cow_PhoneticMatchField.Fields.cow_FieldSchemaName,
            cow_PhoneticMatchField.Fields.cow_PhoneticFieldSchemaName,
            "cow_alternatefieldschemaname",
            "cow_keytype",
            "cow_keyregion",
            cow_PhoneticMatchField.Fields.cow_KeyOptions,
            "cow_existingdataupdaterequired");

         keysQuery.Criteria.Conditions.Add(new ConditionExpression(
            cow_PhoneticMatchField.Fields.statecode, ConditionOperator.Equal, 0));

         foreach (Entity key in Common.GetAllWithPaging(keysQuery, orgService))
         {
            // The key type decides two things: here, whether the key counts as searchable for
            // "similar enough"; in KeyWarnings, whether it is a phone key.
            OptionSetValue kind = key.GetAttributeValue<OptionSetValue>("cow_keytype");

            // Only key kinds that can serve a similar-enough search count, and a composite key (more than
            // one column) does not.
            if (kind != null && MatchKeyEncoder.CanBlockSimilar(kind.Value) &&
                !MatchKeyEncoder.IsComposite(key.GetAttributeValue<string>(cow_PhoneticMatchField.Fields.cow_KeyOptions)))
            {
               // Stored as "table|original column", for example "account|name". UnsearchableArms
               // looks up a field's target table and target column in this set.
               blockableColumns.Add(
                  key.GetAttributeValue<string>(cow_PhoneticMatchField.Fields.cow_EntitySchemaName) + "|" +
                  key.GetAttributeValue<string>(cow_PhoneticMatchField.Fields.cow_FieldSchemaName));
            }

            // keysByColumn is keyed by the generated column and the alternate column, not by the
            // original column. A rule field that points at either of them is therefore found in
            // KeyWarnings.
            string table = key.GetAttributeValue<string>(
               cow_PhoneticMatchField.Fields.cow_EntitySchemaName);

            // When two keys name the same table and column, the key read later overwrites the
            // earlier one, so each column maps to exactly one key.
            foreach (string column in new string[]
            {
               key.GetAttributeValue<string>(cow_PhoneticMatchField.Fields.cow_PhoneticFieldSchemaName),
               key.GetAttributeValue<string>("cow_alternatefieldschemaname")
            })
            {
               // A blank name is skipped, so a key with no alternate column does not register an
               // entry such as "account|".
               if (!string.IsNullOrWhiteSpace(column))
               {
                  keysByColumn[table + "|" + column] = key;
               }
            }
         }

         // Provisional value, replaced at the end by the number of rules the loop actually
         // reached.
         result.Checked = rules.Count;

         // Set of rule ids used to test each field's parent in a single lookup.
         HashSet<Guid> knownRules = new HashSet<Guid>(rules.Select(r => r.Id));
         Dictionary<Guid, List<Entity>> fieldsByRule = new Dictionary<Guid, List<Entity>>();
         List<string> orphanFieldIds = new List<string>();

         foreach (Entity field in fields)
         {
            EntityReference parent = field.GetAttributeValue<EntityReference>(cow_duplicatedetectionfield.Fields.cow_DuplicateDetectionRuleId);

            // A field with no parent rule, or with a parent that is not among the rules read, is
            // listed only by its id. It takes no part in any rule's checks.
            if (parent == null || !knownRules.Contains(parent.Id))
            {
               orphanFieldIds.Add(field.Id.ToString());
               continue; // Also covers deleting a rule with the plain delete button: the fields stay behind.
            }

            List<Entity> forRule;

            // Fields are kept in the order they were read, within each rule's list.
            if (!fieldsByRule.TryGetValue(parent.Id, out forRule))
            {
               forRule = new List<Entity>();
               fieldsByRule[parent.Id] = forRule;
            }

            forRule.Add(field);
         }

         // Orphan fields are reported as a separate list of ids, apart from the per-rule issues.
         result.OrphanFieldIds = orphanFieldIds.ToArray();

         // Dates are fetched before the loop so that each summary can carry one. A rule with no
         // bulk run has no entry, and its LastRunOn stays null.
         Dictionary<Guid, DateTime> lastRuns = LastRuns(orgService, rules.Select(r => r.Id).ToList(), notes);

         // Caches: every rule a table appears in shares its answer, and these lookups are the expensive part.
         Dictionary<string, HashSet<string>> attributesByEntity = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
         // Result view id maps to whether it exists. Prefetch fills this and ViewExists reads it.
         Dictionary<Guid, bool> viewById = new Dictionary<Guid, bool>();
         // "table|view name" maps to one of the ViewIs constants. Keys compare case-insensitively.
         Dictionary<string, int> viewByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
         // Run-as user id maps to "disabled". Both Prefetch and UserDisabled store true for a user
         // they could not read.
         Dictionary<Guid, bool> userDisabled = new Dictionary<Guid, bool>();

         // Comparison key maps to the rules that share it. Each tuple holds the rule, its display
         // name, its active flag and its source table: the values Add needs when each member is
         // reported after the loop.
         System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<System.Tuple<Entity, string, bool, string>>> byComparison =
            new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<System.Tuple<Entity, string, bool, string>>>(StringComparer.OrdinalIgnoreCase);

         // Fetched once per check and looked up per row, instead of a server round trip per distinct view
         // and user the rules name.
         Prefetch(orgService, rules, viewById, viewByName, userDisabled, notes);

         // A check that runs into the sandbox's two-minute cap fails with a platform message that never
         // mentions the button, so stop looking at rules at a time we can still answer in.
         Stopwatch clock = Stopwatch.StartNew();
         // Counts rules started, not rules finished, and becomes result.Checked.
         int checkedSoFar = 0;

         foreach (Entity rule in rules)
         {
            // The clock is read only before a rule starts, so a rule that has begun always runs to
            // its end. Example: if rule 41 starts at 79 s and takes 5 s, it is completed, and the
            // loop stops before rule 42 with the note "after 41 of N rules".
            if (clock.ElapsedMilliseconds > TimeBudgetMs)
            {
               notes.Add("The check ran out of time after " + checkedSoFar + " of " + rules.Count +
                  " rules; the rest were not checked. Fewer tables per check (deactivate rules you no longer need) keeps it inside the limit.");
               break;
            }

            checkedSoFar++;

            string ruleName = rule.GetAttributeValue<string>(cow_duplicatedetectionrule.Fields.cow_Name) ?? "(unnamed)";
            OptionSetValue statecode = rule.GetAttributeValue<OptionSetValue>("statecode");
            // A rule with no statecode counts as active. The flag only labels its issues and
            // decides whether the rule joins the same-fields grouping; inactive rules are still
            // checked.
            bool ruleActive = statecode == null || statecode.Value == 0;
            string source = rule.GetAttributeValue<string>(cow_duplicatedetectionrule.Fields.cow_SourceEntity);
            string target = rule.GetAttributeValue<string>(cow_duplicatedetectionrule.Fields.cow_TargetEntity);

            List<Entity> ruleFields;

            // A rule with no field rows gets an empty list, so later steps see zero fields rather
            // than a missing entry.
            if (!fieldsByRule.TryGetValue(rule.Id, out ruleFields))
            {
               ruleFields = new List<Entity>();
            }

            // Only active field rows (statecode missing or 0) feed the scoring, the key warnings,
            // the column checks and the comparison key.
            List<Entity> activeFields = ruleFields
               .Where(f => { OptionSetValue st = f.GetAttributeValue<OptionSetValue>("statecode"); return st == null || st.Value == 0; })
               .ToList();

            // A summary is added for every rule the loop reaches, including rules that stop below
            // with "Never runs". FieldCount counts active fields only, and the date is written in
            // round-trip ("o") format.
            summaries.Add(new DuplicateRuleSummary
            {
               RuleId = rule.Id.ToString(),
               FieldCount = activeFields.Count,
               LastRunOn = lastRuns.TryGetValue(rule.Id, out System.DateTime last) ? last.ToString("o") : null
            });

            string importNote = rule.GetAttributeValue<string>(cow_duplicatedetectionrule.Fields.cow_ImportNote);

            // Checked before the definition test, so an abandoned import is still named when the
            // rule is incomplete as well.
            if (!string.IsNullOrWhiteSpace(importNote))
            {
               Add(issues, rule, ruleName, ruleActive, source, "Import unfinished", importNote);
            }

            // A missing source, target, result view id or trigger ends this rule's checks here.
            // Only the import note and the summary are recorded for it.
            if (string.IsNullOrWhiteSpace(source) ||
                string.IsNullOrWhiteSpace(target) ||
                string.IsNullOrWhiteSpace(rule.GetAttributeValue<string>(cow_duplicatedetectionrule.Fields.cow_ResultViewId)) ||
                rule.GetAttributeValue<OptionSetValue>(cow_duplicatedetectionrule.Fields.cow_Trigger) == null)
            {
                Add(issues, rule, ruleName, ruleActive, source, "Never runs", "The rule has no table, result view or trigger, so it is skipped when rules load. Open it and complete the definition.");
                continue;
            }

            // Reported, but checking goes on, so result view, filter views and run-as user are
            // still examined. The score, key, alternative and same-fields checks below all do
            // nothing for a rule without fields.
            if (activeFields.Count == 0)
            {
               Add(issues, rule, ruleName, ruleActive, source, "No fields", "The rule has no fields to match, so it can never find a duplicate.");
            }

            // Each alternative has to be able to reach the bar on its own, because one merge decision uses one
            // of them.
            int highBar, reviewBar;
            // The rule's two nullable bar columns are handed to MatchScoring.BarsFor, which sets
            // the highBar and reviewBar values used below.
            MatchScoring.BarsFor(
               rule.GetAttributeValue<int?>(cow_duplicatedetectionrule.Fields.cow_HighBar),
               rule.GetAttributeValue<int?>(cow_duplicatedetectionrule.Fields.cow_ReviewBar),
               out highBar, out reviewBar);

            // What is printed below is worked out from the same rows the matcher reads, so the number a user
            // is told is not a different one from the number the rule produces.
            List<DuplicateDetectionField> measured;
            List<int> measuredGroups;
            Dictionary<int, int> measuredNeeds;
            // With no fields, there are no groups and best is 0, but the activeFields.Count guards
            // below keep that 0 from being reported.
            int best = BestAchievableScore(activeFields, out measured, out measuredGroups, out measuredNeeds);

            // The whole rule first: if even its best alternative stays under the bar, one issue says so.
            if (activeFields.Count > 0 && best < reviewBar)
            {
               // Example: alternatives worth 40 and 55 against a review bar of 60 give a best of
               // 55. This single issue is raised, and the per-alternative loop in the else branch
               // does not run for this rule.
               Add(issues, rule, ruleName, ruleActive, source,
                  "Everything it finds reads as Weak",
                  "The most this rule can score a pair is " + best + ", and pairs count as worth reviewing at " + reviewBar +
                  " or above. Every pair it finds is shown, but labelled Weak, and none can ever be merged unattended. " +
                  "If its pairs deserve review, lower \"Worth reviewing at\" on the rule to " + best + " or below, or give its fields more weight.");
            }
            else if (activeFields.Count > 0 && measuredGroups.Count > 1)
            {
               // One issue per alternative that cannot reach the bar on its own, so every such alternative is
               // named rather than only the first one.
               foreach (int g in measuredGroups.OrderBy(k => k))
               {
                  // Each alternative g is scored with corroboration only from alternatives
                  // numbered g or higher, whereas best drew on all of them. Groups are numbered
                  // from 0 in the data and shown from 1, so group 0 is reported as "Alternative
                  // 1".
                  int own = MatchScoring.ScoreWithCorroboration(measuredNeeds, measured, g,
                     measuredGroups.Where(x => x >= g));

                  if (own < reviewBar)
                  {
                     Add(issues, rule, ruleName, ruleActive, source,
                        "An alternative only ever reads as Weak",
                        "Alternative " + (g + 1) + " is worth at most " + own + " on its own, and pairs count as worth reviewing at " + reviewBar +
                        " or above. Pairs found only on it are shown as Weak and can never be merged unattended. " +
                        "Raise the match strength on its fields, or lower \"Worth reviewing at\".");
                  }
               }
            }

            // Match-key problems are reported before the search check. Each key raises each of its
            // warnings at most once per rule.
            KeyWarnings(issues, rule, ruleName, ruleActive, source, target, activeFields, keysByColumn);

            // Match groups whose fields are all "similar enough" comparisons on target columns
            // with no searchable key, in ascending order.
            List<int> dead = UnsearchableArms(activeFields, blockableColumns, target).ToList();

            // Number of distinct match groups, with a missing group counted as 0: the same default
            // that UnsearchableArms and the scoring use.
            int armCount = activeFields.Count == 0
               ? 0
               : activeFields.Select(f => f.GetAttributeValue<int?>(cow_duplicatedetectionfield.Fields.cow_MatchGroup) ?? 0).Distinct().Count();

            // When every alternative is dead the rule has nothing to search on at all, so it finds nothing.
            // Named once, as the rule never running, instead of once per alternative.
            if (dead.Count > 0 && dead.Count == armCount)
            {
               // Example: two alternatives, both dead, give dead.Count 2 equal to armCount 2, so
               // one "Never runs" issue stands in for two "never used" ones. Clearing the list
               // keeps the loop below from repeating them.
               Add(issues, rule, ruleName, ruleActive, source,
                  "Never runs",
                  "Every alternative of this rule contains nothing but \"similar enough\" comparisons on columns without a match key, " +
                  "so it has nothing to search on and finds nothing. Set up a Normalised text, Company name or sounds-like match key " +
                  "on one of the columns, or add a field with an exact or starts-with comparison.");
               dead.Clear();
            }

            // Reached only when some alternatives, but not all, are dead: one issue per dead
            // group, in ascending order.
            foreach (int g in dead)
            {
               // The alternative's target columns, to name the column when there is only one.
               string[] onTarget = activeFields
                  .Where(f => (f.GetAttributeValue<int?>(cow_duplicatedetectionfield.Fields.cow_MatchGroup) ?? 0) == g)
                  .Select(f => f.GetAttributeValue<string>(cow_duplicatedetectionfield.Fields.cow_TargetField))
                  .Where(f => !string.IsNullOrWhiteSpace(f))
                  .Distinct()
                  .ToArray();

               Add(issues, rule, ruleName, ruleActive, source,
                  "An alternative is never used",
                  "Alternative " + (g + 1) + " contains nothing but \"similar enough\" comparisons and none of its columns has a match key the product can " +
                  "search through, so it has nothing to search on - it can only judge candidates something else has already found. The alternative is skipped, " +
                  "so this rule finds less than it appears to. Set up a Normalised text, Company name or phonetic match key on " +
                  (onTarget.Length == 1 ? "'" + onTarget[0] + "'" : "one of its columns") +
                  " and the similar comparison will search through it, or add a field with an exact or starts-with comparison to that alternative.");
            }

            // Each table's columns are read at most once per check, through the cache and
            // AttributeLookup. A rule whose source and target are the same table reuses the source
            // set rather than asking twice.
            HashSet<string> sourceFields = GetAttributes(orgService, attributesByEntity, source);
            HashSet<string> targetFields = string.Equals(source, target, StringComparison.OrdinalIgnoreCase)
               ? sourceFields
               : GetAttributes(orgService, attributesByEntity, target);

            // A null set means the table's metadata could not be read. One "Table missing" issue
            // names the source table if that one failed, otherwise the target. The column, view,
            // filter, user and same-fields steps are then skipped for this rule.
            if (sourceFields == null || targetFields == null)
            {
               Add(issues, rule, ruleName, ruleActive, source, "Table missing", "Table '" + (sourceFields == null ? source : target) + "' could not be read. It may have been deleted.");
            }
            else
            {
               // Each field reports at most one deleted column. The source side is tested first,
               // and the target only when the source column exists. A null column name is compared
               // as an empty string.
               foreach (Entity field in activeFields)
               {
                  string sourceField = field.GetAttributeValue<string>(cow_duplicatedetectionfield.Fields.cow_SourceField) ?? "";
                  string targetField = field.GetAttributeValue<string>(cow_duplicatedetectionfield.Fields.cow_TargetField) ?? "";

                  if (!sourceFields.Contains(sourceField))
                  {
                     Add(issues, rule, ruleName, ruleActive, source, "Field deleted", "The rule compares '" + sourceField + "', which no longer exists on '" + source + "'.");
                  }
                  else if (!targetFields.Contains(targetField))
                  {
                     Add(issues, rule, ruleName, ruleActive, source, "Field deleted", "The rule compares against '" + targetField + "', which no longer exists on '" + target + "'.");
                  }
               }

               // A result view id that does not parse as a GUID passes this step without an issue.
               if (Guid.TryParse(rule.GetAttributeValue<string>(cow_duplicatedetectionrule.Fields.cow_ResultViewId), out Guid viewId))
               {
                  // Answered from the prefetched dictionary when the id is there; otherwise
                  // ViewExists asks the server and caches the answer.
                  if (!ViewExists(orgService, viewById, viewId))
                  {
                     Add(issues, rule, ruleName, ruleActive, source, "Result view deleted", "The view '" + rule.GetAttributeValue<string>(cow_duplicatedetectionrule.Fields.cow_ResultView) + "' that lists the duplicates no longer exists. Open the rule and choose another.");
                  }
               }

               OptionSetValue entityFilter = rule.GetAttributeValue<OptionSetValue>(cow_duplicatedetectionrule.Fields.cow_EntityFilter);
               string filteringView = rule.GetAttributeValue<string>(cow_duplicatedetectionrule.Fields.cow_FilteringView);

               // Only a filter set to the saved-view option with a non-blank view name is checked;
               // any other filter setting has no view to resolve.
               if (entityFilter != null && entityFilter.Value == SavedViewFilter && !string.IsNullOrWhiteSpace(filteringView))
               {
                  // The source side is checked against the source table's views. The two phrases
                  // fill the message: what the rule was meant to read, and what it reads instead.
                  FilterViewIssue(issues, rule, ruleName, ruleActive, source, orgService, viewByName,
                     source, filteringView, "only checks records in", "checks every record on");
               }

               OptionSetValue targetFilter = rule.GetAttributeValue<OptionSetValue>(cow_duplicatedetectionrule.Fields.cow_TargetFilter);
               string targetFilteringView = rule.GetAttributeValue<string>(cow_duplicatedetectionrule.Fields.cow_TargetFilteringView);

               if (targetFilter != null && targetFilter.Value == SavedViewFilter && !string.IsNullOrWhiteSpace(targetFilteringView))
               {
                  // Same check for the target side, resolved against the target table's views.
                  FilterViewIssue(issues, rule, ruleName, ruleActive, source, orgService, viewByName,
                     target, targetFilteringView, "only compares against records in", "compares against every record on");
               }

               EntityReference runAs = rule.GetAttributeValue<EntityReference>(cow_duplicatedetectionrule.Fields.cow_RunAsUserId);

               // Only rules not set to run as system and naming a run-as user are checked, the
               // same users Prefetch collected. The message falls back to the user's id when the
               // reference carries no name.
               if (rule.GetAttributeValue<bool?>(cow_duplicatedetectionrule.Fields.cow_RunAsSystem) != true &&
                   runAs != null && UserDisabled(orgService, userDisabled, runAs.Id))
               {
                  Add(issues, rule, ruleName, ruleActive, source, "Run-as user disabled", "The rule runs as '" + (runAs.Name ?? runAs.Id.ToString()) + "', who is disabled. Nothing it does will succeed until another user is chosen.");
               }

               // Rules on the same tables with the same scope, alerting and fields answer the same question.
               string comparison = string.Join("|",
                  ScopeOf(entityFilter, filteringView, rule.GetAttributeValue<string>(cow_duplicatedetectionrule.Fields.cow_FilteringFetchXml)),
                  ScopeOf(targetFilter, targetFilteringView, rule.GetAttributeValue<string>(cow_duplicatedetectionrule.Fields.cow_TargetFilteringFetchXml)));

               // Trigger option value plus "warn" or "block", so rules with the same fields but a
               // different trigger or save setting land in different groups.
               string alerting = string.Join("|",
                  Value(rule.GetAttributeValue<OptionSetValue>(cow_duplicatedetectionrule.Fields.cow_Trigger)),
                  rule.GetAttributeValue<bool?>(cow_duplicatedetectionrule.Fields.cow_AllowSaveDuplicate) == true ? "warn" : "block");

               // Key = source|target|scope|alerting|sorted field descriptions. Each field adds its
               // group, both columns, type, comparison, N, four flags and its ignore words,
               // trimmed and lower-cased. Sorting makes field order irrelevant: fields
               // "g0:name:name:…" and "g1:email:email:…" give the same key in either order.
               string key = source + "|" + target + "|" + comparison + "|" + alerting + "|" + string.Join(",",
                  activeFields.Select(f =>
                     "g" + (f.GetAttributeValue<int?>(cow_duplicatedetectionfield.Fields.cow_MatchGroup) ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
                     f.GetAttributeValue<string>(cow_duplicatedetectionfield.Fields.cow_SourceField) + ":" +
                     f.GetAttributeValue<string>(cow_duplicatedetectionfield.Fields.cow_TargetField) + ":" +
                     Value(f.GetAttributeValue<OptionSetValue>(cow_duplicatedetectionfield.Fields.cow_FieldType)) + ":" +
                     Value(f.GetAttributeValue<OptionSetValue>(cow_duplicatedetectionfield.Fields.cow_TextComparison)) + ":" +
                     (f.GetAttributeValue<int?>(cow_duplicatedetectionfield.Fields.cow_TextComparisonN) ?? 0) + ":" +
                     (f.GetAttributeValue<bool?>(cow_duplicatedetectionfield.Fields.cow_TrimText) == true ? "trim" : "") + ":" +
                     (f.GetAttributeValue<bool?>(cow_duplicatedetectionfield.Fields.cow_RemoveWhiteSpace) == true ? "nows" : "") + ":" +
                     (f.GetAttributeValue<bool?>(cow_duplicatedetectionfield.Fields.cow_CompareBlankValues) == true ? "blanks" : "") + ":" +
                     (f.GetAttributeValue<bool?>(cow_duplicatedetectionfield.Fields.cow_CompareLookupsAsText) == true ? "astext" : "") + ":" +
                     (f.GetAttributeValue<string>(cow_duplicatedetectionfield.Fields.cow_IgnoreWords) ?? "").Trim().ToLowerInvariant()).OrderBy(s => s, StringComparer.OrdinalIgnoreCase));

               // Only active rules that have fields are grouped, so an inactive copy of a rule is
               // never reported as matching it.
               if (activeFields.Count > 0 && ruleActive)
               {
                  if (!byComparison.TryGetValue(key, out System.Collections.Generic.List<System.Tuple<Entity, string, bool, string>> members))
                  {
                     members = new System.Collections.Generic.List<System.Tuple<Entity, string, bool, string>>();
                     byComparison[key] = members;
                  }

                  members.Add(System.Tuple.Create(rule, ruleName, ruleActive, source));
               }
            }
         }

         // Same target and the same comparison answer the same question, so two of them are one rule written twice - usually a copy made and
         // then edited, which left the fields behind.
         int sameFields = 0;
         // Every key shared by two or more rules becomes one group, labelled "same-fields-1",
         // "same-fields-2" and so on in dictionary order. The label is written into each member's
         // issue so the rows can be shown together.
         foreach (System.Collections.Generic.List<System.Tuple<Entity, string, bool, string>> group in byComparison.Values.Where(g => g.Count > 1))
         {
            sameFields++;
            string groupLabel = "same-fields-" + sameFields;
            foreach (System.Tuple<Entity, string, bool, string> member in group)
            {
               // Each member names the others but not itself, while the count in the message is
               // the whole group. Example: rules A, B and C give A the text "'B', 'C'" and "found
               // 3 times".
               string others = string.Join("', '", group.Where(m => m.Item1.Id != member.Item1.Id).Select(m => m.Item2));
               Add(issues, member.Item1, member.Item2, member.Item3, member.Item4,
                  "Same fields as another rule",
                  string.Format("Matches exactly the same fields as '{0}'. Each duplicate is found {1} times. Keep one and deactivate the rest.",
                     others, group.Count),
                  groupLabel);
            }
         }

         // Replaces the earlier rule count with the number of rules the loop reached.
         result.Checked = checkedSoFar;
         result.Issues = issues.ToArray();
         result.Rules = summaries.ToArray();
         result.Notes = notes.ToArray();

         return result;
      }

      /// <summary>
      /// Option value as text, with an empty string for null, for building grouping keys.
      /// </summary>
      private static string Value(OptionSetValue v) => v == null ? "" : v.Value.ToString();

      /// <summary>
      /// A rule's read scope as text, so two rules that read the same records give the same text.
      /// </summary>
      private static string ScopeOf(OptionSetValue filter, string view, string fetch)
      {
         // With no filter the scope is empty, and any option other than the two handled here also
         // gives empty, so such rules share one scope text.
         if (filter == null) return "";
         // A view name is only trimmed, so the key's case-insensitive comparison joins names that
         // differ in case or surrounding spaces.
         if (filter.Value == SavedViewFilter) return "view:" + (view ?? "").Trim();
         // All whitespace is removed from the FetchXML, so the same query laid out differently
         // gives the same text.
         if (filter.Value == 181470002) return "fetch:" + System.Text.RegularExpressions.Regex.Replace(fetch ?? "", @"\s+", "");
         return "";
      }

      /// <summary>
      /// Checks the match keys a rule's fields go through.
      /// </summary>
      private static void KeyWarnings(System.Collections.Generic.List<DataQualityRuleHealthIssue> issues,
         Entity rule, string name, bool active, string source, string target,
         List<Entity> activeFields, Dictionary<string, Entity> keysByColumn)
      {
         // With no active match keys there is nothing to compare the fields against.
         if (activeFields == null || keysByColumn == null || keysByColumn.Count == 0)
         {
            return;
         }

         // These sets make each key raise each of its warnings once per rule, even when several
         // fields or both sides reach it. They also make each field raise the ignore-words warning
         // once, even when both its columns have keys.
         HashSet<Guid> noCountryStated = new HashSet<Guid>();
         HashSet<Guid> keyNotFilled = new HashSet<Guid>();
         HashSet<string> ignoresWordsAlreadyFolded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

         foreach (Entity field in activeFields)
         {
            // Each field is looked at from both sides: its source column on the source table and
            // its target column on the target table.
            foreach (System.Tuple<string, string> side in new[]
            {
               System.Tuple.Create(source, field.GetAttributeValue<string>(cow_duplicatedetectionfield.Fields.cow_SourceField)),
               System.Tuple.Create(target, field.GetAttributeValue<string>(cow_duplicatedetectionfield.Fields.cow_TargetField))
            })
            {
               // Only a column that is the generated or alternate column of an active key is found
               // here. A field on the key's original column is not.
               if (string.IsNullOrWhiteSpace(side.Item2) ||
                   !keysByColumn.TryGetValue(side.Item1 + "|" + side.Item2, out Entity key))
               {
                  continue;
               }

               // The key's name is shown, or the column name when the key has none.
               string keyName = key.GetAttributeValue<string>(cow_PhoneticMatchField.Fields.cow_name) ?? side.Item2;

               OptionSetValue kind = key.GetAttributeValue<OptionSetValue>("cow_keytype");

               // A phone key is flagged when neither a region on the key nor a region field in its
               // options is set. The set's Add comes last, so it only records keys that meet every
               // other condition.
               if (kind != null && kind.Value == MatchKeyEncoder.Phone &&
                   string.IsNullOrWhiteSpace(key.GetAttributeValue<string>("cow_keyregion")) &&
                   MatchKeyEncoder.RegionField(key.GetAttributeValue<string>(cow_PhoneticMatchField.Fields.cow_KeyOptions)) == null &&
                   noCountryStated.Add(key.Id))
               {
                  Add(issues, rule, name, active, source,
                     "Phone key has no country",
                     "The rule matches through '" + keyName + "', a telephone key with no country set. Without one a number typed with its country code (+45 ...) and the same number typed without it never meet. Open the match key and choose the country most numbers belong to.");
               }

               // Raised while the key's flag says its existing records still need filling, once
               // per key.
               if (key.GetAttributeValue<bool?>("cow_existingdataupdaterequired") == true &&
                   keyNotFilled.Add(key.Id))
               {
                  Add(issues, rule, name, active, source,
                     "Match key not filled",
                     "The rule matches through '" + keyName + "', whose existing records have not been filled. Until they are, the " +
                     "rule finds only records saved since the key was set up. Open the match key and run 'Fill existing records'.");
               }

               // Generated key columns fold ignore words together with the text itself, so by the time
               // anything looks for a word the word is already gone, and a per-field list against one of those
               // columns has nothing to do.
               if (!string.IsNullOrWhiteSpace(field.GetAttributeValue<string>(cow_duplicatedetectionfield.Fields.cow_IgnoreWords)) &&
                   ignoresWordsAlreadyFolded.Add(field.Id.ToString()))
               {
                  // Raised for any field with ignore words whose column is reached through a key,
                  // whatever the key's type.
                  Add(issues, rule, name, active, source,
                     "Ignore words on a generated column",
                     "The field on '" + side.Item2 + "' ignores some words, but that column holds a key the product " +
                     "computes - the words were already folded away or " +
                     "never in it, so the setting does nothing and moves the rule onto a slower route. Remove the ignore words " +
                     "from that field. To drop a word from the key itself, add it under Administration > Match Synonyms " +
                     "as a word to ignore, and rewrite the key.");
               }
            }
         }
      }

      /// <summary>
      /// A group is returned when every one of its fields uses the Similar comparison on a target
      /// column that is not in blockableColumns for the target table. A single field with another
      /// comparison or no comparison, or on a blockable column, keeps the group searchable.
      /// Example: a group with Similar fields on blockable "account|name" and unblockable
      /// "account|city" is not returned.
      /// </summary>
      private static IEnumerable<int> UnsearchableArms(List<Entity> activeFields, HashSet<string> blockableColumns, string targetEntity)
      {
         // No fields gives no groups; the caller counts that as zero alternatives too.
         if (activeFields == null || activeFields.Count == 0)
         {
            return Enumerable.Empty<int>();
         }

         return activeFields
            .GroupBy(f => f.GetAttributeValue<int?>(cow_duplicatedetectionfield.Fields.cow_MatchGroup) ?? 0)
            .Where(g => g.All(f =>
            {
               OptionSetValue comparison = f.GetAttributeValue<OptionSetValue>(cow_duplicatedetectionfield.Fields.cow_TextComparison);

               if (comparison == null || comparison.Value != (int)WordComparisonMethod.Similar)
               {
                  return false;
               }

               string target = f.GetAttributeValue<string>(cow_duplicatedetectionfield.Fields.cow_TargetField) ?? "";

               return !(blockableColumns != null && blockableColumns.Contains(targetEntity + "|" + target));
            }))
            .Select(g => g.Key)
            .OrderBy(k => k);
      }

      /// <summary>
      /// The most this rule can add up to, taking the best of its alternatives, each scored together with the
      /// alternatives that may find the same pair.
      /// </summary>
      private static int BestAchievableScore(List<Entity> activeFields)
      {
         // Runs the full calculation and discards its three outputs.
         return BestAchievableScore(activeFields, out _, out _, out _);
      }

      /// <summary>
      /// Same count, also handing back the field rows it was worked out from, the alternatives and the score
      /// of each alternative, so the messages can quote the numbers the matcher uses.
      /// </summary>
      private static int BestAchievableScore(List<Entity> activeFields, out System.Collections.Generic.List<DuplicateDetectionField> fields,
         out System.Collections.Generic.List<int> groups, out System.Collections.Generic.Dictionary<int, int> groupScores)
      {
         // Missing option values become -1, a missing group 0, missing flags false and missing
         // ignore words an empty string. MatchWeight stays null when unset, and MatchScoring
         // decides what that means.
         fields = activeFields
            .Select(f => new DuplicateDetectionField
            {
               SourceField = f.GetAttributeValue<string>(cow_duplicatedetectionfield.Fields.cow_SourceField),
               TargetField = f.GetAttributeValue<string>(cow_duplicatedetectionfield.Fields.cow_TargetField),
               FieldType = f.GetAttributeValue<OptionSetValue>(cow_duplicatedetectionfield.Fields.cow_FieldType)?.Value ?? -1,
               TextComparison = f.GetAttributeValue<OptionSetValue>(cow_duplicatedetectionfield.Fields.cow_TextComparison)?.Value ?? -1,
               TextComparisonN = f.GetAttributeValue<int?>(cow_duplicatedetectionfield.Fields.cow_TextComparisonN) ?? 0,
               TrimText = f.GetAttributeValue<bool?>(cow_duplicatedetectionfield.Fields.cow_TrimText) ?? false,
               RemoveWhiteSpace = f.GetAttributeValue<bool?>(cow_duplicatedetectionfield.Fields.cow_RemoveWhiteSpace) ?? false,
               CompareBlankValues = f.GetAttributeValue<bool?>(cow_duplicatedetectionfield.Fields.cow_CompareBlankValues) ?? false,
               CompareLookupsAsText = f.GetAttributeValue<bool?>(cow_duplicatedetectionfield.Fields.cow_CompareLookupsAsText) ?? false,
               IgnoreWords = f.GetAttributeValue<string>(cow_duplicatedetectionfield.Fields.cow_IgnoreWords) ?? "",
               MatchGroup = f.GetAttributeValue<int?>(cow_duplicatedetectionfield.Fields.cow_MatchGroup) ?? 0,
               MatchWeight = f.GetAttributeValue<int?>(cow_duplicatedetectionfield.Fields.cow_MatchWeight)
            })
            .ToList();

         // Distinct group numbers, in the order they are first seen.
         groups = fields.Select(f => f.MatchGroup).Distinct().ToList();
         // Per-group scores are worked out once, used for the corroborated scores here, and handed
         // back to the caller for its per-alternative messages.
         groupScores = MatchScoring.ScoresByGroup(fields, groups);

         int best = 0;
         foreach (int g in groups)
         {
            // Every group is scored with corroboration from all groups, and the highest score
            // wins. With no fields the loop does not run and 0 is returned.
            int score = MatchScoring.ScoreWithCorroboration(groupScores, fields, g, groups);
            if (score > best) best = score;
         }

         return best;
      }

      /// <summary>
      /// Every issue is built here. Group is passed only for same-fields issues, which ties the
      /// members of one group together.
      /// </summary>
      private static void Add(List<DataQualityRuleHealthIssue> issues, Entity rule, string name, bool active, string entity, string problem, string detail, string group = null)
      {
         issues.Add(new DataQualityRuleHealthIssue
         {
            Group = group,
            RuleId = rule.Id.ToString(),
            Name = name,
            Entity = entity,
            Active = active,
            Problem = problem,
            Detail = detail
         });
      }

      /// <summary>
      /// What the saved-view filter on a rule does when the view is not a usable system view. A view
      /// user-scoped by FetchXML finds nothing when the rule runs as the system user, and a personal or
      /// missing view leaves the rule reading every record on the table while the screen still shows the
      /// view's name.
      /// </summary>
      private void FilterViewIssue(System.Collections.Generic.List<DataQualityRuleHealthIssue> issues,
         Entity rule, string name, bool active, string ruleEntity,
         IOrganizationService orgService, Dictionary<string, int> cache,
         string viewEntity, string viewName, string scopedPhrase, string widePhrase)
      {
         // ViewNamed answers from the prefetched name cache when it can, and otherwise queries and
         // caches.
         int scope = ViewNamed(orgService, cache, viewEntity, viewName);

         if (scope == ViewIsSystem)
         {
            return;
         }

         // A system view whose FetchXML filters on the running user.
         if (scope == ViewIsSystemUserScoped)
         {
            Add(issues, rule, name, active, ruleEntity,
               "Filter view is personal to whoever runs it",
               "'" + viewName + "' filters by the running user's records (a \"My\" view). Bulk and background detection run " +
               "as the system user, which owns nothing, so this rule finds no records to check. Point the rule at a view " +
               "without an owner condition, such as an \"Active\" view.");
            return;
         }

         if (scope == ViewIsPersonalOnly)
         {
            Add(issues, rule, name, active, ruleEntity,
               "Filter view is personal",
               "'" + viewName + "' exists on '" + viewEntity + "' only as somebody's personal view, and a rule can only use " +
               "a system view. The rule was saved with no filter at all, so instead of " + scopedPhrase + " that view it " +
               widePhrase + " '" + viewEntity + "'. Save the view as a system view, or change the rule's filter.");
            return;
         }

         // Any other result, ViewIsMissing included, is reported as a missing view.
         Add(issues, rule, name, active, ruleEntity,
            "Filter view missing",
            "The rule " + scopedPhrase + " the view '" + viewName + "', which is not a system view on '" + viewEntity + "'. With no view to read, the rule " +
            widePhrase + " '" + viewEntity + "' instead.");
      }

      /// <summary>
      /// Loads, in a handful of requests, the views and users the rules name, instead of one request per
      /// distinct view and user. When this fails the caches are emptied and each lookup is made on its own.
      /// </summary>
      private static void Prefetch(IOrganizationService orgService, List<Entity> rules,
         Dictionary<Guid, bool> viewById, Dictionary<string, int> viewByName, Dictionary<Guid, bool> userDisabled,
         List<string> notes)
      {
         // Every step sits in one try, so a failure anywhere clears all three caches instead of
         // leaving some half filled.
         try
         {
            HashSet<Guid> viewIds = new HashSet<Guid>();
            Dictionary<string, HashSet<string>> viewNames = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            HashSet<Guid> users = new HashSet<Guid>();

            // Collects the distinct result view ids, the view names per table for rules using a
            // saved-view filter, and the run-as users of rules not running as system.
            foreach (Entity r in rules)
            {
               if (Guid.TryParse(r.GetAttributeValue<string>(cow_duplicatedetectionrule.Fields.cow_ResultViewId), out Guid v))
               {
                  viewIds.Add(v);
               }

               AddName(viewNames, r.GetAttributeValue<string>(cow_duplicatedetectionrule.Fields.cow_SourceEntity),
                  r.GetAttributeValue<OptionSetValue>(cow_duplicatedetectionrule.Fields.cow_EntityFilter),
                  r.GetAttributeValue<string>(cow_duplicatedetectionrule.Fields.cow_FilteringView));

               AddName(viewNames, r.GetAttributeValue<string>(cow_duplicatedetectionrule.Fields.cow_TargetEntity),
                  r.GetAttributeValue<OptionSetValue>(cow_duplicatedetectionrule.Fields.cow_TargetFilter),
                  r.GetAttributeValue<string>(cow_duplicatedetectionrule.Fields.cow_TargetFilteringView));

               EntityReference runAs = r.GetAttributeValue<EntityReference>(cow_duplicatedetectionrule.Fields.cow_RunAsUserId);

               if (runAs != null && r.GetAttributeValue<bool?>(cow_duplicatedetectionrule.Fields.cow_RunAsSystem) != true)
               {
                  users.Add(runAs.Id);
               }
            }

            // Every id starts as missing, and the queries below set true for each id found. An id
            // that is not returned stays false, and ViewExists does not ask for it again.
            foreach (Guid id in viewIds) viewById[id] = false;

            // Ids are asked in chunks of at most 500 with an In condition, against each table's
            // own id column; a record found in either table marks the view as existing.
            foreach (string viewEntity in new[] { "savedquery", "userquery" })
            {
               // A result view may be a system view or a personal one, so both tables are asked.
               string idColumn = viewEntity + "id";

               foreach (List<Guid> chunk in Chunks(viewIds))
               {
                  QueryExpression query = new QueryExpression(viewEntity)
                  {
                     ColumnSet = new ColumnSet(false),
                     NoLock = true
                  };

                  query.Criteria.AddCondition(idColumn, ConditionOperator.In, chunk.Cast<object>().ToArray());

                  foreach (Entity found in Common.GetAllWithPaging(query, orgService))
                  {
                     viewById[found.Id] = true;
                  }
               }
            }

            foreach (KeyValuePair<string, HashSet<string>> byEntity in viewNames)
            {
               // Every name the rules asked about starts as missing; the queries below raise what they find,
               // system views last so they win over personal views of the same name.
               foreach (string miss in byEntity.Value)
               {
                  viewByName[byEntity.Key + "|" + miss] = ViewIsMissing;
               }

               foreach (List<string> chunk in Chunks(byEntity.Value))
               {
                  // Personal views are queried first and system views second within each chunk, so
                  // for a name present as both, the system answer is written last.
                  QueryExpression personal = new QueryExpression("userquery")
                  {
                     ColumnSet = new ColumnSet("name"),
                     NoLock = true
                  };

                  personal.Criteria.AddCondition("returnedtypecode", ConditionOperator.Equal, byEntity.Key);
                  personal.Criteria.AddCondition("name", ConditionOperator.In, chunk.Cast<object>().ToArray());

                  foreach (Entity found in Common.GetAllWithPaging(personal, orgService))
                  {
                     // Keyed by the returned row's name. The dictionary ignores case, so this
                     // overwrites the entry seeded from the rule's spelling.
                     viewByName[byEntity.Key + "|" + found.GetAttributeValue<string>("name")] = ViewIsPersonalOnly;
                  }

                  QueryExpression system = new QueryExpression("savedquery")
                  {
                     ColumnSet = new ColumnSet("name", "fetchxml"),
                     NoLock = true
                  };

                  system.Criteria.AddCondition("returnedtypecode", ConditionOperator.Equal, byEntity.Key);
                  system.Criteria.AddCondition("name", ConditionOperator.In, chunk.Cast<object>().ToArray());

                  foreach (Entity found in Common.GetAllWithPaging(system, orgService))
                  {
                     // A found system view is further split by whether its FetchXML filters on the
                     // running user.
                     bool scoped = FetchXmlUserScope.IsUserScoped(found.GetAttributeValue<string>("fetchxml"));
                     viewByName[byEntity.Key + "|" + found.GetAttributeValue<string>("name")] = scoped ? ViewIsSystemUserScoped : ViewIsSystem;
                  }
               }
            }

            // Users start as disabled. A user the query does not return stays disabled, in line
            // with UserDisabled counting an unreadable user as disabled.
            foreach (Guid id in users) userDisabled[id] = true;

            foreach (List<Guid> chunk in Chunks(users))
            {
               QueryExpression usersQuery = new QueryExpression("systemuser")
               {
                  ColumnSet = new ColumnSet("isdisabled"),
                  NoLock = true
               };

               usersQuery.Criteria.AddCondition("systemuserid", ConditionOperator.In, chunk.Cast<object>().ToArray());

               foreach (Entity found in Common.GetAllWithPaging(usersQuery, orgService))
               {
                  // A missing isdisabled value counts as enabled.
                  userDisabled[found.Id] = found.GetAttributeValue<bool?>("isdisabled") == true;
               }
            }
         }
         catch (Exception ex)
         {
            // Partial answers are dropped, so every view and user is looked up on its own by the per-rule checks.
            viewById.Clear();
            viewByName.Clear();
            userDisabled.Clear();
            // The note carries the exception message, so the report shows why the slower route was
            // used.
            notes.Add("Batched lookups were not available (" + ex.Message + "); views and users were checked one by one.");
         }
      }

      /// <summary>
      /// Only a rule with a table, the saved-view filter option and a view name contributes a name.
      /// Names are kept per table and case-insensitively, so a name used by several rules is asked
      /// once.
      /// </summary>
      private static void AddName(Dictionary<string, HashSet<string>> names, string entity, OptionSetValue filter, string view)
      {
         if (string.IsNullOrWhiteSpace(entity) || filter == null || filter.Value != SavedViewFilter || string.IsNullOrWhiteSpace(view))
         {
            return;
         }

         if (!names.TryGetValue(entity, out HashSet<string> set))
         {
            set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            names[entity] = set;
         }

         set.Add(view);
      }

      /// <summary>
      /// Yields lists of at most size items, starting a new list after each yield so no list
      /// already handed out changes later. Example: 1,201 items give lists of 500, 500 and 201; no
      /// items give no lists, so no query is sent.
      /// </summary>
      private static IEnumerable<List<T>> Chunks<T>(IEnumerable<T> items, int size = 500)
      {
         List<T> chunk = new List<T>();

         foreach (T item in items)
         {
            chunk.Add(item);

            if (chunk.Count == size)
            {
               yield return chunk;
               chunk = new List<T>();
            }
         }

         if (chunk.Count > 0)
         {
            yield return chunk;
         }
      }

      /// <summary>
      /// Newest bulk run per rule, from one aggregate query. When that query fails the dates are looked up
      /// one rule at a time instead.
      /// </summary>
      private static Dictionary<Guid, DateTime> LastRuns(IOrganizationService orgService, List<Guid> ruleIds, List<string> notes)
      {
         Dictionary<Guid, DateTime> result = new Dictionary<Guid, DateTime>();

         try
         {
            // One aggregate query groups all bulk operations by rule and takes the largest
            // created-on date of each group. It has no filter, so it may also return dates for
            // rules not being checked; those entries are never looked up.
            string fetch =
               "<fetch aggregate='true'>" +
                  "<entity name='" + cow_duplicatedetectionbulkoperation.EntityLogicalName + "'>" +
                     "<attribute name='" + cow_duplicatedetectionbulkoperation.Fields.CreatedOn + "' aggregate='max' alias='last' />" +
                     "<attribute name='" + cow_duplicatedetectionbulkoperation.Fields.cow_DuplicateDetectionRuleId + "' groupby='true' alias='rule' />" +
                  "</entity>" +
               "</fetch>";

            foreach (Entity group in orgService.RetrieveMultiple(new FetchExpression(fetch)).Entities)
            {
               AliasedValue ruleValue = group.GetAttributeValue<AliasedValue>("rule");
               AliasedValue when = group.GetAttributeValue<AliasedValue>("last");

               // Rows whose aliased values are not an EntityReference and a DateTime are skipped.
               if (ruleValue?.Value is EntityReference rule && when?.Value is DateTime time)
               {
                  result[rule.Id] = time;
               }
            }
         }
         catch (Exception)
         {
            // Dates gathered before the failure are discarded, and the per-rule route fills the
            // dictionary from scratch.
            result.Clear();
            LastRunsOneByOne(orgService, ruleIds, result, notes);
         }

         return result;
      }

      /// <summary>Per-rule form of the last-run lookup, with its own time budget. See the caller.</summary>
      private static void LastRunsOneByOne(IOrganizationService orgService, List<Guid> ruleIds, Dictionary<Guid, DateTime> result, List<string> notes)
      {
         // Budget runs from the start of this method. Once it is exceeded, every remaining rule is
         // counted as skipped without sending a request.
         Stopwatch clock = Stopwatch.StartNew();
         int skipped = 0;
         string firstError = null;

         foreach (Guid ruleId in ruleIds)
         {
            if (clock.ElapsedMilliseconds > LastRunBudgetMs)
            {
               skipped++;
               continue;
            }

            // A failed request is also counted as skipped. The message of the most recent failure
            // is kept for the note.
            try
            {
               QueryExpression operations = new QueryExpression(cow_duplicatedetectionbulkoperation.EntityLogicalName)
               {
                  ColumnSet = new ColumnSet(cow_duplicatedetectionbulkoperation.Fields.CreatedOn),
                  NoLock = true,
                  TopCount = 1
               };

               operations.Criteria.AddCondition(cow_duplicatedetectionbulkoperation.Fields.cow_DuplicateDetectionRuleId, ConditionOperator.Equal, ruleId);
               operations.AddOrder(cow_duplicatedetectionbulkoperation.Fields.CreatedOn, OrderType.Descending);

               // TopCount 1 with a descending order on created-on returns the rule's newest bulk
               // operation, or nothing if it has none.
               Entity newest = orgService.RetrieveMultiple(operations).Entities.FirstOrDefault();

               if (newest?.GetAttributeValue<DateTime?>(cow_duplicatedetectionbulkoperation.Fields.CreatedOn) is DateTime when)
               {
                  result[ruleId] = when;
               }
            }
            catch (Exception ex)
            {
               skipped++;
               firstError = ex.Message;
            }
         }

         if (skipped > 0)
         {
            // One note covers both causes. When any request failed, the error text replaces the
            // time-out wording, even if other rules were skipped for time.
            notes.Add("The last bulk run date of " + skipped + " rule" + (skipped == 1 ? "" : "s") + " is not shown" +
               (firstError != null ? ": " + firstError : " - looking them up took too long. Refresh to try again."));
         }
      }

      /// <summary>
      /// Plain-language summary for the ribbon dialog: the first field of the rule that points at a missing column.
      /// Returns null when nothing is missing or nothing here could be read.
      /// </summary>
      public static string MissingFieldMessage(IOrganizationService orgService, Guid ruleId)
      {
         // Every failed read returns null instead of throwing, so callers get either one message
         // or none.
         Entity rule;

         try
         {
            rule = orgService.Retrieve(cow_duplicatedetectionrule.EntityLogicalName, ruleId,
               new ColumnSet(cow_duplicatedetectionrule.Fields.cow_SourceEntity, cow_duplicatedetectionrule.Fields.cow_TargetEntity));
         }
         catch (Exception)
         {
            return null;
         }

         string source = rule.GetAttributeValue<string>(cow_duplicatedetectionrule.Fields.cow_SourceEntity);
         // A missing target falls back to the source table.
         string target = rule.GetAttributeValue<string>(cow_duplicatedetectionrule.Fields.cow_TargetEntity) ?? source;

         if (string.IsNullOrWhiteSpace(source))
         {
            return null;
         }

         QueryExpression fieldsQuery = new QueryExpression(cow_duplicatedetectionfield.EntityLogicalName)
         {
            NoLock = true,
            ColumnSet = new ColumnSet(cow_duplicatedetectionfield.Fields.cow_SourceField, cow_duplicatedetectionfield.Fields.cow_TargetField)
         };

         fieldsQuery.Criteria.AddCondition(cow_duplicatedetectionfield.Fields.cow_DuplicateDetectionRuleId, ConditionOperator.Equal, ruleId);
         // Unlike the full check, this reads only active fields, and only for this one rule.
         fieldsQuery.Criteria.AddCondition(cow_duplicatedetectionfield.Fields.statecode, ConditionOperator.Equal, (int)cow_duplicatedetectionfieldState.Active);

         Entity[] fields;

         try
         {
            fields = orgService.RetrieveMultiple(fieldsQuery).Entities.ToArray();
         }
         catch (Exception)
         {
            return null;
         }

         if (fields.Length == 0)
         {
            return null;
         }

         // Columns are read directly through RetrieveAttributes, with no cache and without going
         // through AttributeLookup.
         HashSet<string> sourceFields = RetrieveAttributes(orgService, source);
         HashSet<string> targetFields = string.Equals(source, target, StringComparison.OrdinalIgnoreCase)
            ? sourceFields
            : RetrieveAttributes(orgService, target);

         if (sourceFields == null || targetFields == null)
         {
            return null;
         }

         // Blank column names are skipped here. The first field with a missing column decides the
         // message, with its source side checked before its target side.
         foreach (Entity field in fields)
         {
            string sourceField = field.GetAttributeValue<string>(cow_duplicatedetectionfield.Fields.cow_SourceField) ?? "";
            string targetField = field.GetAttributeValue<string>(cow_duplicatedetectionfield.Fields.cow_TargetField) ?? "";

            if (!string.IsNullOrWhiteSpace(sourceField) && !sourceFields.Contains(sourceField))
            {
               return "The rule compares '" + sourceField + "', which no longer exists on '" + source + "'.";
            }

            if (!string.IsNullOrWhiteSpace(targetField) && !targetFields.Contains(targetField))
            {
               return "The rule compares against '" + targetField + "', which no longer exists on '" + target + "'.";
            }
         }

         return null;
      }

      /// <summary>
      /// A blank table name returns null without calling the lookup. Otherwise the lookup's answer,
      /// null included, is cached, so a table that could not be read is not asked about again in
      /// the same check.
      /// </summary>
      private HashSet<string> GetAttributes(IOrganizationService orgService, Dictionary<string, HashSet<string>> cache, string entity)
      {
         if (string.IsNullOrWhiteSpace(entity))
         {
            return null;
         }

         if (cache.TryGetValue(entity, out HashSet<string> cached))
         {
            return cached;
         }

         // Goes through the replaceable AttributeLookup property rather than calling
         // RetrieveAttributes directly, so column sets can be supplied without a server.
         HashSet<string> result = AttributeLookup(orgService, entity);
         cache[entity] = result;

         return result;
      }

      private static HashSet<string> RetrieveAttributes(IOrganizationService orgService, string entity)
      {
         try
         {
            // Asks for the table's metadata by lower-cased logical name, with attributes only. The
            // returned set of logical names compares case-insensitively.
            RetrieveEntityRequest request = new RetrieveEntityRequest
            {
               LogicalName = entity.ToLowerInvariant(),
               EntityFilters = EntityFilters.Attributes
            };

            RetrieveEntityResponse response = (RetrieveEntityResponse)orgService.Execute(request);

            return new HashSet<string>(response.EntityMetadata.Attributes.Select(a => a.LogicalName), StringComparer.OrdinalIgnoreCase);
         }
         catch (Exception)
         {
            return null; // Treated as 'could not be read' by the caller, not as 'every field is missing'.
         }
      }

      /// <summary>
      /// Cached per check: whether the result view still exists as a system or a personal view.
      /// </summary>
      private static bool ViewExists(IOrganizationService orgService, Dictionary<Guid, bool> cache, Guid viewId)
      {
         // System views are tried before personal ones. Exists turns any retrieve failure into
         // false, so an error reads as a missing view and is cached that way.
         if (cache.TryGetValue(viewId, out bool exists))
         {
            return exists;
         }

         exists = Exists(orgService, "savedquery", viewId) ||
                  Exists(orgService, "userquery", viewId);

         cache[viewId] = exists;

         return exists;
      }

      private static bool Exists(IOrganizationService orgService, string entity, Guid id)
      {
         try
         {
            orgService.Retrieve(entity, id, new ColumnSet(false));
            return true;
         }
         catch (Exception)
         {
            return false;
         }
      }

      /// <summary>
      /// Looks the name up among the table's system views and tells whether the view found filters on the
      /// running user.
      /// </summary>
      private static int SystemViewScope(IOrganizationService orgService, string entity, string viewName, out bool isSystem)
      {
         // Takes the first system view with exactly this name on the table. No try surrounds it,
         // so a failing query reaches the caller.
         QueryExpression query = new QueryExpression("savedquery") { ColumnSet = new ColumnSet("fetchxml"), NoLock = true, TopCount = 1 };
         query.Criteria.AddCondition("returnedtypecode", ConditionOperator.Equal, entity);
         query.Criteria.AddCondition("name", ConditionOperator.Equal, viewName);

         Entity found = orgService.RetrieveMultiple(query).Entities.FirstOrDefault();
         isSystem = found != null;

         // When no system view is found, isSystem is false and ViewIsSystem is returned; ViewNamed
         // replaces that value.
         return isSystem && FetchXmlUserScope.IsUserScoped(found.GetAttributeValue<string>("fetchxml"))
            ? ViewIsSystemUserScoped
            : ViewIsSystem;
      }

      /// <summary>
      /// Classifies how one named view resolves for one table: a system view, a system view scoped to the
      /// running user, only a personal view, or no view at all.
      /// </summary>
      private static int ViewNamed(IOrganizationService orgService, Dictionary<string, int> cache, string entity, string viewName)
      {
         // Same "table|name" key format that Prefetch writes.
         string key = entity + "|" + viewName;

         if (cache.TryGetValue(key, out int known))
         {
            return known;
         }

         // System views are asked first, so a name that exists both ways counts as system, the
         // same precedence the prefetch gives.
         int result = SystemViewScope(orgService, entity, viewName, out bool isSystem);

         if (!isSystem)
         {
            // Reached only when no system view has the name: a personal view makes it
            // personal-only, otherwise it is missing.
            result = Named(orgService, "userquery", entity, viewName) ? ViewIsPersonalOnly : ViewIsMissing;
         }

         cache[key] = result;

         return result;
      }

      /// <summary>
      /// Any query failure gives false, so the view then reads as missing rather than personal.
      /// </summary>
      private static bool Named(IOrganizationService orgService, string viewEntity, string entity, string viewName)
      {
         try
         {
            QueryExpression userView = new QueryExpression(viewEntity)
            {
               ColumnSet = new ColumnSet(false),
               TopCount = 1,
               NoLock = true
            };

            userView.Criteria.AddCondition("returnedtypecode", ConditionOperator.Equal, entity);
            userView.Criteria.AddCondition("name", ConditionOperator.Equal, viewName);

            return orgService.RetrieveMultiple(userView).Entities.Count > 0;
         }
         catch (Exception)
         {
            return false;
         }
      }

      // Asks and remembers whether the run-as user is disabled.
      private static bool UserDisabled(IOrganizationService orgService, Dictionary<Guid, bool> cache, Guid userId)
      {
         if (cache.TryGetValue(userId, out bool disabled))
         {
            return disabled;
         }

         try
         {
            // A missing isdisabled value counts as enabled.
            disabled = orgService.Retrieve("systemuser", userId, new ColumnSet("isdisabled")).GetAttributeValue<bool?>("isdisabled") == true;
         }
         catch (Exception)
         {
            // A user that cannot be read is reported as disabled.
            disabled = true;
         }

         // Cached however it was decided, including the disabled answer for a user that could not
         // be read.
         cache[userId] = disabled;

         return disabled;
      }
   }
}
