/*
 * Builds a throwaway organisation for each test from the repository's solution folder, backed by a
 * uniquely named JSON file in the temp folder. Tests get services as the admin or a given user, a
 * way to call the duplicate detection custom API, new users holding roles, and a wait for queued
 * asynchronous work. Dispose removes the file and its lock file.
 */
using System;
using System.IO;
using DuplicateDetection.Dataverse;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Tests
{
	/// <summary>A fresh stand-in organisation with the solution imported, in a temporary file.</summary>
	public sealed class TestOrg : IDisposable
	{
		/// <summary>
		/// Found once, when the type is first used, by walking up from the test binaries to the
		/// folder holding DuplicateDetection.sln; the lookup throws if no such folder exists.
		/// </summary>
		public static readonly string RepoRoot = FindRepoRoot();
		public Organization Org { get; }
		public string FilePath { get; }

		private TestOrg(string engine)
		{
			// A new Guid per instance keeps tests from sharing an organisation file.
			FilePath = Path.Combine(Path.GetTempPath(), "dd-tests", Guid.NewGuid().ToString("N") + ".org.json");
			Org = Organization.Create(FilePath, Path.Combine(RepoRoot, "solution"), engine);
		}

		public static TestOrg New(string engine = "service") => new TestOrg(engine);

		/// <summary>
		/// Guid.Empty is the user id used for the admin, and each access creates a new service.
		/// </summary>
		public IOrganizationService Admin => Org.CreateService(Guid.Empty);

		public IOrganizationService As(Guid userId) => Org.CreateService(userId);

		/// <summary>Runs an operation through the custom API cow_ExecDuplicateDetectionOperation, as the admin screens do.</summary>
		public string Operation(string operation, string request, Guid? userId = null)
		{
			var response = Org.CreateService(userId ?? Guid.Empty).Execute(new OrganizationRequest("cow_ExecDuplicateDetectionOperation")
			{
				["Operation"] = operation,
				["Request"] = request,
			});
			// Returns null when the API puts no Response in its results, so callers parsing the
			// text must expect that.
			return response.Results.Contains("Response") ? (string)response.Results["Response"] : null;
		}

		/// <summary>A new user in the root business unit holding the named roles.</summary>
		public Guid NewUser(string name, params string[] roleNames)
		{
			var admin = Admin;
			var rootBu = new EntityReference("businessunit", Org.RootBusinessUnitId);
			var userId = admin.Create(new Entity("systemuser") { ["lastname"] = name, ["fullname"] = name, ["businessunitid"] = rootBu, ["isdisabled"] = false });
			foreach (var roleName in roleNames)
			{
				var query = new QueryExpression("role") { ColumnSet = new ColumnSet("roleid") };
				query.Criteria.AddCondition("name", ConditionOperator.Equal, roleName);
				// Takes the first role with that name; a name with no matching role makes
				// Entities[0] throw.
				var role = admin.RetrieveMultiple(query).Entities[0];
				admin.Associate("systemuser", userId, new Relationship("systemuserroles_association"),
					new EntityReferenceCollection { role.ToEntityReference() });
			}
			return userId;
		}

		/// <summary>Waits until the asynchronous steps and background operations queued so far have run.</summary>
		public void WaitForAsync() => Org.WaitForAsync();

		public void Dispose()
		{
			// Deletes the organisation file and the .lock file beside it; an IOException is
			// swallowed so a file still in use does not fail the test.
			try { File.Delete(FilePath); File.Delete(FilePath + ".lock"); } catch (IOException) { }
		}

		private static string FindRepoRoot()
		{
			var dir = new DirectoryInfo(AppContext.BaseDirectory);
			while (dir != null && !File.Exists(Path.Combine(dir.FullName, "DuplicateDetection.sln"))) dir = dir.Parent;
			return dir?.FullName ?? throw new InvalidOperationException("DuplicateDetection.sln not found above " + AppContext.BaseDirectory);
		}
	}
}
