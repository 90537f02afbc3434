/*
 * Checks the metadata lookups, rule lookups and label and translation operations that the admin
 * screens call, each test against a fresh TestOrg. Most answers are parsed as JSON through Json.
 * Some answer as delimited text and are checked as strings. The unknown table "new_gadget" runs
 * throughout: lookups that describe one table must fault with its name in the message, which
 * Refused captures, while list-style lookups just come back empty.
 */
using System;
using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DuplicateDetection.Tests
{
	/// <summary>The metadata look-ups, labels and translations the admin screens call through cow_ExecDuplicateDetectionOperation.</summary>
	public class MetadataJobsTests
	{
		/// <summary>
		/// Runs the operation as admin and parses its JSON answer; the overload at the end runs it
		/// as a given user.
		/// </summary>
		private static JObject Json(TestOrg org, string operation, string request) => JObject.Parse(org.Operation(operation, request));

		/// <summary>
		/// Picks one member from each item; a null member takes the item itself as a string, for
		/// plain string arrays such as triggering fields.
		/// </summary>
		private static string[] Names(JToken items, string member = "SchemaName") => items.Select(f => member == null ? (string)f : (string)f[member]).ToArray();

		/// <summary>
		/// Expects the operation to throw an OrganizationServiceFault and returns the fault
		/// message, so tests can check the table name appears in it.
		/// </summary>
		private static string Refused(Action call) => Assert.Throws<FaultException<OrganizationServiceFault>>(call).Message;

		[Fact]
		public void GetEntitiesListsTheOrganisationsTables()
		{
			using var org = TestOrg.New();
			var response = org.Operation("get_entities", "{}");
			// Entries are separated by # and their parts by @@@: logical name, display name and
			// three flags. account comes first.
			Assert.StartsWith("account@@@Account@@@false@@@true@@@true#", response);
			Assert.Contains("#contact@@@Contact@@@false@@@true@@@true#", response);
			Assert.Contains("#activityparty@@@Activity Party@@@false@@@false@@@false#", response);
		}

		[Fact]
		public void ColumnLookUpsAnswerFromTheTablesMetadata()
		{
			using var org = TestOrg.New();
			var accountFields = Json(org, "get_fields", "account")["Fields"];
			var name = accountFields.Single(f => (string)f["SchemaName"] == "name");
			Assert.Equal("Account Name", (string)name["Name"]);
			Assert.Equal(100000000, (int)name["Type"]);
			// Type codes are compared as numbers as they stand; lookup and money columns each get
			// their own code.
			Assert.Equal(100000007, (int)accountFields.Single(f => (string)f["SchemaName"] == "primarycontactid")["Type"]);
			Assert.Equal(100000005, (int)accountFields.Single(f => (string)f["SchemaName"] == "revenue")["Type"]);
			// The primary key cannot be used in rules.
			Assert.False((bool)accountFields.Single(f => (string)f["SchemaName"] == "accountid")["SupportedByRules"]);

			var contactText = Names(Json(org, "get_text_fields", "contact")["Fields"]);
			Assert.Contains("fullname", contactText);
			Assert.Contains("description", contactText);
			// Date and lookup columns are left out of the text fields.
			Assert.DoesNotContain("birthdate", contactText);
			Assert.DoesNotContain("parentcustomerid", contactText);

			// The capitalised "Contact" still resolves, and the table's primary id column is
			// reported with it.
			var editable = Json(org, "get_editable_fields", "Contact");
			Assert.Equal("contactid", (string)editable["PrimaryIdField"]);
			var editableNames = Names(editable["Fields"]);
			Assert.Contains("emailaddress1", editableNames);
			Assert.DoesNotContain("address1_addressid", editableNames);
			Assert.DoesNotContain("createdon", editableNames);
			// Fields come back sorted by display name under the current culture.
			Assert.Equal(editable["Fields"].Select(f => (string)f["Name"]).OrderBy(n => n, StringComparer.CurrentCulture), editable["Fields"].Select(f => (string)f["Name"]));

			var localized = Json(org, "get_localized_attribute_names", "{\"entity\":\"contact\",\"attributes\":[\"telephone1\",\"parentcustomerid\",\"nosuchcolumn\"]}")["names"];
			// A column that does not exist comes back under its own name and is not dropped.
			Assert.Equal(new[] { "Business Phone", "Company Name", "nosuchcolumn" }, Names(localized, "name"));

			foreach (var operation in new[] { "get_fields", "get_text_fields", "get_editable_fields" })
				Assert.Contains("new_gadget", Refused(() => org.Operation(operation, "new_gadget")));
			Assert.Contains("new_gadget", Refused(() => org.Operation("get_localized_attribute_names", "{\"entity\":\"new_gadget\",\"attributes\":[\"name\"]}")));
		}

		[Fact]
		public void ViewsStatusesAndRelationshipsOfATable()
		{
			using var org = TestOrg.New();
			// View names each end with ###; an unknown table gives an empty string and no fault.
			Assert.Equal("Active Accounts###Inactive Accounts###", org.Operation("get_views", "account"));
			Assert.Equal("Active Contacts###Inactive Contacts###", org.Operation("get_views", "contact"));
			Assert.Equal("", org.Operation("get_views", "new_gadget"));

			foreach (var table in new[] { "account", "contact" })
			{
				var statuses = Json(org, "get_inactive_statuses", table)["Statuses"];
				// Each table has exactly one inactive pairing, state 1 with status 2.
				Assert.Equal("1/2/Inactive", string.Join(",", statuses.Select(s => $"{s["StateCode"]}/{s["StatusCode"]}/{s["StatusName"]}")));
			}

			// One-to-many relationships where contact is the referenced table, as referencing
			// table.column.
			var contactRelations = Json(org, "get_relationships", "{\"EntitySchemaName\":\"contact\"}")["OneToMany"]
				.Select(r => r["ReferencingEntity"] + "." + r["ReferencingAttribute"]).ToArray();
			Assert.Contains("account.primarycontactid", contactRelations);
			Assert.Contains("lead.parentcontactid", contactRelations);
			Assert.DoesNotContain("account.parentaccountid", contactRelations);
			Assert.Contains("new_gadget", Refused(() => org.Operation("get_relationships", "{\"EntitySchemaName\":\"new_gadget\"}")));
			Assert.Contains("new_gadget", Refused(() => org.Operation("get_inactive_statuses", "new_gadget")));
		}

		[Fact]
		public void RuleLookUpsListTheTablesActiveRulesAndTheirColumns()
		{
			using var org = TestOrg.New();
			// Creates an active rule for the table with one text-compared field row per column.
			Guid Rule(string name, string table, bool listView, params string[] columns)
			{
				var id = org.Admin.Create(new Entity("cow_duplicatedetectionrule")
				{
					["cow_name"] = name, ["cow_sourceentity"] = table, ["cow_targetentity"] = table, ["cow_enableforlistview"] = listView,
					["cow_resultview"] = table == "account" ? "Active Accounts" : "Active Contacts",
					["cow_entityfilter"] = new OptionSetValue(181470000), ["cow_targetfilter"] = new OptionSetValue(181470000),
				});
				foreach (var column in columns)
					org.Admin.Create(new Entity("cow_duplicatedetectionfield")
					{
						["cow_name"] = column, ["cow_sourcefield"] = column, ["cow_targetfield"] = column, ["cow_fieldtype"] = new OptionSetValue(100000000),
						["cow_textcomparison"] = new OptionSetValue(100000000), ["cow_matchgroup"] = 0,
						["cow_duplicatedetectionruleid"] = new EntityReference("cow_duplicatedetectionrule", id),
					});
				return id;
			}
			var byName = Rule("Account by name", "account", true, "name", "address1_city");
			var byPhone = Rule("Account by phone", "account", true, "telephone1");
			Rule("Contact by email", "contact", false, "emailaddress1");

			var listed = Json(org, "get_list_enabled_rules_for_entity", "{\"EntityLogicalName\":\"account\"}")["AvailableRules"];
			// Only account's list-enabled rules are listed, in the order asserted here.
			Assert.Equal(new[] { byName, byPhone }, listed.Select(r => (Guid)r["DuplicateDetectionRuleId"]));
			Assert.Equal(new[] { "Account by name", "Account by phone" }, Names(listed, "Name"));
			// contact's only rule has list view disabled, so nothing is listed.
			Assert.Empty(Json(org, "get_list_enabled_rules_for_entity", "{\"EntityLogicalName\":\"contact\"}")["AvailableRules"]);
			Assert.Empty(Json(org, "get_list_enabled_rules_for_entity", "{\"EntityLogicalName\":\"new_gadget\"}")["AvailableRules"]);

			// The triggering fields are the union of the columns of the table's active rules,
			// sorted because their order is not asserted.
			Assert.Equal(new[] { "address1_city", "name", "telephone1" }, Names(Json(org, "get_triggering_fields", "{\"EntityName\":\"account\"}")["Fields"], null).OrderBy(n => n));
			Assert.Equal(new[] { "emailaddress1" }, Names(Json(org, "get_triggering_fields", "{\"EntityName\":\"contact\"}")["Fields"], null));
			Assert.Empty(Json(org, "get_triggering_fields", "{\"EntityName\":\"new_gadget\"}")["Fields"]);

			// Deactivating byPhone removes it from the rule list and drops its column from the
			// triggering fields.
			org.Admin.Update(new Entity("cow_duplicatedetectionrule", byPhone) { ["statecode"] = new OptionSetValue(1), ["statuscode"] = new OptionSetValue(2) });
			Assert.Equal(new[] { "Account by name" }, Names(Json(org, "get_list_enabled_rules_for_entity", "{\"EntityLogicalName\":\"account\"}")["AvailableRules"], "Name"));
			Assert.DoesNotContain("telephone1", Names(Json(org, "get_triggering_fields", "{\"EntityName\":\"account\"}")["Fields"], null));
		}

		[Fact]
		public void LabelsAreCreatedTranslatedAndReadBack()
		{
			using var org = TestOrg.New();
			// Creating the English labels returns null. Running 1030 twice must not duplicate
			// rows, since its count has to equal the English count.
			Assert.Null(org.Operation("create_labels", "1033"));
			org.Operation("create_labels", "1030");
			org.Operation("create_labels", "1030");
			var labels = org.Admin.RetrieveMultiple(new QueryExpression("cow_label") { ColumnSet = new ColumnSet(true) }).Entities;
			var english = labels.Count(l => l.GetAttributeValue<int>("cow_localeid") == 1033);
			Assert.True(english >= 2);
			Assert.Equal(english, labels.Count(l => l.GetAttributeValue<int>("cow_localeid") == 1030));
			var danishName = labels.Single(l => l.GetAttributeValue<int>("cow_localeid") == 1030 && l.GetAttributeValue<string>("cow_identifier") == "NAME");
			Assert.Equal("MANUAL_MERGE", danishName.GetAttributeValue<string>("cow_area"));
			// A new locale's label starts with the English text.
			Assert.Equal("Name", danishName.GetAttributeValue<string>("cow_label"));

			var list = Json(org, "translation_list", "{}");
			Assert.Equal(english, (int)list["languages"].Single(l => (int)l["locale"] == 1030)["count"]);
			var danish = list["translations"].Where(t => (int)t["locale"] == 1030 && (string)t["area"] == "MANUAL_MERGE").ToDictionary(t => (string)t["identifier"], t => (string)t["id"]);

			// One real label id and one random id; the random one is counted as failed.
			var save = "{\"items\":[{\"id\":\"" + danish["NAME"] + "\",\"text\":\"Navn\"},{\"id\":\"" + Guid.NewGuid() + "\",\"text\":\"x\"}]}";
			// A user with no role is refused with an error that names the Admin role.
			var plainUser = org.NewUser("Plain user");
			Assert.Contains("Admin role", (string)Json(org, "translation_save", save, plainUser)["error"]);
			var saved = Json(org, "translation_save", save);
			Assert.Equal(1, (int)saved["saved"]);
			Assert.Equal(1, (int)saved["failed"]);
			// An empty request saves nothing and does not fail.
			Assert.Equal(0, (int)Json(org, "translation_save", "")["saved"]);

			var area = Json(org, "get_labels_for_area", "{\"area\":\"MANUAL_MERGE\",\"lcid\":1030}")["labels"];
			// The saved Danish text "Navn" is returned for NAME, while CREATED_ON keeps its
			// English text.
			Assert.Equal("CREATED_ON=Created on,NAME=Navn", string.Join(",", area.Select(l => l["identifier"] + "=" + l["text"])));
			// 1053 was never created, and its labels come back with the English texts.
			Assert.Equal("CREATED_ON=Created on,NAME=Name", string.Join(",", Json(org, "get_labels_for_area", "{\"area\":\"MANUAL_MERGE\",\"lcid\":1053}")["labels"].Select(l => l["identifier"] + "=" + l["text"])));
			Assert.Empty(Json(org, "get_labels_for_area", "{\"area\":\"nosuch\",\"lcid\":1030}")["labels"]);
		}

		/// <summary>
		/// Runs the operation as the given user and parses its JSON answer.
		/// </summary>
		private static JObject Json(TestOrg org, string operation, string request, Guid userId) => JObject.Parse(org.Operation(operation, request, userId));
	}
}
