/*
 * Checks the licence lifecycle against a new organisation in each test. The first rule creation
 * writes a single trial licence row. Rule creation, merges, duplicate checks and the licence
 * operations then read that row to allow or refuse work. Each test disposes its organisation, so
 * no licence state passes between tests. Refused turns an expected service fault into its detail
 * message so tests can match the wording. SetCreatedOn ages a row by editing the organisation file
 * directly.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DuplicateDetection.Tests
{
	/// <summary>The licence row, the trial that starts by itself and the licence operations, through the pipeline.</summary>
	public class LicenceTests
	{
		[Fact]
		public void FreshOrganisationHasNoLicenceUntilTheFirstRuleStartsTheTrial()
		{
			using var org = TestOrg.New();
			var before = JObject.Parse(org.Operation("licence_status", "{}"));
			Assert.Equal("none", (string)before["state"]);
			Assert.False((bool)before["hasLicence"]);
			Assert.Empty(Licences(org));

			// Creating a rule is the trigger. Afterwards exactly one licence row must exist, named
			// with the organisation id in N format (32 hex digits, no dashes).
			CreateRule(org, "First");

			var licence = Assert.Single(Licences(org));
			Assert.Equal(org.Org.OrganizationId.ToString("N"), licence.GetAttributeValue<string>("cow_name"));
			Assert.Equal(181470000, licence.GetAttributeValue<OptionSetValue>("cow_type").Value); // Trial
			var after = JObject.Parse(org.Operation("licence_status", "{}"));
			Assert.Equal("trial", (string)after["type"]);
			Assert.True((bool)after["boundToThisOrganisation"]);
			// The status is read moments after the row was created. A different rounding of the
			// remaining time would change this expected 29.
			Assert.Equal(29, (int)after["daysRemaining"]);
		}

		[Fact]
		public void TrialRefusesARuleOverTheLimitUntilOneIsDeactivated()
		{
			using var org = TestOrg.New();
			var first = CreateRule(org, "R1");
			CreateRule(org, "R2");
			CreateRule(org, "R3");

			// Three active rules already count against the trial's limit, so a fourth is refused.
			var refusal = Refused(() => CreateRule(org, "R4"));
			Assert.Contains("This is a trial, which allows 3 duplicate detection rules in total, and there are 3 here already.", refusal);

			// Only active rules count.
			org.Admin.Update(new Entity("cow_duplicatedetectionrule", first) { ["statecode"] = new OptionSetValue(1), ["statuscode"] = new OptionSetValue(2) });
			// After R1 is deactivated only two active rules remain, so R4 is accepted. The
			// unfiltered query below still counts all four rows.
			CreateRule(org, "R4");
			Assert.Equal(4, org.Admin.RetrieveMultiple(new QueryExpression("cow_duplicatedetectionrule")).Entities.Count);
		}

		[Fact]
		public void TrialBulkMergeStopsAtTheMergeLimit()
		{
			using var org = TestOrg.New();
			var admin = org.Admin;
			var rule = CreateRule(org, "Accounts");
			var bulk = admin.Create(new Entity("cow_duplicatedetectionbulkoperation") { ["cow_name"] = "Run", ["cow_duplicatedetectionruleid"] = new EntityReference("cow_duplicatedetectionrule", rule) });
			var bulkRef = new EntityReference("cow_duplicatedetectionbulkoperation", bulk);
			// Ten results already marked merged are created before the one open result. The run is
			// expected to stop with the 10-record trial note and leave the open result unmerged.
			for (var i = 0; i < 10; i++)
				admin.Create(new Entity("cow_duplicatedetectionbulkresult") { ["cow_name"] = "Merged " + i, ["cow_id"] = Guid.NewGuid().ToString(), ["cow_typename"] = "account", ["cow_merged"] = true, ["cow_duplicatedetectionbulkoperationid"] = bulkRef });
			var open = admin.Create(new Entity("cow_duplicatedetectionbulkresult") { ["cow_name"] = "Open", ["cow_id"] = Guid.NewGuid().ToString(), ["cow_typename"] = "account", ["cow_duplicatedetectionbulkoperationid"] = bulkRef });

			// Creating this row requests the merge. Its cow_response is read back at once, so the
			// result must be written before Create returns.
			var operation = admin.Create(new Entity("cow_duplicatedetectionoperation")
			{
				["cow_operation"] = "merge_bulk",
				["cow_request"] = "{\"BulkOperationId\":\"" + bulk + "\",\"Order\":\"time_desc\",\"OrderType\":\"createdon\"}",
			});

			var response = JObject.Parse(admin.Retrieve("cow_duplicatedetectionoperation", operation, new ColumnSet("cow_response")).GetAttributeValue<string>("cow_response"));
			Assert.StartsWith("The trial merges 10 records per run", (string)response["StopNote"]);
			Assert.False((bool)response["HasMoreResults"]);
			// NotEqual(true) accepts both false and null, since the open result was created
			// without cow_merged.
			Assert.NotEqual(true, admin.Retrieve("cow_duplicatedetectionbulkresult", open, new ColumnSet("cow_merged")).GetAttributeValue<bool?>("cow_merged"));
		}

		[Fact]
		public void MadeUpCodesSecondRowsAndDeletesAreRefusedAndTheTrialStays()
		{
			using var org = TestOrg.New();
			CreateRule(org, "Start");
			var trial = Assert.Single(Licences(org));
			var trialCode = trial.GetAttributeValue<string>("cow_activatecode");

			var unreadable = JObject.Parse(org.Operation("licence_apply", "{\"code\":\"ABCD-1234-EFGH-5678\"}"));
			Assert.StartsWith("That is not a valid activation code.", (string)unreadable["error"]);
			// This code has the TRIAL- shape but carries a random organisation id. It therefore
			// gets past the readability check and fails on the organisation instead.
			var otherOrganisation = JObject.Parse(org.Operation("licence_apply", "{\"code\":\"TRIAL-" + Guid.NewGuid().ToString("N") + "-20990101000000\"}"));
			Assert.StartsWith("This code was issued for organisation ", (string)otherOrganisation["error"]);
			// The older operation writes the code straight to the row, where the pre-update step refuses it.
			Assert.Contains("The licence already in place is still working", Refused(() => org.Operation("update_license_code", "NOT-A-CODE")));

			// Both the second row and the delete are refused, so the trial row and its code must
			// come through unchanged, as checked below.
			Assert.Contains("A license record already exists.", Refused(() => org.Admin.Create(new Entity("cow_cowialicense"))));
			Assert.Contains("A license can't be deleted.", Refused(() => org.Admin.Delete("cow_cowialicense", trial.Id)));

			var licence = Assert.Single(Licences(org));
			Assert.Equal(trialCode, licence.GetAttributeValue<string>("cow_activatecode"));
			Assert.Equal("trial", (string)JObject.Parse(org.Operation("licence_status", "{}"))["type"]);
		}

		[Fact]
		public void TrialPastItsDaysIsNotUsableAndHasNoGrace()
		{
			using var org = TestOrg.New();
			CreateRule(org, "Start");
			var licence = Assert.Single(Licences(org));
			// The code itself still runs for 30 days; the row's createdon bounds the trial.
			SetCreatedOn(org, licence.Id, DateTime.UtcNow.AddDays(-31));

			// With createdon 31 days back, the trial is over and the refusal names its end date.
			Assert.Contains("The trial ended on ", Refused(() => CreateRule(org, "Late")));
			// Duplicate checks and bulk operations that pass the check are refused too.
			Assert.Contains("The trial ended on ", Refused(() => org.Operation("find_dupes_for_records_and_rule", "{}")));
			var status = JObject.Parse(org.Operation("get_license_status", "{}"));
			Assert.True((bool)status["IsTrial"]);
			Assert.False((bool)status["IsUsable"]);
			Assert.False((bool)status["IsInGrace"]);
			// GraceEndsOn is present but holds JSON null, not absent, so its token type is
			// checked.
			Assert.Equal(JTokenType.Null, status["GraceEndsOn"].Type);
		}

		[Fact]
		public void RowNamingAnotherOrganisationRefusesUntilTheCodeIsAppliedAgain()
		{
			using var org = TestOrg.New();
			CreateRule(org, "Start");
			var licence = Assert.Single(Licences(org));
			org.Admin.Update(new Entity("cow_cowialicense", licence.Id) { ["cow_name"] = Guid.NewGuid().ToString("N") });

			// The row now names another organisation but keeps its own code, so only the
			// organisation check fails.
			Assert.Contains("The licence was issued for another organisation.", Refused(() => CreateRule(org, "Second")));
			var status = JObject.Parse(org.Operation("licence_status", "{}"));
			Assert.Equal("invalid", (string)status["state"]);
			Assert.True((bool)status["codeIsForThisOrganisation"]);
			Assert.Equal("Needs applying again", (string)status["stateLabel"]);

			// Applying the row's own code rewrites cow_name to this organisation. Building the
			// request with JObject escapes the code as JSON.
			var applied = JObject.Parse(org.Operation("licence_apply", new JObject { ["code"] = licence.GetAttributeValue<string>("cow_activatecode") }.ToString()));
			Assert.EndsWith("The licence record now names this environment.", (string)applied["message"]);
			Assert.Equal(org.Org.OrganizationId.ToString("N"), Assert.Single(Licences(org)).GetAttributeValue<string>("cow_name"));
			CreateRule(org, "Second");
		}

		internal static Guid CreateRule(TestOrg org, string name)
			=> org.Admin.Create(new Entity("cow_duplicatedetectionrule") { ["cow_name"] = name });

		private static System.Collections.Generic.List<Entity> Licences(TestOrg org)
			=> org.Admin.RetrieveMultiple(new QueryExpression("cow_cowialicense") { ColumnSet = new ColumnSet(true) }).Entities.ToList();

		/// <summary>
		/// Fails the test unless the action throws a FaultException of OrganizationServiceFault,
		/// and returns the detail message.
		/// </summary>
		internal static string Refused(Action action)
			=> Assert.Throws<FaultException<OrganizationServiceFault>>(action).Detail.Message;

		/// <summary>Moves a row's createdon in the organisation file; the stand-in reloads the changed file on the next call.</summary>
		private static void SetCreatedOn(TestOrg org, Guid id, DateTime createdOn)
		{
			var root = JObject.Parse(File.ReadAllText(org.FilePath));
			// Matches on id.ToString(), the dashed D format. First throws if no record carries
			// that id.
			var row = root["records"].First(r => (string)r["id"] == id.ToString());
			row["attributes"]["createdon"] = new JObject { ["t"] = "date", ["v"] = createdOn.ToString("o") };
			File.WriteAllText(org.FilePath, root.ToString());
		}
	}
}
