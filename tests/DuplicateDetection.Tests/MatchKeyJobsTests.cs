/*
 * Tests match keys from start to finish: defining a key on a table column, the columns and filler
 * steps that creating, upgrading or deleting a key produces, and the keys written as records are
 * saved. It also covers the fill, count, list and upgrade operations, called through org.Operation
 * with JSON in and out. Most tests get their own organisation from TestOrg.New; the nested
 * KeyRules tests share one KeyedOrg fixture, which holds a key of each kind, and create a new
 * record for every case. NewKey writes a cow_phoneticmatchfield row, and Key, ColumnExists and
 * FillerSteps read back what it caused. The synonym tests check how cow_matchsynonym rows are
 * normalised and refused, and how they flag the keys they affect for a refill.
 */
using System;
using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DuplicateDetection.Tests
{
	/// <summary>Match keys (cow_phoneticmatchfield), their fill and list operations, and match synonyms.</summary>
	public class MatchKeyJobsTests
	{
		/// <summary>
		/// Option values of cow_keytype; the value 181470010 appears unnamed in two places below as
		/// a further key type.
		/// </summary>
		private const int SoundsLike = 181470000, Phone = 181470011, Email = 181470012, CompanyName = 181470014, GivenName = 181470016;
		/// <summary>
		/// Option value of cow_language given to every key that NewKey creates.
		/// </summary>
		private const int English = 181470000;

		/// <summary>
		/// The same string is used as the row's name and as its key column; region and options are
		/// passed through as given, null included.
		/// </summary>
		private static Guid NewKey(TestOrg org, string entity, string field, string keyColumn, int keyType, string region = null, string options = null)
		{
			return org.Admin.Create(new Entity("cow_phoneticmatchfield")
			{
				["cow_name"] = keyColumn,
				["cow_entityschemaname"] = entity,
				["cow_entitydisplayname"] = entity,
				["cow_fieldschemaname"] = field,
				["cow_fielddisplayname"] = field,
				["cow_phoneticfieldschemaname"] = keyColumn,
				["cow_phoneticfielddisplayname"] = keyColumn + " key",
				["cow_language"] = new OptionSetValue(English),
				["cow_keytype"] = new OptionSetValue(keyType),
				["cow_keyregion"] = region,
				["cow_keyoptions"] = options,
			});
		}

		private static Guid NewContact(TestOrg org, string lastName) =>
			org.Admin.Create(new Entity("contact") { ["lastname"] = lastName });

		/// <summary>
		/// Reads one string column of one row; null means the column is empty on that row.
		/// </summary>
		private static string Key(TestOrg org, string entity, Guid id, string column) =>
			org.Admin.Retrieve(entity, id, new ColumnSet(column)).GetAttributeValue<string>(column);

		/// <summary>
		/// Decides whether a column exists by asking the platform for its metadata.
		/// </summary>
		private static bool ColumnExists(TestOrg org, string entity, string column)
		{
			try
			{
				org.Admin.Execute(new RetrieveAttributeRequest { EntityLogicalName = entity, LogicalName = column });
				return true;
			}
			catch (FaultException<OrganizationServiceFault>)
			{
				// Any service fault counts as absent, so a fault raised for another reason also
				// reads as false.
				return false;
			}
		}

		/// <summary>
		/// Names of the registered filler steps, sorted so that a test can compare them with an
		/// ordered array.
		/// </summary>
		private static string[] FillerSteps(TestOrg org)
		{
			var query = new QueryExpression("sdkmessageprocessingstep") { ColumnSet = new ColumnSet("name") };
			query.Criteria.AddCondition("name", ConditionOperator.Like, "%PhoneticFieldFiller%");
			return org.Admin.RetrieveMultiple(query).Entities.Select(e => e.GetAttributeValue<string>("name")).OrderBy(n => n).ToArray();
		}

		/// <summary>
		/// Writes both flags at once; because refillAll defaults to false, SetFlags(org, id, false)
		/// clears the pending flag and the refill mark together.
		/// </summary>
		private static void SetFlags(TestOrg org, Guid keyId, bool pending, bool refillAll = false) =>
			org.Admin.Update(new Entity("cow_phoneticmatchfield", keyId) { ["cow_existingdataupdaterequired"] = pending, ["cow_refillall"] = refillAll });

		[Fact]
		public void CreatingAMatchKeyAddsItsColumnsRegistersTheFillerAndKeysFollowSaves()
		{
			using var org = TestOrg.New();
			var smith = NewContact(org, "Smith");
			// The column name is given in mixed case so that its lowercasing shows below.
			var keyId = NewKey(org, "contact", "lastname", "new_LastNameKey", SoundsLike);

			var key = org.Admin.Retrieve("cow_phoneticmatchfield", keyId, new ColumnSet(true));
			// The key column is stored in lowercase, the alternate column is the key column's name
			// plus _alt, the table's primary id is filled in, and the key is flagged as needing a
			// fill of existing rows.
			Assert.Equal("new_lastnamekey", key.GetAttributeValue<string>("cow_phoneticfieldschemaname"));
			Assert.Equal("new_lastnamekey_alt", key.GetAttributeValue<string>("cow_alternatefieldschemaname"));
			Assert.Equal("contactid", key.GetAttributeValue<string>("cow_primaryidattribute"));
			Assert.True(key.GetAttributeValue<bool>("cow_existingdataupdaterequired"));
			Assert.True(ColumnExists(org, "contact", "new_lastnamekey"));
			Assert.True(ColumnExists(org, "contact", "new_lastnamekey_alt"));
			// Creating the key registers exactly two filler steps, one before create and one
			// before update of contact.
			Assert.Equal(new[] { "DuplicateDetection.Plugins.PhoneticFieldFiller: Pre-Create of contact", "DuplicateDetection.Plugins.PhoneticFieldFiller: Pre-Update of contact" }, FillerSteps(org));

			// The existing row is only keyed once it is saved again; a new row is keyed on create.
			Assert.Null(Key(org, "contact", smith, "new_lastnamekey"));
			// Saving the same last name again is enough for the update step to write the key.
			org.Admin.Update(new Entity("contact", smith) { ["lastname"] = "Smith" });
			var smyth = NewContact(org, "Smyth");
			Assert.Equal("SMT", Key(org, "contact", smith, "new_lastnamekey"));
			// The two names sound alike and share SMT; on the new row the alternate column holds
			// the same value.
			Assert.Equal("SMT", Key(org, "contact", smyth, "new_lastnamekey"));
			Assert.Equal("SMT", Key(org, "contact", smyth, "new_lastnamekey_alt"));

			// A changed name changes the key; a cleared name clears both columns.
			org.Admin.Update(new Entity("contact", smith) { ["lastname"] = "Jones" });
			Assert.Equal("JNS", Key(org, "contact", smith, "new_lastnamekey"));
			org.Admin.Update(new Entity("contact", smith) { ["lastname"] = null });
			Assert.Null(Key(org, "contact", smith, "new_lastnamekey"));
			Assert.Null(Key(org, "contact", smith, "new_lastnamekey_alt"));
		}

		[Fact]
		public void ASecondKeyOfTheSameTypeOnOneColumnIsRefusedAndCreatesNoColumns()
		{
			using var org = TestOrg.New();
			NewKey(org, "contact", "emailaddress1", "new_emailkey", Email);
			// Same table, column and key type under another column name is refused, and the
			// refusal comes before either new column is created.
			var fault = Assert.Throws<FaultException<OrganizationServiceFault>>(() => NewKey(org, "contact", "emailaddress1", "new_emailkey2", Email));
			Assert.Contains("already exists", fault.Message);
			Assert.False(ColumnExists(org, "contact", "new_emailkey2"));
			Assert.False(ColumnExists(org, "contact", "new_emailkey2_alt"));
			// Only the first definition row exists.
			Assert.Single(org.Admin.RetrieveMultiple(new QueryExpression("cow_phoneticmatchfield")).Entities);

			// Another key type on the same column is a different key.
			NewKey(org, "contact", "emailaddress1", "new_emailtext", 181470010);
			// The column is created, so the duplicate check takes the key type into account.
			Assert.True(ColumnExists(org, "contact", "new_emailtext"));
		}

		[Fact]
		public void DeletingAMatchKeyIsRefusedWhileARuleMatchesOnItThenRemovesItsColumns()
		{
			using var org = TestOrg.New();
			var keyId = NewKey(org, "contact", "lastname", "new_lastnamekey", SoundsLike);
			var ruleId = org.Admin.Create(new Entity("cow_duplicatedetectionrule") { ["cow_name"] = "Contacts by sound", ["cow_sourceentity"] = "contact", ["cow_targetentity"] = "contact" });
			// The rule field matches only on the alternate column, yet the delete is still
			// refused, so both of the key's columns count as in use.
			var fieldId = org.Admin.Create(new Entity("cow_duplicatedetectionfield")
			{
				["cow_name"] = "last name",
				["cow_duplicatedetectionruleid"] = new EntityReference("cow_duplicatedetectionrule", ruleId),
				["cow_sourcefield"] = "new_lastnamekey_alt",
				["cow_targetfield"] = "new_lastnamekey_alt",
			});

			var fault = Assert.Throws<FaultException<OrganizationServiceFault>>(() => org.Admin.Delete("cow_phoneticmatchfield", keyId));
			// The refusal names the blocking rule in quotes.
			Assert.Contains("\"Contacts by sound\"", fault.Message);
			Assert.True(ColumnExists(org, "contact", "new_lastnamekey"));

			// Removing the field frees the key; deleting the key then drops both columns and both
			// filler steps.
			org.Admin.Delete("cow_duplicatedetectionfield", fieldId);
			org.Admin.Delete("cow_phoneticmatchfield", keyId);
			Assert.False(ColumnExists(org, "contact", "new_lastnamekey"));
			Assert.False(ColumnExists(org, "contact", "new_lastnamekey_alt"));
			Assert.Empty(FillerSteps(org));
			// A contact save still succeeds once the columns and steps are gone.
			NewContact(org, "Smith");
		}

		[Fact]
		public void FillCountsOutstandingRowsAndFillsThemInBatches()
		{
			using var org = TestOrg.New();
			// Five named contacts, including two pairs that are expected to sound alike.
			var ids = new[] { "Smith", "Smyth", "Jones", "Catherine", "Kathryn" }.Select(n => NewContact(org, n)).ToArray();
			// A contact with no last name, which the count leaves out: 5 are counted, not 6.
			NewContact(org, null);
			// The key is created after the contacts, so none of them has a key yet.
			NewKey(org, "contact", "lastname", "new_lastnamekey", SoundsLike);
			// The count names the table, the id, the value and both key columns; the fill names
			// only the table and the key column and handles at most 3 rows.
			const string count = "{\"entity\":\"contact\",\"idField\":\"contactid\",\"field\":\"lastname\",\"phoneticField\":\"new_lastnamekey\",\"alternateField\":\"new_lastnamekey_alt\"}";
			const string fill = "{\"entity\":\"contact\",\"phoneticField\":\"new_lastnamekey\",\"take\":3}";

			// Trace: 5 outstanding; a fill of 3 updates 3 and leaves 2; the next fill updates
			// those 2; a third fill scans nothing, and the count reaches 0.
			Assert.Equal(5, (int)JObject.Parse(org.Operation("phonetic_fill_get_total_count", count))["count"]);
			var first = JObject.Parse(org.Operation("phonetic_fill_perform_update", fill));
			Assert.Equal(3, (int)first["updated_count"]);
			Assert.Equal(2, (int)JObject.Parse(org.Operation("phonetic_fill_get_total_count", count))["count"]);
			Assert.Equal(2, (int)JObject.Parse(org.Operation("phonetic_fill_perform_update", fill))["updated_count"]);
			Assert.Equal(0, (int)JObject.Parse(org.Operation("phonetic_fill_perform_update", fill))["scanned"]);
			Assert.Equal(0, (int)JObject.Parse(org.Operation("phonetic_fill_get_total_count", count))["count"]);

			var keys = ids.Select(id => Key(org, "contact", id, "new_lastnamekey")).ToArray();
			// The two sound-alike pairs share their keys, and the first name differs from the
			// third.
			Assert.Equal(keys[0], keys[1]);
			Assert.Equal(keys[3], keys[4]);
			Assert.NotEqual(keys[0], keys[2]);
			// Adding refillAll to the count request counts every named row again, keyed or not,
			// which gives 5.
			Assert.Equal(5, (int)JObject.Parse(org.Operation("phonetic_fill_get_total_count", count.Replace("}", ",\"refillAll\":true}")))["count"]);

			// Rows that get no key stay outstanding; a client threading lastId still reaches the rows after them.
			NewContact(org, "123");
			// Together with the row created on the line before, these are two last names made only
			// of digits that get no key; the third row's keys are cleared after its create, so it
			// is outstanding as well.
			NewContact(org, "456");
			var brown = NewContact(org, "Brown");
			org.Admin.Update(new Entity("contact", brown) { ["new_lastnamekey"] = null, ["new_lastnamekey_alt"] = null });
			// Each call sends the previous page's lastId as afterId, written as compact JSON so
			// that a string id keeps its quotes; the first call sends null.
			JObject page = null;
			// At most four calls; replacing "3}" turns "take":3} into "take":2,"afterId":…}, and
			// the loop stops as soon as a page scans nothing.
			for (var call = 0; call < 4 && (int?)page?["scanned"] != 0; call++)
				page = JObject.Parse(org.Operation("phonetic_fill_perform_update", fill.Replace("3}", "2,\"afterId\":" + (page?["lastId"].ToString(Newtonsoft.Json.Formatting.None) ?? "null") + "}")));
			// The loop ended on an empty page rather than by running out of calls, and the last
			// row was keyed on the way.
			Assert.Equal(0, (int)page["scanned"]);
			Assert.Equal("BRN", Key(org, "contact", brown, "new_lastnamekey"));
		}

		[Fact]
		public void FillIsRefusedWithoutABulkRoleAndForAColumnThatIsNoMatchKey()
		{
			using var org = TestOrg.New();
			NewKey(org, "contact", "lastname", "new_lastnamekey", SoundsLike);
			var user = org.NewUser("Basic", "Data Quality App - Basic");
			// One user with the basic app role and one with the bulk operations role.
			var operator_ = org.NewUser("Operator", "Data Quality App - Bulk Operations");
			const string fill = "{\"entity\":\"contact\",\"phoneticField\":\"new_lastnamekey\",\"take\":10}";

			// The basic user is refused with a message that names the roles allowed to fill.
			var fault = Assert.Throws<FaultException<OrganizationServiceFault>>(() => org.Operation("phonetic_fill_perform_update", fill, user));
			Assert.Contains("Filling match keys needs the Data Quality App - Admin or", fault.Message);
			// lastname is a real column but not a key column, so even the call without a user
			// argument is refused.
			fault = Assert.Throws<FaultException<OrganizationServiceFault>>(() =>
				org.Operation("phonetic_fill_perform_update", "{\"entity\":\"contact\",\"phoneticField\":\"lastname\",\"take\":10}"));
			Assert.Contains("is not a configured match key", fault.Message);
			// The bulk operations user may fill; no contacts exist, so 0 rows are updated.
			Assert.Equal(0, (int)JObject.Parse(org.Operation("phonetic_fill_perform_update", fill, operator_))["updated_count"]);
		}

		[Fact]
		public void FieldListReportsTheFillStateAndAuditsStaleAndMissingKeys()
		{
			using var org = TestOrg.New();
			var smith = NewContact(org, "Smith");
			var keyId = NewKey(org, "contact", "lastname", "new_lastnamekey", SoundsLike);
			// Returns the only entry of the field list, which must hold exactly one key.
			JObject Item() => (JObject)JObject.Parse(org.Operation("phonetic_field_list", "{}"))["fields"].Single();

			// A new key is flagged for filling, so it is listed as needsFilling.
			Assert.Equal("needsFilling", (string)Item()["fill"]);
			// A changed definition asks for every key to be rewritten and re-registers the filler.
			SetFlags(org, keyId, false);
			org.Admin.Update(new Entity("cow_phoneticmatchfield", keyId) { ["cow_language"] = new OptionSetValue(181470001) });
			// After the definition change the key is listed as outOfDate, not needsFilling.
			Assert.Equal("outOfDate", (string)Item()["fill"]);
			// Cleared again so that the audit below starts from a filled key.
			SetFlags(org, keyId, false);

			// Resaving through the plug-ins, and creating the next contact, gives both rows a
			// current key.
			org.Admin.Update(new Entity("contact", smith) { ["lastname"] = "Smith" });
			NewContact(org, "Jakob");
			// Written past the plug-ins, as an import would: one stale key and one row without a key.
			org.Admin.Execute(new UpdateRequest { Target = new Entity("contact", smith) { ["lastname"] = "Brown" }, ["BypassCustomPluginExecution"] = true });
			org.Admin.Execute(new CreateRequest { Target = new Entity("contact") { ["lastname"] = "Green" }, ["BypassCustomPluginExecution"] = true });

			var item = Item();
			// The flags say filled, while the audit still finds one stale key and one row without
			// a key, reported as two issues in that order.
			Assert.Equal("filled", (string)item["fill"]);
			Assert.Equal(2, (int)item["sampled"]);
			Assert.Equal(1, (int)item["stale"]);
			Assert.Equal(1, (int)item["missing"]);
			Assert.Equal(new[] { "Keys out of date", "Records without a key" }, item["issues"].Select(i => (string)i["problem"]).ToArray());
		}

		[Fact]
		public void UpgradeGivesAnOldKeyItsAlternateColumnAndTurnsAuditingOff()
		{
			using var org = TestOrg.New();
			var keyId = NewKey(org, "contact", "lastname", "new_lastnamekey", SoundsLike);
			// This key keeps its alternate column and is counted as alreadyComplete by the
			// upgrade.
			NewKey(org, "contact", "emailaddress1", "new_emailkey", Email);
			// The shape of a key made before alternates existed, with auditing on.
			org.Admin.Execute(new DeleteAttributeRequest { EntityLogicalName = "contact", LogicalName = "new_lastnamekey_alt" });
			org.Admin.Update(new Entity("cow_phoneticmatchfield", keyId) { ["cow_alternatefieldschemaname"] = null, ["cow_existingdataupdaterequired"] = false });
			var column = ((RetrieveAttributeResponse)org.Admin.Execute(new RetrieveAttributeRequest { EntityLogicalName = "contact", LogicalName = "new_lastnamekey" })).AttributeMetadata;
			// Auditing is switched on for the key column through its metadata.
			column.IsAuditEnabled = new BooleanManagedProperty(true);
			org.Admin.Execute(new UpdateAttributeRequest { EntityName = "contact", Attribute = column });

			// One key upgraded, one already complete, auditing turned off on one column, and no
			// failures.
			var response = JObject.Parse(org.Operation("phonetic_upgrade_alternate_columns", "{}"));
			Assert.Equal(1, (int)response["upgraded"]);
			Assert.Equal(1, (int)response["alreadyComplete"]);
			Assert.Equal(1, (int)response["auditingDisabled"]);
			Assert.Empty(response["failures"]);
			Assert.True(ColumnExists(org, "contact", "new_lastnamekey_alt"));
			var key = org.Admin.Retrieve("cow_phoneticmatchfield", keyId, new ColumnSet(true));
			Assert.Equal("new_lastnamekey_alt", key.GetAttributeValue<string>("cow_alternatefieldschemaname"));
			// The upgrade flags the key for a fill, because the new alternate column starts out
			// empty.
			Assert.True(key.GetAttributeValue<bool>("cow_existingdataupdaterequired"));
			// A second run finds nothing left to upgrade.
			Assert.Equal(0, (int)JObject.Parse(org.Operation("phonetic_upgrade_alternate_columns", "{}"))["upgraded"]);

			var bulkOperator = org.NewUser("Operator", "Data Quality App - Bulk Operations");
			// The bulk operations role is enough to fill keys but not to run the upgrade.
			var fault = Assert.Throws<FaultException<OrganizationServiceFault>>(() => org.Operation("phonetic_upgrade_alternate_columns", "{}", bulkOperator));
			Assert.Contains("needs the Data Quality App - Admin role", fault.Message);
		}

		[Fact]
		public void BuiltInSynonymsListTheStaticTables()
		{
			using var org = TestOrg.New();
			// The built-in tables need no data in the organisation; each assertion checks one
			// known entry.
			var response = JObject.Parse(org.Operation("match_synonym_builtins", "{}"));
			Assert.Null((string)response["error"]);
			Assert.Contains(response["abbreviations"], a => (string)a["from"] == "LTD" && (string)a["to"] == "LIMITED");
			Assert.Contains(response["givenNames"], g => (string)g["from"] == "BILL" && (string)g["to"] == "WILLIAM");
			Assert.Contains(response["legalForms"], f => (string)f["region"] == "GB");
			Assert.Contains("THE (at the start)", response["droppedWords"].Select(w => (string)w));
		}

		[Fact]
		public void SynonymsAreNormalisedValidatedAndMarkTheKeysTheyAffectForARefill()
		{
			using var org = TestOrg.New();
			// Company name key with the GB region and legal forms stripped; the given name and
			// phone keys serve as controls.
			var company = NewKey(org, "account", "name", "new_namekey", CompanyName, "GB", "{\"stripLegalForm\":true}");
			var given = NewKey(org, "contact", "firstname", "new_firstkey", GivenName);
			var phone = NewKey(org, "contact", "telephone1", "new_phonekey", Phone, "GB");
			// All three keys' flags are cleared, so any mark seen later comes from the synonym
			// changes.
			foreach (var k in new[] { company, given, phone }) SetFlags(org, k, false);
			var account = org.Admin.Create(new Entity("account") { ["name"] = "Contoso Group" });
			// Before any synonym exists, GROUP stays part of the key.
			Assert.Equal("CONTOSO GROUP", Key(org, "account", account, "new_namekey"));
			// A null cow_refillall counts as not marked.
			bool Marked(Guid k) => org.Admin.Retrieve("cow_phoneticmatchfield", k, new ColumnSet("cow_refillall")).GetAttributeValue<bool?>("cow_refillall") == true;

			// The stored word is trimmed and uppercased, and the row's name is built from it.
			var ignore = org.Admin.Create(new Entity("cow_matchsynonym") { ["cow_kind"] = new OptionSetValue(181470003), ["cow_from"] = " group " });
			var row = org.Admin.Retrieve("cow_matchsynonym", ignore, new ColumnSet(true));
			Assert.Equal("GROUP", row.GetAttributeValue<string>("cow_from"));
			Assert.Equal("GROUP (ignored)", row.GetAttributeValue<string>("cow_name"));
			// Only the company name key is marked; the given name and phone keys are left alone.
			Assert.True(Marked(company));
			Assert.False(Marked(given));
			Assert.False(Marked(phone));

			// Saves and a refill both read the synonym.
			var second = org.Admin.Create(new Entity("account") { ["name"] = "Contoso Group Ltd" });
			// A save now drops both the ignored word and the legal form, leaving only the first
			// word.
			Assert.Equal("CONTOSO", Key(org, "account", second, "new_namekey"));
			// A refill over every row rewrites the account saved before the synonym existed, which
			// reaches the same key.
			org.Operation("phonetic_fill_perform_update", "{\"entity\":\"account\",\"phoneticField\":\"new_namekey\",\"refillAll\":true,\"take\":50}");
			Assert.Equal("CONTOSO", Key(org, "account", account, "new_namekey"));

			var fault = Assert.Throws<FaultException<OrganizationServiceFault>>(() =>
				org.Admin.Create(new Entity("cow_matchsynonym") { ["cow_kind"] = new OptionSetValue(181470003), ["cow_from"] = "Group" }));
			// The same word in another case is refused, because words are compared after
			// uppercasing.
			Assert.Contains("'GROUP' is already here", fault.Message);

			// A given-name synonym marks the given name key.
			var nick = org.Admin.Create(new Entity("cow_matchsynonym") { ["cow_kind"] = new OptionSetValue(181470001), ["cow_from"] = "kat", ["cow_to"] = "Katarina" });
			Assert.True(Marked(given));
			SetFlags(org, given, false);
			// Changing cow_to marks the key again, and the row name is rebuilt in uppercase with
			// the kind in brackets.
			org.Admin.Update(new Entity("cow_matchsynonym", nick) { ["cow_to"] = "katharina" });
			Assert.Equal("KAT = KATHARINA (given name)", org.Admin.Retrieve("cow_matchsynonym", nick, new ColumnSet("cow_name")).GetAttributeValue<string>("cow_name"));
			Assert.True(Marked(given));
			// A value of two words in cow_to is refused.
			Assert.Throws<FaultException<OrganizationServiceFault>>(() => org.Admin.Update(new Entity("cow_matchsynonym", nick) { ["cow_to"] = "Kath Arina" }));
			// Clearing cow_from is refused with its own message.
			Assert.Contains("The word to recognise is missing", Assert.Throws<FaultException<OrganizationServiceFault>>(() => org.Admin.Update(new Entity("cow_matchsynonym", nick) { ["cow_from"] = null })).Message);

			SetFlags(org, given, false);
			// Deleting a synonym marks the keys of its kind and no others.
			org.Admin.Delete("cow_matchsynonym", nick);
			Assert.True(Marked(given));
			Assert.False(Marked(phone));
		}

		/// <summary>
		/// Each case is checked against an existing KAT = KATARINA given-name row: a second meaning
		/// for KAT, a word that is itself mapped, a meaning of two words, an abbreviation with no
		/// meaning, a three-letter region, and an ignored word given a meaning.
		/// </summary>
		[Theory]
		[InlineData("Katarina", "Kate", null, 181470001, "'KAT' already stands for 'KATARINA'")]
		[InlineData("Katie", "Kat", null, 181470001, "'KAT' is itself recognised here as 'KATARINA'")]
		[InlineData("Chuck", "Charlie Brown", null, 181470001, "as one word")]
		[InlineData("Mfg", null, null, 181470000, "Say what the abbreviation stands for")]
		[InlineData("AS", null, "DNK", 181470002, "two-letter code")]
		[InlineData("the", "a", null, 181470003, "does not stand for anything")]
		public void SynonymValidationRefusesRowsThatCannotMeanOneThing(string from, string to, string region, int kind, string expected)
		{
			using var org = TestOrg.New();
			org.Admin.Create(new Entity("cow_matchsynonym") { ["cow_kind"] = new OptionSetValue(181470001), ["cow_from"] = "Kat", ["cow_to"] = "Katarina" });
			var row = new Entity("cow_matchsynonym") { ["cow_kind"] = new OptionSetValue(kind), ["cow_from"] = from, ["cow_to"] = to, ["cow_region"] = region };
			var fault = Assert.Throws<FaultException<OrganizationServiceFault>>(() => org.Admin.Create(row));
			Assert.Contains(expected, fault.Message);
		}

		/// <summary>One organisation with a key of every kind the rules below exercise.</summary>
		public sealed class KeyedOrg : IDisposable
		{
			/// <summary>
			/// Created once with the fixture and disposed of with it.
			/// </summary>
			public TestOrg Org { get; } = TestOrg.New();

			public KeyedOrg()
			{
				NewKey(Org, "contact", "lastname", "new_lastnamekey", SoundsLike);
				NewKey(Org, "contact", "emailaddress1", "new_emailkey", Email);
				// The phone key reads the country from address1_country and falls back to GB.
				NewKey(Org, "contact", "telephone1", "new_phonekey", Phone, "GB", "{\"regionField\":\"address1_country\"}");
				NewKey(Org, "contact", "firstname", "new_firstkey", GivenName);
				// The unnamed key type on last name also takes in firstname and sorts the words.
				NewKey(Org, "contact", "lastname", "new_fullkey", 181470010, null, "{\"extraFields\":[\"firstname\"],\"sortTokens\":true}");
				// Company name key that strips legal forms and expands abbreviations.
				NewKey(Org, "account", "name", "new_namekey", CompanyName, "GB", "{\"stripLegalForm\":true,\"abbreviations\":true}");
			}

			public void Dispose() => Org.Dispose();
		}

		/// <summary>
		/// xUnit builds one KeyedOrg for this class and passes it to every instance, so all cases
		/// run against the same keys and each creates its own record.
		/// </summary>
		public class KeyRules : IClassFixture<KeyedOrg>
		{
			private readonly TestOrg org;

			public KeyRules(KeyedOrg keyed) { org = keyed.Org; }

			/// <summary>
			/// Creates one record, with a country when one is given, and returns the key and
			/// alternate columns that the filler wrote on create.
			/// </summary>
			private (string, string) Keys(string entity, string field, string value, string key, string country = null)
			{
				var record = new Entity(entity) { [field] = value };
				if (country != null) record["address1_country"] = country;
				var id = org.Admin.Create(record);
				var row = org.Admin.Retrieve(entity, id, new ColumnSet(key, key + "_alt"));
				return (row.GetAttributeValue<string>(key), row.GetAttributeValue<string>(key + "_alt"));
			}

			[Theory]
			[InlineData("Smith", "Smyth")]
			[InlineData("Catherine", "Kathryn")]
			[InlineData("Philips", "Filips")]
			[InlineData("Knight", "Night")]
			[InlineData("Müller", "Muller")]
			[InlineData("Van Dijk", "van-dijk")]
			public void NamesThatSoundAlikeShareAPhoneticKey(string one, string other)
			{
				var a = Keys("contact", "lastname", one, "new_lastnamekey");
				// The key must not be empty, so two empty keys cannot pass as equal.
				Assert.False(string.IsNullOrEmpty(a.Item1));
				// Both columns must match, compared as a tuple.
				Assert.Equal(a, Keys("contact", "lastname", other, "new_lastnamekey"));
			}

			[Theory]
			[InlineData("Smith", "Jones")]
			[InlineData("Smith", "Smithson")]
			[InlineData("Baker", "Parker")]
			public void NamesThatSoundDifferentGetDifferentPhoneticKeys(string one, string other)
			{
				// Only the primary keys are compared.
				Assert.NotEqual(Keys("contact", "lastname", one, "new_lastnamekey").Item1, Keys("contact", "lastname", other, "new_lastnamekey").Item1);
			}

			[Fact]
			public void AValueWithoutLettersKeepsNoPhoneticKey()
			{
				// A value of digits only leaves both columns null.
				Assert.Equal((null, null), Keys("contact", "lastname", "123", "new_lastnamekey"));
			}

			/// <summary>
			/// The address is trimmed and lowercased; the second case keeps only the first address,
			/// drops mailto: and the +tag and maps the domain, and its alternate also drops the
			/// dot; text without an @ is uppercased in both columns.
			/// </summary>
			[Theory]
			[InlineData(" John.Smith@Example.COM ", "john.smith@example.com", "john.smith@example.com")]
			[InlineData("mailto:j.smith+news@googlemail.com;other@x.org", "j.smith@gmail.com", "jsmith@gmail.com")]
			[InlineData("no address here", "NO ADDRESS HERE", "NO ADDRESS HERE")]
			public void EmailKeysAreNormalisedAddresses(string value, string primary, string alternate)
			{
				Assert.Equal((primary, alternate), Keys("contact", "emailaddress1", value, "new_emailkey"));
			}

			/// <summary>
			/// The default region GB gives +44 with the leading 0 dropped, and an extension is cut
			/// off; a number written with 0044 keeps that code whatever the country; DE and
			/// Deutschland both give +49, US and DK use their own codes, and an unknown country
			/// falls back to GB.
			/// </summary>
			[Theory]
			[InlineData("020 7946 0000", null, "+442079460000")]
			[InlineData("+44 20 7946 0000 ext. 12", null, "+442079460000")]
			[InlineData("0044 20 7946 0000", "Germany", "+442079460000")]
			[InlineData("030 1234567", "DE", "+49301234567")]
			[InlineData("030 1234567", "Deutschland", "+49301234567")]
			[InlineData("(212) 555-1234", "US", "+12125551234")]
			[InlineData("12 34 56 78", "DK", "+4512345678")]
			[InlineData("12 34 56 78", "Atlantis", "+4412345678")]
			public void PhoneKeysCarryTheCountryCodeOfTheRecordsRegion(string value, string country, string expected)
			{
				Assert.Equal((expected, expected), Keys("contact", "telephone1", value, "new_phonekey", country));
			}

			[Fact]
			public void ChangingOnlyTheRegionColumnOrAnExtraFieldRewritesTheKeyFromTheStoredValue()
			{
				var id = org.Admin.Create(new Entity("contact") { ["lastname"] = "Smith", ["firstname"] = "John", ["telephone1"] = "030 1234567", ["address1_country"] = "DE" });
				Assert.Equal("JOHN SMITH", Key(org, "contact", id, "new_fullkey"));
				// Neither telephone1 nor lastname is in this update, yet both keys change from the
				// stored values.
				org.Admin.Update(new Entity("contact", id) { ["address1_country"] = "United Kingdom", ["firstname"] = "Anna-Lena" });
				// The unchanged number, read under the new country, now gets +44 with its leading
				// 0 dropped.
				Assert.Equal("+44301234567", Key(org, "contact", id, "new_phonekey"));
				// The hyphen becomes a space and the sorted words give ANNA LENA SMITH; JOHN SMITH
				// was already in order.
				Assert.Equal("ANNA LENA SMITH", Key(org, "contact", id, "new_fullkey"));
			}

			/// <summary>
			/// The primary column holds the root of the first given name and the alternate the name
			/// as written; a name with no known root keeps itself in both.
			/// </summary>
			[Theory]
			[InlineData("Bill Gates", "WILLIAM", "BILL")]
			[InlineData("William", "WILLIAM", "WILLIAM")]
			[InlineData("Zorro", "ZORRO", "ZORRO")]
			public void GivenNameKeysUseTheNamesRoot(string value, string primary, string alternate)
			{
				Assert.Equal((primary, alternate), Keys("contact", "firstname", value, "new_firstkey"));
			}

			/// <summary>
			/// A leading THE and the legal forms Ltd., Limited and PLC are dropped and Mfg is
			/// expanded; a name made only of a legal form is expanded instead, to LIMITED.
			/// </summary>
			[Theory]
			[InlineData("The Contoso Ltd.", "CONTOSO")]
			[InlineData("Contoso Limited", "CONTOSO")]
			[InlineData("Contoso Mfg PLC", "CONTOSO MANUFACTURING")]
			[InlineData("Ltd", "LIMITED")]
			public void CompanyNameKeysDropTheRegionsLegalFormsAndExpandAbbreviations(string value, string expected)
			{
				Assert.Equal(expected, Keys("account", "name", value, "new_namekey").Item1);
			}
		}
	}
}
