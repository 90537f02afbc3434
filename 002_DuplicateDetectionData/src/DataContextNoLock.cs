using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Data
{
	/// <summary>
	/// A DataContext whose queries are sent with NoLock, so reads do not wait on locked rows.
	/// </summary>
	public class DataContextNoLock : DataContext
	{
		public DataContextNoLock(IOrganizationService service) : base(service)
		{
		}

		protected override void OnExecuting(OrganizationRequest request)
		{
			var retrieveMultiple = request as RetrieveMultipleRequest;
			var query = retrieveMultiple?.Query as QueryExpression;
			if (query != null)
			{
				query.NoLock = true;
			}

			base.OnExecuting(request);
		}
	}
}
