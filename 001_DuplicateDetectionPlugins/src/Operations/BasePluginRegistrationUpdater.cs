/*
 * Brings a plugin type's registered processing steps and their pre-images into line with a desired
 * set. Derived classes resolve message and filter references and the plugin type id, build
 * DesiredStep entries, then call ReconcileSteps. ReconcileSteps matches steps by name, creates,
 * updates or deletes them, and aligns each kept or created step's image. Each lookup opens its own
 * DataContext over the one service given to the constructor.
 */
#region

using DuplicateDetection.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;

#endregion

namespace DuplicateDetection.Plugins.Operations
{
	public abstract class BasePluginRegistrationUpdater
	{
		protected readonly IOrganizationService orgService;

		protected BasePluginRegistrationUpdater(IOrganizationService orgServiceAsSystem)
		{
			if (orgServiceAsSystem == null)
				throw new ArgumentNullException(nameof(orgServiceAsSystem));
			orgService = orgServiceAsSystem;
		}

		/// <summary>
		/// FirstOrDefault on the nullable id yields null when no message has this name, which is
		/// turned into an InvalidPluginExecutionException.
		/// </summary>
		protected EntityReference FindSdkMessage(string name)
		{
			using (var ctx = new DataContext(orgService))
			{
				var id = ctx.SdkMessageSet.Where(sm => sm.Name == name).Select(sm => sm.SdkMessageId).FirstOrDefault();
				if (id == null || id == Guid.Empty)
					throw new InvalidPluginExecutionException("Configuration persistance failed because could not find SDK message named " + name);
				return new EntityReference(SdkMessage.EntityLogicalName, id.Value);
			}
		}

		/// <summary>
		/// The filter must match both the message id and the entity name held in
		/// PrimaryObjectTypeCode; otherwise this throws.
		/// </summary>
		protected EntityReference FindSdkFilter(EntityReference messageRef, string entity)
		{
			using (var ctx = new DataContext(orgService))
			{
				var id =
					ctx.SdkMessageFilterSet.Where(f => f.SdkMessageId.Id == messageRef.Id && f.PrimaryObjectTypeCode == entity).Select(
						f => f.SdkMessageFilterId).FirstOrDefault();
				if (id == null || id == Guid.Empty)
					throw new InvalidPluginExecutionException(string.Format("Configuration persistance failed because could not find SDK filter for message {0} and entity {1}",
						messageRef.Id, entity));
				return new EntityReference(SdkMessageFilter.EntityLogicalName, id.Value);
			}
		}

		/// <summary>
		/// Unlike the Find methods, a missing plugin type returns null rather than throwing, so
		/// callers must check the result.
		/// </summary>
		protected Guid? GetPluginTypeId(string pluginTypeName)
		{
			using (var ctx = new DataContext(orgService))
				return ctx.PluginTypeSet.Where(t => t.Name == pluginTypeName).Select(t => t.PluginTypeId).FirstOrDefault();
		}

		protected void ReconcileSteps(Guid pluginTypeId, IEnumerable<DesiredStep> desired)
		{
			// Name is the match key, so entries without a step or name are dropped; a null or
			// empty desired set causes every existing step of the type to be deleted below.
			var desiredList = (desired ?? Enumerable.Empty<DesiredStep>()).Where(d => d != null && d.Step != null && !string.IsNullOrWhiteSpace(d.Step.Name)).ToList();
			List<SdkMessageProcessingStep> existing;
			// Only the fields compared or used for ids are read; Rank is read but never compared.
			using (var ctx = new DataContext(orgService))
				existing = ctx.SdkMessageProcessingStepSet.Where(s => s.PluginTypeId.Id == pluginTypeId).Select(s => new SdkMessageProcessingStep
				{
					Id = s.Id,
					Name = s.Name,
					Description = s.Description,
					Configuration = s.Configuration,
					FilteringAttributes = s.FilteringAttributes,
					Rank = s.Rank
				}).ToList();

			foreach (var want in desiredList)
			{
				// Case-insensitive: an existing step named "OnCreate" matches a desired
				// "oncreate".
				var match = existing.FirstOrDefault(e => string.Equals(e.Name, want.Step.Name, StringComparison.OrdinalIgnoreCase));
				if (match == null)
				{
					var createdId = orgService.Create(want.Step);
					ReconcilePreImage(createdId, want.PreImageAttributes);
				}
				else
				{
					// Null and empty are treated as equal, so "" versus null causes no update.
					var configDiff = !string.Equals(match.Configuration ?? "", want.Step.Configuration ?? "", StringComparison.Ordinal);
					var attrDiff = !string.Equals(match.FilteringAttributes ?? "", want.Step.FilteringAttributes ?? "", StringComparison.Ordinal);
					var descDiff = !string.Equals(match.Description ?? "", want.Step.Description ?? "", StringComparison.Ordinal);
					if (configDiff || attrDiff || descDiff)
					{
						// Only changed attributes are set, so the update leaves all other step
						// fields untouched.
						var upd = new SdkMessageProcessingStep {Id = match.Id};
						if (configDiff)
							upd.Configuration = want.Step.Configuration;
						if (attrDiff)
							upd.FilteringAttributes = want.Step.FilteringAttributes;
						if (descDiff)
							upd.Description = want.Step.Description;
						orgService.Update(upd);
					}
					// Images are checked even when the step itself did not change.
					ReconcilePreImage(match.Id, want.PreImageAttributes);
				}
			}

			// Runs after creates and updates; any existing step whose name is absent from the
			// filtered desired list is deleted.
			foreach (var surplus in existing)
			{
				var keep = desiredList.Any(w => string.Equals(w.Step.Name, surplus.Name, StringComparison.OrdinalIgnoreCase));
				if (!keep)
					orgService.Delete(SdkMessageProcessingStep.EntityLogicalName, surplus.Id);
			}
		}

		private void ReconcilePreImage(Guid stepId, string[] attributes)
		{
			// Blank names and exact duplicates are removed: ["name","","name","email"] becomes
			// "name,email". All-blank input yields "", which deletes every image below.
			var wanted = attributes == null || attributes.Length == 0
				? null
				: string.Join(",", attributes.Where(a => !string.IsNullOrWhiteSpace(a)).Distinct());

			List<SdkMessageProcessingStepImage> existing;
			using (var ctx = new DataContext(orgService))
				existing = ctx.SdkMessageProcessingStepImageSet.Where(i => i.SdkMessageProcessingStepId.Id == stepId).Select(
					i => new SdkMessageProcessingStepImage
					{
						Id = i.Id,
						Attributes1 = i.Attributes1
					}).ToList();

			if (string.IsNullOrWhiteSpace(wanted))
			{
				foreach (var img in existing)
					orgService.Delete(SdkMessageProcessingStepImage.EntityLogicalName, img.Id);
				return;
			}

			// The match is ordinal and order-sensitive, so an existing "email,name" does not match
			// "name,email" and the image is recreated.
			var correct = existing.FirstOrDefault(i => string.Equals(i.Attributes1 ?? "", wanted, StringComparison.Ordinal));
			if (correct != null)
			{
				// One correct image is kept and any extra images on the step are removed.
				foreach (var img in existing.Where(i => i.Id != correct.Id))
					orgService.Delete(SdkMessageProcessingStepImage.EntityLogicalName, img.Id);
				return;
			}
			foreach (var img in existing)
				orgService.Delete(SdkMessageProcessingStepImage.EntityLogicalName, img.Id);
			// Old images are deleted first, then one image is registered on the Target property
			// under the alias "PreImage".
			orgService.Create(new SdkMessageProcessingStepImage
			{
				EntityAlias = "PreImage",
				Name = "PreImage",
				ImageType = new OptionSetValue(0),
				MessagePropertyName = "Target",
				SdkMessageProcessingStepId = new EntityReference(SdkMessageProcessingStep.EntityLogicalName, stepId),
				Attributes1 = wanted
			});
		}

		protected void RemoveAllSteps(Guid pluginTypeId)
		{
			using (var ctx = new DataContext(orgService))
			{
				// Ids are collected with ToArray before deleting, so no query is enumerated while
				// records are removed.
				var ids = ctx.SdkMessageProcessingStepSet.Where(s => s.PluginTypeId.Id == pluginTypeId).Select(s => s.Id).ToArray();
				foreach (var id in ids)
					orgService.Delete(SdkMessageProcessingStep.EntityLogicalName, id);
			}
		}

		/// <summary>
		/// Pairs a step record with the attribute names its pre-image should carry; null or empty
		/// attributes mean no image.
		/// </summary>
		protected class DesiredStep
		{
			public SdkMessageProcessingStep Step;
			public string[] PreImageAttributes;
		}
	}
}
