/*
 * Reads the switches listed below from the raw command line, ignoring case, into read-only
 * properties that keep their defaults unless a switch sets them; unrecognized tokens are skipped.
 */
using System;
using System.Linq;

namespace Update
{
	internal class CommandLine
	{
		// /c:チェックモード
		// /d:デバッグモード
		// /u:ターゲットURL
		// /a:アカウントID
		// /v:バージョン表示後終了

		public bool CheckMode { get; private set; } = false;

		public bool DebugMode { get; private set; } = false;

		public string TargetUrl { get; private set; } = @"https://updates.example/api/game/resource_datalist_get.html";

		public bool ShowVersion { get; private set; } = false;

		public string AccountId { get; private set; } = "";

		private CommandLine()
		{ }

		public static CommandLine Parse()
		{
			// Splitting on single spaces and skipping the first token drops the program path, so
			// an argument value cannot contain a space.
			return Parse(Environment.CommandLine.Split(' ').Skip(1).ToArray());
		}

		private static CommandLine Parse(string[] commands)
		{
			var ret = new CommandLine();
			var commandList = commands.ToList();
			// A null sentinel is appended so a trailing /u or /a reads null and keeps its default
			// instead of indexing past the end of the list.
			commandList.Add(default);

			for (int i = 0; i < commandList.Count; i++)
			{
				switch (commandList[i]?.ToLower())
				{
					case "/c":
						ret.CheckMode = true;
						break;

					case "/u":
						++i;
						ret.TargetUrl = commandList[i] ?? ret.TargetUrl;
						break;

					case "/a":
						++i;
						ret.AccountId = commandList[i] ?? ret.AccountId;
						break;

					case "/v":
						ret.ShowVersion = true;
						break;

					case "/d":
						ret.DebugMode = true;
						break;

					default:
						break;
				}
			}

			return ret;
		}
	}
}
