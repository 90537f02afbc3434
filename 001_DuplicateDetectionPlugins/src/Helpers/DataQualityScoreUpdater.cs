using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Configuration;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DuplicateDetection.Plugins.Helpers
{
	/// <summary>
	/// Recalculates the data quality score for a record. Rule results already present on the target
	/// record are used as they are; the other rules are calculated.
	/// Rule results report "there are/are not criterion-breaking records", so a true result earns credit:
	/// pass credits the full weight, warning credits <see cref="DataQualityRuleConfig.WarningCredit"/>,
	/// fail credits nothing, and not applicable neither takes part nor counts.
	/// </summary>
	public static class DataQualityScoreUpdater
	{
		/// <summary>
		/// Filters the rules to the target entity and returns without writing anything when no rule
		/// has a score field, no rule is part of the score, or every weighted rule is not
		/// applicable. In every other case the score is set on the unsaved target, added to the
		/// batch, or executed straight away.
		/// </summary>
		public static void UpdateScore(IOrganizationService orgService, ITracingService tracingService,
			string targetEntity, Guid targetId, DataQualityRuleConfig[] rules = null,
			Entity target = null, Dictionary<string, EntityReference> ownersCache = null,
			IList<OrganizationRequest> batch = null, bool targetIsUnsaved = false)
		{

			if(tracingService != null)
			{
				tracingService.Trace("***UpdateScore*** targetEntity: {0}, targetId: {1}  rules: {2}  target:{3}", targetEntity, targetId, rules?.Length ?? -1, target?.Id.ToString() ?? "null");
			}

			rules = rules ?? DataQualityRuleConfigurationHelper.Get(orgService, targetEntity);
			// Callers may pass rules for several entities, so only the ones for this entity are
			// kept.
			rules = rules.Where(r => r.Entity == targetEntity).ToArray();

			// Rules without a score field affect only the status, not the score
			if(rules.Length == 0 || rules.All(r => r.ScoreField == null))
			{
				return;
			}

			if(tracingService != null)
			{
				tracingService.Trace("Found {0} rules for entity {1}", rules.Length, targetEntity);
			}

			var weightedRules = rules.Where(r => r.PartOfScore).ToArray();
			if(weightedRules.Length == 0)
			{
				if(tracingService != null)
				{
					tracingService.Trace("No rules are part of the score for this entity. Skipping score update.");
				}
				return;
			}

			// The first weighted rule's warning credit is applied to every rule.
			decimal warningCredit = weightedRules[0].WarningCredit;
			decimal earned = 0;
			decimal totalWeight = 0;
			var rulesToCalculate = new List<DataQualityRuleConfig>();

			foreach(var rule in weightedRules)
			{
				// Contains is true even when the value is null. A result cleared on the target is
				// used as null, which counts as fail, and is not recalculated.
				if(target != null && target.Contains(rule.RuleResultField))
				{
					// We already have the result
					var result = target.GetAttributeValue<OptionSetValue>(rule.RuleResultField);
					if(tracingService != null)
					{
						tracingService.Trace("Rule " + rule.Name + " has result value: " + (result == null ? "null" : result.Value.ToString()));
					}
					AddToScore(rule, result == null ? (cow_dataqualityruleresult?)null : (cow_dataqualityruleresult)result.Value, warningCredit, ref earned, ref totalWeight);
				}
				else
				{
					rulesToCalculate.Add(rule);
				}
			}

			if(rulesToCalculate.Count > 0)
			{
				var dataQualityRuleResultCalculator = new DataQualityRuleResultCalculator(orgService);
				// The one owners cache is shared by every calculation in this call and by the
				// caller when it passes one in.
				ownersCache = ownersCache ?? new Dictionary<string, EntityReference>();

				foreach(DataQualityRuleConfig rule in rulesToCalculate)
				{
					// A record being created cannot be read back yet: its owner and fields come from the
					// target, and a flow has written nothing for it, which reads as a pass (FlowRule).
					var calculation = targetIsUnsaved && rule.RuleTypeEnum == DataQualityRuleConfig.RuleTypes.Flow
						? new Data.Models.DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, true)
						: dataQualityRuleResultCalculator.Calculate(rule, targetId, null, null, targetIsUnsaved ? target?.GetAttributeValue<EntityReference>("ownerid") : null,
							ownersCache, targetIsUnsaved ? target : null, null, !targetIsUnsaved);
					if(tracingService != null)
					{
						tracingService.Trace("Calculated result for rule " + rule.Name + " is: " + (calculation == null ? "null" : calculation.Result.ToString()));
					}
					AddToScore(rule, calculation?.Result, warningCredit, ref earned, ref totalWeight);
				}
			}

			if(tracingService != null)
			{
				tracingService.Trace("Weighted score: earned {0} of {1}", earned, totalWeight);
			}

			// This happens when every weighted rule is not applicable. It avoids dividing by zero
			// and leaves the stored score unchanged.
			if(totalWeight <= 0)
			{
				if(tracingService != null)
				{
					tracingService.Trace("Total weight of applicable rules is 0. Skipping score update.");
				}
				return;
			}

			// For example, weight 2 pass, weight 1 warning at credit 0.5 and weight 1 fail earn
			// 2.5 of 4, which is 62.5%. Math.Round rounds half to even, so 62.5 becomes 62.
			decimal? scorePercentage = Math.Round(earned / totalWeight * 100, 0);
			if(tracingService != null)
			{
				tracingService.Trace("Final score percentage is: {0}", scorePercentage);
			}

			string idAttribute = rules[0].PrimaryIdAttribute;
			// The score goes to the first rule that names a score field. Any other score fields
			// are not written.
			string scoreAttribute = rules.Where(r => r.ScoreField != null).Select(r => r.ScoreField).FirstOrDefault();

			if(targetIsUnsaved && target != null)
			{
				// The record doesn't exist yet, so we can't update it;
				// just put the score onto the entity being created.
				if(tracingService != null)
				{
					tracingService.Trace("Record is not saved yet; writing the score onto the target instead of updating it.");
				}
				target[scoreAttribute] = scorePercentage == null ? (int?)null : (int)scorePercentage.Value;
				return;
			}

			Entity updatedEntity = new Entity(targetEntity);
			updatedEntity[idAttribute] = targetId;
			updatedEntity[scoreAttribute] = scorePercentage == null ? (int?)null : (int)scorePercentage.Value;

			UpdateRequest updateRequest = new UpdateRequest
			{
				Target = updatedEntity,
			};
			Common.MakeQuiet(updateRequest); // Prevent next plugins from picking this up

			// Batched requests only take effect once the caller executes the batch.
			if(batch != null)
			{
				batch.Add(updateRequest);
			}
			else
			{
				orgService.Execute(updateRequest);
			}
		}

		/// <summary>
		/// Computes the score from the rule results read straight off the target record
		/// (no retrieval of any kind). Rules without a result count as failed.
		/// </summary>
		public static int? ComputeScore(DataQualityRuleConfig[] rules, Entity target)
		{

			var weightedRules = rules.Where(r => r.PartOfScore).ToArray();
			if(weightedRules.Length == 0)
			{
				return null;
			}

			decimal warningCredit = weightedRules[0].WarningCredit;
			decimal earned = 0;
			decimal totalWeight = 0;

			foreach(var rule in weightedRules)
			{
				var result = target.GetAttributeValue<OptionSetValue>(rule.RuleResultField);
				AddToScore(rule, result == null ? (cow_dataqualityruleresult?)null : (cow_dataqualityruleresult)result.Value, warningCredit, ref earned, ref totalWeight);
			}

			if(totalWeight <= 0)
			{
				return null;
			}

			return (int?)Math.Round(earned / totalWeight * 100, 0);
		}

		/// <summary>
		/// A null result adds the weight but earns nothing, so it scores as a fail.
		/// </summary>
		private static void AddToScore(DataQualityRuleConfig rule, cow_dataqualityruleresult? result, decimal warningCredit, ref decimal earned, ref decimal totalWeight)
		{
			if(result == cow_dataqualityruleresult.NotApplicable)
			{
				return;
			}

			totalWeight += rule.Weight;
			if(result == cow_dataqualityruleresult.Compliant)
			{
				earned += rule.Weight;
			}
			else if(result == cow_dataqualityruleresult.Warning)
			{
				earned += rule.Weight * warningCredit;
			}
		}
	}
}
