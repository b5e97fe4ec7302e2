using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using SSH;
using SSH.Properties;
using ValteMex.Net.CredentialLibrary;
using Xunit;

namespace SSH.Tests
{
	// Saved credentials (user settings) and .dwc session files, as the tabs and the Manage Credentials window use them.
	public class CredentialManagerTests : IDisposable
	{
		static readonly MemoryAppender Logged = new MemoryAppender();
		readonly string _folder = Path.Combine(Path.GetTempPath(), "ssh-tests-" + Guid.NewGuid().ToString("N"));

		static CredentialManagerTests()
		{
			BasicConfigurator.Configure(Logged);
		}

		public CredentialManagerTests()
		{
			// Start from empty saved credentials, whatever an earlier run left in the user settings.
			Settings.Default.Credentials = string.Empty;
			Settings.Default.Save();
			CredentialManager.LoadCredentials();
			Directory.CreateDirectory(_folder);
			Logged.Clear();
		}

		public void Dispose()
		{
			Settings.Default.Credentials = string.Empty;
			Settings.Default.Save();
			Directory.Delete(_folder, true);
		}

		static CredentialInfo Work()
		{
			return new CredentialInfo { Name = "work", Username = "alice", Password = "s3cret<&\">", Host = "10.0.0.5:2222", Protocol = TelnetProtocols.SSH2, IsFavorite = true };
		}

		static void AssertSame(CredentialInfo expected, CredentialInfo actual)
		{
			Assert.Equal(new object[] { expected.Name, expected.Username, expected.Password, expected.Host, expected.Protocol, expected.IsFavorite },
				new object[] { actual.Name, actual.Username, actual.Password, actual.Host, actual.Protocol, actual.IsFavorite });
		}

		static string Protect(string xml)
		{
			return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(xml), null, DataProtectionScope.CurrentUser));
		}

		static bool LoggedAt(Level level)
		{
			return Logged.GetEvents().Any(e => e.Level == level);
		}

		[Fact]
		public void SavedCredentialIsStoredEncryptedInSettingsAndReadBack()
		{
			CredentialManager.AddOrUpdateCredential(Work());

			string stored = Settings.Default.Credentials;
			Assert.False(string.IsNullOrEmpty(stored));
			Assert.DoesNotContain("s3cret", Encoding.UTF8.GetString(Convert.FromBase64String(stored)));

			Settings.Default.Reload();
			CredentialManager.Credentials.Clear();
			CredentialManager.LoadCredentials();

			AssertSame(Work(), Assert.Single(CredentialManager.Credentials));
			CredentialInfo found;
			Assert.True(CredentialManager.Contains("  WORK ", out found));
			Assert.False(CredentialManager.Contains("home", out found));
		}

		[Fact]
		public void SavingAnExistingNameReplacesItAndMovesItFirstWhileANewNameGoesLast()
		{
			CredentialManager.AddOrUpdateCredential(new CredentialInfo { Name = "a", Username = "u1", Password = "p1" });
			CredentialManager.AddOrUpdateCredential(new CredentialInfo { Name = "b", Username = "u2", Password = "p2" });
			CredentialManager.AddOrUpdateCredential(new CredentialInfo { Name = "B", Username = "u3", Password = "p3", Protocol = TelnetProtocols.Telnet });
			CredentialManager.AddOrUpdateCredential(new CredentialInfo { Name = "c", Username = "u4", Password = "p4" });

			Assert.Equal(new[] { "B:u3", "a:u1", "c:u4" }, CredentialManager.Credentials.Select(c => c.Name + ":" + c.Username));
		}

		[Fact]
		public void DeletedCredentialIsGoneAfterSaving()
		{
			CredentialManager.AddOrUpdateCredential(Work());
			CredentialManager.AddOrUpdateCredential(new CredentialInfo { Name = "home", Username = "bob", Password = "pw" });

			CredentialManager.Credentials.RemoveAll(c => c.Name == "work");
			CredentialManager.SaveCredentials();
			CredentialManager.LoadCredentials();

			Assert.Equal("home", Assert.Single(CredentialManager.Credentials).Name);
		}

		[Fact]
		public void DamagedSettingsLeaveNoCredentialsAndAreLogged()
		{
			CredentialManager.AddOrUpdateCredential(Work());
			Settings.Default.Credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes("not protected data"));

			CredentialManager.LoadCredentials();

			Assert.Empty(CredentialManager.Credentials);
			Assert.True(LoggedAt(Level.Warn));
		}

		[Fact]
		public void ABadAttributeValueIsLoggedAndSkippedWhileTheOtherFieldsLoad()
		{
			Settings.Default.Credentials = Protect("<?xml version=\"1.0\" encoding=\"UTF-8\"?><credentials>" +
				"<credential NAME=\"old\" username=\"carol\" protocol=\"SSH9\" isfavorite=\"maybe\" colour=\"red\"/></credentials>");

			CredentialManager.LoadCredentials();

			CredentialInfo info = Assert.Single(CredentialManager.Credentials);
			Assert.Equal(new object[] { "old", "carol", TelnetProtocols.Telnet, false }, new object[] { info.Name, info.Username, info.Protocol, info.IsFavorite });
			Assert.Equal(2, Logged.GetEvents().Count(e => e.Level == Level.Warn));
		}

		[Fact]
		public void SessionFileIsWrittenEncryptedAndOpensAgain()
		{
			string file = Path.Combine(_folder, "10.0.0.5_2222.dwc");

			CredentialManager.SaveCredentialToFile(file, Work());

			Assert.DoesNotContain("alice", Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(file))));
			AssertSame(Work(), CredentialManager.LoadCredentialFromFile(file));
		}

		[Theory]
		[InlineData("damaged")]
		[InlineData("missing")]
		public void DamagedOrMissingSessionFileGivesNothingAndIsLogged(string kind)
		{
			string file = Path.Combine(_folder, "session.dwc");
			if (kind == "damaged")
			{
				CredentialManager.SaveCredentialToFile(file, Work());
				File.WriteAllText(file, File.ReadAllText(file).Substring(8));
			}

			Assert.Null(CredentialManager.LoadCredentialFromFile(file));
			Assert.True(LoggedAt(Level.Error));
		}
	}
}
