/*
 * After a duplicate detection rule is created or updated, adds the DuplicateDetection.js library
 * and its onLoad and onSave handlers to every form of the rule's source table, when the rule asks
 * for form scripts. Execute picks the pre-image on update, or the target itself on create.
 * RegisterFormScripts resolves the table and edits each form's XML in turn through
 * FormScriptRegistration.
 */
using Microsoft.Xrm.Sdk;
using System.ServiceModel;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Data.Models;
using System;
using System.Linq.Expressions;
using DuplicateDetection.Plugins.Helpers.DataQualityRules;
using DuplicateDetection.Plugins.Helpers;

namespace DuplicateDetection.Plugins
{
    public class DuplicateDetectionRulePostCreateOrUpdate : BasePlugin
    {
        public override void Execute(PluginContext pluginContext, Entity target)
        {
            var ddRule = target.ToEntity<cow_duplicatedetectionrule>();
            var preDdRule = ddRule;

            // On update the step must be registered with a pre-image named PreImage, otherwise the
            // indexer throws. The message name is compared case-insensitively.
            if (pluginContext.ExecutionContext != null &&
                pluginContext.ExecutionContext.MessageName.ToLower() == "update")
            {
                preDdRule = pluginContext.ExecutionContext.PreEntityImages["PreImage"].ToEntity<cow_duplicatedetectionrule>();
            }

            // On update the target holds only the columns that were sent, so registration runs
            // only when the save itself sets cow_RegisterFormScripts to true.
            if (ddRule.cow_RegisterFormScripts == true)
            {
                RegisterFormScripts(pluginContext, ddRule, preDdRule);
            }
        }

        /// <summary>
        /// Registers the duplicate detection rule form scripts on the form for DD
        /// </summary>
        /// <param name="pluginContext">The plugin context.</param>
        /// <param name="duplicateDetectionRule">The rule entity.</param>
        /// <param name="preDuplicateDetectionRule">The rule entity as it was before the save.</param>
        private void RegisterFormScripts(PluginContext pluginContext, cow_duplicatedetectionrule duplicateDetectionRule, cow_duplicatedetectionrule preDuplicateDetectionRule)
        {
            // The table name comes from TrueValue, which is given the old value, the new value and
            // the target. The result is cast with as, so a non-string result becomes null.
            var entity = TrueValue(preDuplicateDetectionRule.cow_SourceEntity, duplicateDetectionRule.cow_SourceEntity,
                                     duplicateDetectionRule, () => duplicateDetectionRule.cow_SourceEntity) as string;

            if (duplicateDetectionRule.cow_RegisterFormScripts == true)
            {
                var formScriptRegistration = new FormScriptRegistration(pluginContext.OrganizationServiceAsSystem);
                var forms = formScriptRegistration.GetForms(entity);
                foreach (EntityForm form in forms)
                {
                    var formXml = form.FormXml;

                    formXml = formScriptRegistration.AddLibrary(formXml, "cow_/DuplicateDetection.js"); // Library, this location comes from UniqueName on the Web Resource record

                    // Each call returns new XML, so the library is added before the handlers that
                    // reference it, and each step builds on the previous result.
                    formXml = formScriptRegistration.AddEventHandler(
                        formXml,
                        FormScriptRegistration.EventTypes.OnLoad,
                        "cow_/DuplicateDetection.js",
                        "DuplicateDetection.onLoad", "", true, true); // Event 'onload'

                    formXml = formScriptRegistration.AddEventHandler(
                        formXml,
                        FormScriptRegistration.EventTypes.OnSave,
                        "cow_/DuplicateDetection.js",
                        "DuplicateDetection.onSave", "", true, true); // Event 'onsave'

                    // Comparing against the stored XML skips the update and the publish for forms
                    // the calls left unchanged. The table is published after each changed form,
                    // not once at the end.
                    if (formXml != form.FormXml)
                    {
                        formScriptRegistration.UpdateForm(form.Id, formXml);
                        formScriptRegistration.PublishEntity(entity);
                    }
                }
            }
        }
    }
}
