/*
 * Handles a message that runs a duplicate detection operation directly. It reads the Operation and
 * Request inputs, builds an operation record in memory with a new id, runs the pre-create
 * operation logic on that record, and returns the record's cow_Response as the Response output.
 */
using System;
using System.ServiceModel;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins
{
    public class ExecDuplicateDetectionOperationHandler : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            PluginContext pluginContext = new PluginContext(serviceProvider);

            string operation = GetInput(pluginContext, "Operation");

            // Without an Operation the handler returns before setting Response, so the caller gets
            // no output value.
            if (string.IsNullOrWhiteSpace(operation))
                return;

            string request = GetInput(pluginContext, "Request");

            cow_duplicatedetectionoperation DDOperation = new cow_duplicatedetectionoperation()
            {
                cow_duplicatedetectionoperationId = Guid.NewGuid(),
                cow_operation = operation,
                cow_Request = request
            };

            // The flag is set before Execute is called directly on the in-memory record. Whatever
            // cow_Response holds afterwards becomes the Response output.
            new DuplicateDetectionOperationPreCreate() { ForcePreOperationsProcessing = true }.Execute(pluginContext, DDOperation);
            SetOutput(pluginContext, "Response", DDOperation.cow_Response);
        }

        private string GetInput(PluginContext pluginContext, string key)
        {
            if (!pluginContext.ExecutionContext.InputParameters.ContainsKey(key))
                return null;

            // A missing key gives null. A present value is cast to string, which throws if it
            // holds another type.
            return (string)pluginContext.ExecutionContext.InputParameters[key];
        }

        private void SetOutput(PluginContext pluginContext, string key, string value)
        {
            pluginContext.ExecutionContext.OutputParameters[key] = value;
        }
    }
}
