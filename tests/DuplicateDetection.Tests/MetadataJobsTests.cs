using Newtonsoft.Json.Linq;
using Xunit;

namespace DuplicateDetection.Tests
{
	public class MetadataJobsTests
	{
		[Fact]
		public void GetEntitiesListsTheOrganisationsTables()
		{
			using var org = TestOrg.New();
			var response = org.Operation("get_entities", "{}");
			Assert.StartsWith("account@@@Account@@@", response);
			Assert.Contains("#contact@@@Contact@@@", response);
		}
	}
}
