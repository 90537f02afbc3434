// Marks this assembly as holding the early-bound entity classes, so that OrganizationServiceContext
// (DataContext) accepts them in CreateQuery.
[assembly: Microsoft.Xrm.Sdk.Client.ProxyTypesAssemblyAttribute()]
