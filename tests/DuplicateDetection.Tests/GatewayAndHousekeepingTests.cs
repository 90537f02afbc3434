/*
 * Drives the custom action cow_McpExecute as users who hold different assistant roles, and checks
 * that each action and operation runs only for its role tier. It also checks the asynchronous
 * housekeeping steps that fire when operation and merge-marker rows are created. Every call goes
 * through Mcp, which runs the action as the chosen user. Refusals are read through the imported
 * Refused helper and matched against the exact denial wording. Each test builds its own TestOrg,
 * so no state is shared between tests.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json.Linq;
using Xunit;
using static DuplicateDetection.Tests.LicenceTests;

namespace DuplicateDetection.Tests
{
	/// <summary>The assistant gateway cow_McpExecute by role tier, and the asynchronous housekeeping steps.</summary>
	public class GatewayAndHousekeepingTests
	{
		private const string Read = "Data Quality App - AI Assistant Read";
		private const string Create = "Data Quality App - AI Assistant Create";
		private const string Delete = "Data Quality App - AI Assistant Delete";
		private const string DqaAdmin = "Data Quality App - Admin";

		/// <summary>
		/// Each optional parameter is set only when it is non-null, so an unused one is absent from
		/// the request rather than null. The request runs as the given user, not the admin, so role
		/// checks see that user's roles. The answer is the string output named Response, which some
		/// callers parse as JSON and others compare directly with "OK" or a Guid.
		/// </summary>
		private static string Mcp(TestOrg org, Guid user, string action, string payload = null, string operation = null, string request = null)
		{
			var call = new OrganizationRequest("cow_McpExecute") { ["Action"] = action };
			if (payload != null) call["Payload"] = payload;
			if (operation != null) call["Operation"] = operation;
			if (request != null) call["Request"] = request;
			return (string)org.As(user).Execute(call).Results["Response"];
		}

		/// <summary>
		/// Tests match this text with Contains, so the gateway's denial wording must keep this
		/// exact prefix for the assertions to hold.
		/// </summary>
		private static string NeedsRole(string role) => "DQA access denied: this action requires the '" + role + "' security role";

		[Fact]
		public void OpRunsEachOperationForItsTierOnly()
		{
			using var org = TestOrg.New();
			var reader = org.NewUser("Reader", Read);
			var creator = org.NewUser("Creator", Create);
			var deleter = org.NewUser("Deleter", Delete);

			// A reader may run licence_status, and "none" is the state reported before any licence
			// row exists.
			Assert.Equal("none", (string)JObject.Parse(Mcp(org, reader, "op", operation: "licence_status", request: "{}"))["state"]);
			Assert.Contains(NeedsRole(Create), Refused(() => Mcp(org, reader, "op", operation: "licence_offline", request: "{\"offline\":true}")));

			// licence_offline is a Create-tier operation: it runs, and answers that no licence row exists yet.
			Assert.StartsWith("There is no licence record yet.", (string)JObject.Parse(Mcp(org, creator, "op", operation: "licence_offline", request: "{\"offline\":true}"))["error"]);
			Assert.Contains(NeedsRole(Delete), Refused(() => Mcp(org, creator, "op", operation: "licence_apply", request: "{\"code\":\"X\"}")));

			// licence_apply is a Delete-tier operation; the Delete role alone does not write the licence row.
			Assert.StartsWith("You do not have permission to change the licence.", (string)JObject.Parse(Mcp(org, deleter, "op", operation: "licence_apply", request: "{\"code\":\"X\"}"))["error"]);
			// Tiers do not nest: a user who holds only the Delete role is still refused a
			// Create-tier operation.
			Assert.Contains(NeedsRole(Create), Refused(() => Mcp(org, deleter, "op", operation: "licence_offline", request: "{\"offline\":true}")));

			// A tier held through a team counts as well.
			var member = org.NewUser("Member");
			var team = org.Admin.Create(new Entity("team") { ["name"] = "Assistants", ["businessunitid"] = new EntityReference("businessunit", org.Org.RootBusinessUnitId) });
			org.Admin.Associate("team", team, new Relationship("teamroles_association"), new EntityReferenceCollection { new EntityReference("role", new Guid("a1075bd1-41a6-f111-b8de-70a8a52ed4ab")) });
			org.Admin.Associate("team", team, new Relationship("teammembership_association"), new EntityReferenceCollection { new EntityReference("systemuser", member) });
			// A usable answer (IsUsable false) rather than a refusal is what proves that the
			// team-held role was accepted.
			Assert.False((bool)JObject.Parse(Mcp(org, member, "op", operation: "get_license_status", request: "{}"))["IsUsable"]);
		}

		[Fact]
		public void DeleteRemovesRuleFieldsForCreateAndRulesForDeleteOnly()
		{
			using var org = TestOrg.New();
			var rule = CreateRule(org, "Accounts");
			var ruleRef = new EntityReference("cow_duplicatedetectionrule", rule);
			var field = org.Admin.Create(new Entity("cow_duplicatedetectionfield") { ["cow_name"] = "Name", ["cow_duplicatedetectionruleid"] = ruleRef });
			var reader = org.NewUser("Reader", Read);
			var creator = org.NewUser("Creator", Create);
			var deleter = org.NewUser("Deleter", Delete);

			// Deleting a rule field accepts either the Create or the Delete role, so the refusal
			// message names both.
			Assert.Contains("requires the '" + Create + "' or '" + Delete + "' security role", Refused(() => Mcp(org, reader, "delete", "cow_duplicatedetectionfield|" + field)));
			Assert.Equal("OK", Mcp(org, creator, "delete", "cow_duplicatedetectionfield|" + field));
			Assert.Contains(NeedsRole(Delete), Refused(() => Mcp(org, creator, "delete", "cow_duplicatedetectionrule|" + rule)));
			// The table name is in mixed case here, so the gateway must match table names without
			// regard to case.
			Assert.Equal("OK", Mcp(org, deleter, "delete", "COW_DuplicateDetectionRule|" + rule));

			// Both tables are empty afterwards, which confirms that the creator's field delete and
			// the deleter's rule delete actually removed the rows.
			Assert.Empty(org.Admin.RetrieveMultiple(new QueryExpression("cow_duplicatedetectionfield")).Entities);
			Assert.Empty(org.Admin.RetrieveMultiple(new QueryExpression("cow_duplicatedetectionrule")).Entities);
		}

		[Fact]
		public void UpdateDeactivatesRulesForCreateAndMarksMergedForDeleteOnly()
		{
			using var org = TestOrg.New();
			var rule = CreateRule(org, "Accounts");
			var result = org.Admin.Create(new Entity("cow_duplicatedetectionbulkresult") { ["cow_name"] = "Result" });
			var reader = org.NewUser("Reader", Read);
			var creator = org.NewUser("Creator", Create);
			var deleter = org.NewUser("Deleter", Delete);

			Assert.Contains(NeedsRole(Create), Refused(() => Mcp(org, reader, "update", "cow_duplicatedetectionrule|" + rule + "|deactivate")));
			Assert.Equal("OK", Mcp(org, creator, "update", "cow_duplicatedetectionrule|" + rule + "|deactivate"));
			// The deactivate verb leaves the rule with statecode 1.
			Assert.Equal(1, org.Admin.Retrieve("cow_duplicatedetectionrule", rule, new ColumnSet("statecode")).GetAttributeValue<OptionSetValue>("statecode").Value);

			Assert.Contains(NeedsRole(Delete), Refused(() => Mcp(org, creator, "update", "cow_duplicatedetectionbulkresult|" + result + "|mark_merged")));
			Assert.Equal("OK", Mcp(org, deleter, "update", "cow_duplicatedetectionbulkresult|" + result + "|mark_merged"));
			// mark_merged is a Delete-tier update that sets cow_merged to true on the bulk result
			// row.
			Assert.True(org.Admin.Retrieve("cow_duplicatedetectionbulkresult", result, new ColumnSet("cow_merged")).GetAttributeValue<bool>("cow_merged"));
		}

		[Fact]
		public void JobCreatesDetectionJobsForCreateAndMergeJobsForDeleteOnly()
		{
			using var org = TestOrg.New();
			// The job still passes BackgroundOperationPreCreate, which wants a DQA administrator.
			var reader = org.NewUser("Reader", Read, DqaAdmin);
			var creator = org.NewUser("Creator", Create, DqaAdmin);
			var deleter = org.NewUser("Deleter", Delete, DqaAdmin);
			// The 12 fields are joined with ###. The assertions below show that field 1 becomes
			// cow_type, field 2 cow_name, field 3 cow_scheduledon (read as UTC) and the last field
			// cow_parameters.
			string Payload(int type, string name) => string.Join("###", type, name, "2030-01-02T03:04:05", "0", "1", "", "", "", "", "", "", "{}");

			// 181470000 and 181470001 are the detection and merge job types, so detection needs
			// Create and merge needs Delete.
			Assert.Contains(NeedsRole(Create), Refused(() => Mcp(org, reader, "job", Payload(181470000, "Detect"))));
			var detection = Guid.Parse(Mcp(org, creator, "job", Payload(181470000, "Detect")));
			Assert.Contains(NeedsRole(Delete), Refused(() => Mcp(org, creator, "job", Payload(181470001, "Merge"))));
			var merge = Guid.Parse(Mcp(org, deleter, "job", Payload(181470001, "Merge")));

			var job = org.Admin.Retrieve("cow_backgroundoperation", detection, new ColumnSet("cow_name", "cow_type", "cow_scheduledon", "cow_parameters", "ownerid"));
			Assert.Equal("Detect", job.GetAttributeValue<string>("cow_name"));
			Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc), job.GetAttributeValue<DateTime>("cow_scheduledon"));
			Assert.Equal("{}", job.GetAttributeValue<string>("cow_parameters"));
			// The job is owned by the calling user, not by the admin, so the gateway creates it in
			// the caller's context.
			Assert.Equal(creator, job.GetAttributeValue<EntityReference>("ownerid").Id);
			Assert.Equal(181470001, org.Admin.Retrieve("cow_backgroundoperation", merge, new ColumnSet("cow_type")).GetAttributeValue<OptionSetValue>("cow_type").Value);
		}

		[Fact]
		public void EveryActionIsRefusedToAUserWithoutAnAssistantRole()
		{
			using var org = TestOrg.New();
			var admin = org.NewUser("Admin only", DqaAdmin);
			// The job payload joins 12 null strings into eleven ### separators with empty fields
			// between them. Inserting the type at position 0 fills only the first field. Each
			// action is refused before its payload is examined, with the no-role message.
			foreach (var (action, payload) in new[] { ("op", null), ("delete", "cow_duplicatedetectionrule|" + Guid.NewGuid()), ("update", "cow_duplicatedetectionrule|" + Guid.NewGuid() + "|activate"), ("job", string.Join("###", new string[12]).Insert(0, "181470000")) })
				Assert.Contains("and the user has none", Refused(() => Mcp(org, admin, action, payload, action == "op" ? "licence_status" : null)));
		}

		[Fact]
		public void OperationHousekeepingDeletesRowsOlderThanADay()
		{
			using var org = TestOrg.New();
			// overriddencreatedon backdates the row by ageHours. When housekeeping is false,
			// CustomAsync bypass skips the custom asynchronous logic, so creating that row does
			// not start the cleanup.
			Guid OperationRow(double ageHours, bool housekeeping)
			{
				var create = new CreateRequest { Target = new Entity("cow_duplicatedetectionoperation") { ["overriddencreatedon"] = DateTime.UtcNow.AddHours(-ageHours) } };
				if (!housekeeping) create["BypassBusinessLogicExecution"] = "CustomAsync";
				return ((CreateResponse)org.Admin.Execute(create)).id;
			}
			var old = OperationRow(25, false);
			var recent = OperationRow(23, false);
			// Both backdated rows still exist at this point, which shows that their creation
			// started no housekeeping.
			Assert.Equal(2, org.Admin.RetrieveMultiple(new QueryExpression("cow_duplicatedetectionoperation")).Entities.Count);

			// Only this creation runs the housekeeping step. It removes the 25-hour-old row but
			// keeps the 23-hour-old row and itself, so the cutoff lies between 23 and 25 hours.
			var latest = OperationRow(0, true);
			org.WaitForAsync();

			var left = org.Admin.RetrieveMultiple(new QueryExpression("cow_duplicatedetectionoperation")).Entities;
			// Both sequences are sorted by Guid so that the comparison does not depend on the
			// order the query returns.
			Assert.Equal(new[] { recent, latest }.OrderBy(g => g), left.Select(e => e.Id).OrderBy(g => g));
			Assert.DoesNotContain(left, e => e.Id == old);
		}

		[Fact]
		public void MergeMarkerIsRemovedAfterItsWait()
		{
			using var org = TestOrg.New();
			// The asynchronous step waits 30 seconds by design, then deletes the marker (one such wait in the tests).
			var marker = org.Admin.Create(new Entity("cow_duplicatedetectionmerge") { ["cow_idandtype"] = Guid.NewGuid() + "account" });
			// Creating the marker starts the asynchronous step, and WaitForAsync blocks until that
			// step has deleted it.
			org.WaitForAsync();
			Assert.Empty(org.Admin.RetrieveMultiple(new QueryExpression("cow_duplicatedetectionmerge")).Entities);
			Assert.NotEqual(Guid.Empty, marker);
		}
	}
}
