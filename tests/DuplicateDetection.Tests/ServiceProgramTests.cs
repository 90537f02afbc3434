/*
 * Tests the background service's connection manager and its file-based saved state. Connection
 * strings that cannot produce a connection must give null. A running job's saved state must be
 * written, found, and cleared per organisation, in the folder named by an environment variable.
 */
using System;
using System.IO;
using DuplicateDetection.BackgroundService;
using Xunit;

namespace DuplicateDetection.Tests
{
	/// <summary>A connection string given as it is, as the service's configuration would give it.</summary>
	internal sealed class FixedConnectionString : IConnectionStringProvider
	{
		/// <summary>
		/// Returns the string unchanged, so each theory case reaches CrmConnectionManager exactly
		/// as written.
		/// </summary>
		public FixedConnectionString(string connectionString) => ConnectionString = connectionString;
		public string ConnectionString { get; }
	}

	/// <summary>The service program's connection and the file that keeps a running job's saved state.</summary>
	[Collection("BackgroundService")]
	public class ServiceProgramTests
	{
		/// <summary>
		/// The cases cover an unreachable URL, a Url holding a file path that doesn't exist, and no
		/// Url at all; each must give null rather than throw.
		/// </summary>
		[Theory]
		[InlineData("AuthType=OAuth;Url=https://example.crm.dynamics.com")]
		[InlineData("AuthType=OAuth;Url=/nonexistent/folder/org.json")]
		[InlineData("AuthType=OAuth")]
		public void ConnectionThatCannotBeMadeIsNull(string connectionString)
		{
			Assert.Null(new CrmConnectionManager(new FixedConnectionString(connectionString)).GetConnection());
		}

		[Fact]
		public void SavedStateRoundTripsThroughTheConfiguredFolder()
		{
			var folder = Path.Combine(Path.GetTempPath(), "dd-tests", "saved-" + Guid.NewGuid().ToString("N"));
			// The variable is process-wide, so its previous value is restored in finally. The
			// BackgroundService collection keeps tests in that collection from running at the same
			// time.
			var previous = Environment.GetEnvironmentVariable("APPSETTING_SavedStateFolder");
			Environment.SetEnvironmentVariable("APPSETTING_SavedStateFolder", folder);
			try
			{
				var organizationId = Guid.NewGuid();
				var handler = new FileSavedStateHandler(organizationId);
				Assert.StartsWith(folder, handler.FilePath);
				Assert.False(handler.HasSavedState);
				Assert.Null(handler.Load());

				// The text is compared exactly, so Load must return what Store wrote without
				// rewriting it.
				const string state = "{\"Args\":{},\"Type\":\"Step\",\"BackgroundOperationId\":\"5f0c2b7e-0000-0000-0000-000000000001\"}";
				handler.Store(state);
				// Fresh handlers for the same organisation see the stored state and another
				// organisation's handler does not, showing the state is kept on disk and keyed by
				// organisation id.
				Assert.True(new FileSavedStateHandler(organizationId).HasSavedState);
				Assert.Equal(state, new FileSavedStateHandler(organizationId).Load());
				Assert.False(new FileSavedStateHandler(Guid.NewGuid()).HasSavedState);

				handler.ClearSavedState();
				Assert.False(handler.HasSavedState);
				// A second clear with nothing stored must not throw.
				handler.ClearSavedState();
			}
			finally
			{
				Environment.SetEnvironmentVariable("APPSETTING_SavedStateFolder", previous);
				// Removes the whole temporary folder; an IOException is ignored so cleanup never
				// fails the test.
				try { Directory.Delete(folder, true); } catch (IOException) { }
			}
		}
	}
}
