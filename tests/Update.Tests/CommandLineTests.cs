/*
 * Tests CommandLine's non-public static Parse(string[]) through reflection. The tests check that
 * each switch sets its property regardless of letter case, and that /a and /u take the following
 * word. They also check that unknown words, or a value switch with nothing after it, leave every
 * default unchanged.
 */
using System.Reflection;
using Xunit;

namespace Update.Tests
{
	public class CommandLineTests
	{
		private static CommandLine Parse(params string[] commands)
		{
			// The parameter-type array selects the single string[] overload.
			var parse = typeof(CommandLine).GetMethod("Parse", BindingFlags.NonPublic | BindingFlags.Static, new[] { typeof(string[]) });
			// The null target works because Parse is static.
			return (CommandLine)parse.Invoke(null, new object[] { commands });
		}

		[Fact]
		public void EverySwitchSetsItsPropertyWhateverItsCase()
		{
			var command = Parse("/C", "/d", "/v", "/a", "12345", "/u", "http://localhost:8080/list");

			Assert.True(command.CheckMode);
			Assert.True(command.DebugMode);
			Assert.True(command.ShowVersion);
			Assert.Equal("12345", command.AccountId);
			Assert.Equal("http://localhost:8080/list", command.TargetUrl);
		}

		[Fact]
		public void MissingValuesKeepTheDefaultsAndUnknownWordsChangeNothing()
		{
			// Each call ends on a value switch, so there is no word to assign.
			var url = Parse("/x", "/u");
			var account = Parse("unknown", "/a");

			foreach (var command in new[] { url, account })
			{
				Assert.False(command.CheckMode);
				Assert.False(command.DebugMode);
				Assert.False(command.ShowVersion);
				Assert.Equal("https://updates.example/api/game/resource_datalist_get.html", command.TargetUrl);
				Assert.Equal("", command.AccountId);
			}
		}
	}
}
