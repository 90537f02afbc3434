/*
 * Serves as the shared entry point for plugins: the platform's Execute builds a PluginContext from
 * the service provider, looks in the execution context for the request's payload and hands it to
 * one of the typed virtual Execute overloads that a subclass overrides. The input keys are tried
 * in a fixed order (Target, EntityMoniker, RelatedEntities), then the BusinessEntity output.
 * Errors are either flattened into a new InvalidPluginExecutionException or traced and rethrown.
 * The remaining helpers let subclasses work out an attribute's value after an update, read
 * many-to-many pairs and test the message and stage.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.ServiceModel;
using System.Text;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins
{
    public abstract class BasePlugin : IPlugin
    {
        public enum Message { Create, Update, Delete, SetStateDynamicEntity}

        protected string SecureInfo;

        protected string UnsecureInfo;

        /// <summary>
        /// The typed overloads do nothing by default, so a subclass overrides only the payload
        /// shapes it handles and any other shape passes through silently.
        /// </summary>
        public virtual void Execute(PluginContext pluginContext, Entity target)
        {
           
        }

        public virtual void Execute(PluginContext pluginContext, EntityReference target)
        {
           
        }

        public virtual void Execute(PluginContext pluginContext, QueryExpression target)
        {
           
        }

        public virtual void Execute(PluginContext pluginContext, EntityReferenceCollection erefColl)
        {

        }

        protected BasePlugin() { }

        /// <summary>
        /// The unsecure string comes first and the secure one second, which is the reverse of the
        /// field order above.
        /// </summary>
        protected BasePlugin(string unsecureInfo, string secureInfo)
        {
            SecureInfo = secureInfo;
            UnsecureInfo = unsecureInfo;
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            var pluginContext = new PluginContext(serviceProvider);
            try
            {
                // Target is checked first, so a request that carries both Target and
                // RelatedEntities goes to the EntityReference overload and never reaches the
                // collection overload.
                if (pluginContext.ExecutionContext.InputParameters.Contains("Target"))
                {
                    var t = pluginContext.ExecutionContext.InputParameters["Target"];

                    if (t != null)
                    { 
                        // A Target of any other type matches no branch and is ignored.
                        if (t is Entity)
                        {
                            Execute(pluginContext, t as Entity);
                        }
                        else if (t is EntityReference)
                        {
                            Execute(pluginContext, t as EntityReference);
                        }
                        else if (t is QueryExpression)
                        {
                            Execute(pluginContext, t as QueryExpression);
                        }
                    }
                }
                else if (pluginContext.ExecutionContext.InputParameters.Contains("EntityMoniker"))
                {
                    var t = pluginContext.ExecutionContext.InputParameters["EntityMoniker"];
                    if (t != null && t is EntityReference)
                    {
                        Execute(pluginContext, t as EntityReference);
                    }
                }
                else if (pluginContext.ExecutionContext.InputParameters.Contains("RelatedEntities"))
                {
                    // A direct cast is used here, so a value that is not a collection throws an
                    // InvalidCastException, which is traced by the general catch below.
                    var erefColl = (EntityReferenceCollection)pluginContext.ExecutionContext.InputParameters["RelatedEntities"];
                    Execute(pluginContext, erefColl);
                }
                else if (pluginContext.ExecutionContext.OutputParameters.Contains("BusinessEntity"))
                {
                    var t = pluginContext.ExecutionContext.OutputParameters["BusinessEntity"];

                    if (t != null && t is Entity)
                    {
                        Execute(pluginContext, t as Entity);
                    }
                }

            }
            catch (InvalidPluginExecutionException e)
            {
                // The exception chain is collapsed into a single message with one line per level,
                // so the rethrown exception carries only that text.
                var result = new StringBuilder();

                BuildExceptionMessage(result, e);

                throw new InvalidPluginExecutionException(result.ToString());
            }
            catch (Exception e)
            {
                // The bare throw keeps the original stack trace after the error has been traced.
                TracingExceptionMessage(pluginContext.TracingService, e);

                throw;
            }
        }

        /// <summary>
        /// Recurses down InnerException, so an outer "A" wrapping an inner "B" yields "A" and "B"
        /// on separate lines.
        /// </summary>
        protected void BuildExceptionMessage(StringBuilder builder, Exception ex)
        {
            builder.AppendLine(ex.Message);
            if (ex.InnerException != null)
                BuildExceptionMessage(builder, ex.InnerException);
        }

        /// <summary>
        /// Returns the attribute's effective value after the operation: the target value whenever
        /// it is set or there is no pre value. Otherwise an attribute present in the target means
        /// it was cleared, giving null, and an absent one keeps the pre value. Example: pre=5 and
        /// target=null give null if the key is present and 5 if it is not.
        /// </summary>
        protected object TrueValue(object preValue, object targetValue, Entity target, string attributeName)
        {
            if (preValue == null || targetValue != null)
            {
                return targetValue;
            }
            else
            {
                if (target.Attributes.ContainsKey(attributeName.ToLower()))
                {
                    return null;
                }
                else
                {
                    return preValue;
                }
            }
        }

        protected object TrueValue(object preValue, object targetValue, Entity target, Expression<Func<object>> property)
        {
            var attributeName = "";
            try
            {
                // When the member is a value type, the lambda body is wrapped in a conversion
                // node, so this cast throws and the catch unwraps the operand instead.
                attributeName = ((MemberExpression)property.Body).Member.Name;
            }
            catch
            {
                attributeName = ((MemberExpression)((UnaryExpression)property.Body).Operand).Member.Name;
            }
            if (preValue == null || targetValue != null)
            {
                return targetValue;
            }
            else
            {
                // The member name is lowercased before lookup, so it matches the attribute key
                // only when the key is the lowercase form of that name.
                if (target.Attributes.ContainsKey(attributeName.ToLower()))
                {
                    return null;
                }
                else
                {
                    return preValue;
                }
            }
        }

        /// <summary>
        /// Does nothing without a tracing service. Only the first inner exception is examined, and
        /// fault details are written only when that inner exception is an OrganizationServiceFault
        /// fault.
        /// </summary>
        protected void TracingExceptionMessage(ITracingService tracingService, Exception ex)
        {
            if (tracingService != null)
            {
                tracingService.Trace("Plugin terminated with an error.");
                tracingService.Trace(ex.Message, ex);
                if (ex.InnerException != null)
                {
                    tracingService.Trace(ex.InnerException.Message);
                    if (ex.InnerException is FaultException<OrganizationServiceFault>)
                    {
                        var fe = ex.InnerException as FaultException<OrganizationServiceFault>;

                        if (fe != null)
                        {
                            tracingService.Trace("Timestamp: {0}", fe.Detail.Timestamp);
                            tracingService.Trace("Code: {0}", fe.Detail.ErrorCode);
                            tracingService.Trace("Message: {0}", fe.Detail.Message);
                            tracingService.Trace("Trace: {0}", fe.Detail.TraceText);
                            tracingService.Trace("Inner Fault: {0}",
                                null == fe.Detail.InnerFault ? "No Inner Fault" : "Has Inner Fault");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pairs the Target reference with the first related entity. A missing key, a wrong type or
        /// an empty collection throws inside the try and yields null.
        /// </summary>
        public static ManyToManyEntities GetManyToManyEntities(PluginContext pluginContext)
        {
            try
            {
                var manyToManyEntities = new ManyToManyEntities()
                {
                    Entity1Ref = (EntityReference)pluginContext.ExecutionContext.InputParameters["Target"],
                    Entity2Ref = (((EntityReferenceCollection)pluginContext.ExecutionContext.InputParameters
                        ["RelatedEntities"])[0]),
                };

                return manyToManyEntities;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The message name is compared case-insensitively.
        /// </summary>
        protected bool IsCreate(PluginContext pluginContext)
        {
            return pluginContext.ExecutionContext.MessageName.ToLowerInvariant() == "create";
        }

        protected bool IsUpdate(PluginContext pluginContext)
        {
            return pluginContext.ExecutionContext.MessageName.ToLowerInvariant() == "update";
        }

        protected bool IsPreOperation(PluginContext pluginContext)
        {
            // The stage number is compared with the corresponding stage enum value cast to int.
            return pluginContext.ExecutionContext.Stage == (int)Data.SdkMessageProcessingStepStage.Preoperation;
        }

        protected bool IsPostOperation(PluginContext pluginContext)
        {
            return pluginContext.ExecutionContext.Stage == (int)Data.SdkMessageProcessingStepStage.Postoperation;
        }
    }
}
