/*
 * Runs the updater. On load it parses the command line, fetches a server list of path, hash and
 * URL entries, hashes the files under the current directory, and diffs the two into download and
 * delete actions. Normal mode applies them and then lets the exit button launch the game
 * executable. Check mode exits with the number of pending changes, or -1. Work runs on pool
 * threads and reports to the label and progress bar through Update.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Update
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Exit code returned by the /v switch.
		/// </summary>
		private const int Version = 100;
		private bool isCheckMode { get; set; } = false;

		private bool hasErrored { get; set; } = false;

		private CommandLine Command { get; set; }

		/// <summary>
		/// Path prefixes, in the slash form produced by GetFileHashes, under which local files
		/// absent from the server list are deleted.
		/// </summary>
		private string[] DeletableDirectory = new string[] { "score/" };
		public MainWindow()
		{
			this.InitializeComponent();
			this.Loaded += this.OnLoaded;
		}

		private async void OnLoaded(object sender, RoutedEventArgs e)
		{
			this.Command = CommandLine.Parse();
			this.isCheckMode = this.Command.CheckMode;
			if (this.Command.ShowVersion)
			{
				// Exit terminates the process, so nothing below runs after /v.
				Exit(Version);
			}
			if (this.Command.DebugMode)
			{
				this.AttachOrAllocConsole();
			}
			var change = await this.GetChanges();
			// The count is taken before any change is applied, and only check mode uses it as the
			// exit code.
			var cnt = this.hasErrored ? -1 : change.Count;
			if (!this.Command.CheckMode)
			{
				await this.ApplyChanges(change);

				var text = (change.Count == 0 ? "更新は必要ありませんでした。" : "更新が完了しました。") + "\n終了ボタンを押すとゲームを起動します。";
				this.Update(text, 1, false);
				this.ExitButton.IsEnabled = true;
			}
			else
			{
				Exit(cnt);
			}
		}

		private async Task ApplyChanges(List<Data> change)
		{
			// Runs on a pool thread, so the HTTP calls block synchronously and each UI touch goes
			// through Update or Dispatcher.Invoke.
			await Task.Run(() =>
			{
				using (var http = new HttpClient())
				{
					for (var i = 0; i < change.Count; ++i)
					{
						var c = change[i];
						var status = HttpStatusCode.OK;
						// Progress starts from 0.67; with two changes, the first reports 0.67 +
						// 1/2 × 0.34 = 0.84.
						this.Update("ファイルを更新しています(" + c.Path + ")", 0.67 + (i + 1.0) / change.Count * 0.34);
						// An empty Url marks a local file that GetChanges chose for deletion.
						if (c.Url == "")
						{
							File.Delete(c.Path);
						}
						else
						{
							byte[] buf = null;
							try
							{
								var res = http.PostAsync(c.Url, null).GetAwaiter().GetResult();
								status = res.StatusCode;
								// A non-success status throws here and lands in the catch, with
								// status already holding the code shown in the message.
								res.EnsureSuccessStatusCode();

								buf = res.Content.ReadAsByteArrayAsync().Result;
							}
							catch (HttpRequestException)
							{
								if (!this.isCheckMode)
								{
									this.Dispatcher.Invoke(
										() =>
										{
											MessageBox.Show(
												string.Format("ファイルの取得に失敗しました。\n時間をおいて再度お試しください。\nHTTPステータスコード:{0}\nエラー対象:{1}", (int)status, c.Path),
												"ネットワークエラー",
												MessageBoxButton.OK,
												MessageBoxImage.Error);

											this.Close();
										});
									// Leaves the task lambda, so the remaining changes are not
									// processed.
									return;
								}
								else
								{
									this.hasErrored = true;
								}
							}

							// buf stays null when the download failed, so nothing is written for
							// that entry.
							if (buf != null)
							{
								var dir = Path.GetDirectoryName(c.Path);
								// A file in the root has an empty directory name, so no directory
								// is created for it.
								if (!string.IsNullOrEmpty(dir))
								{
									Directory.CreateDirectory(dir);
								}

								File.WriteAllBytes(c.Path, buf);
							}
						}

					}
				}
			});
		}

		private async Task<List<Data>> GetChanges()
		{
			var ret = new List<Data>();

			this.Update("更新に必要な情報を集めています", 0, true);
			var serverData = await this.GetHashFromInet();
			// Keys are server paths; a duplicate path in the server list makes ToDictionary throw.
			var dict = serverData.ToDictionary(x => x.Path);

			this.Update("ローカルファイルをチェックしています", 0);
			var localData = await Task.Run(() => this.GetFileHashes());
			this.Update("ローカルファイルをチェックしています", 0.34);

			this.Update("更新するファイルを探しています", 0.34);
			// Each local file either matches a server entry or is missing from it. A match is
			// queued for download only when the hashes differ. A missing file is queued for
			// deletion only under a deletable prefix. For example, local score/a.dat missing from
			// the server is deleted, while config.ini is left alone.
			for (var i = 0; i < localData.Count; i++)
			{
				this.Update("更新するファイルを探しています(" + localData[i].Path + ")", 0.34 + (i + 1.0) / localData.Count * 0.34);
				if (dict.TryGetValue(localData[i].Path, out var d))
				{
					if (d.Hash != localData[i].Hash)
					{
						ret.Add(d);
					}
					// Removing matched paths leaves in dict only server files with no local copy,
					// which the AddRange below queues for download.
					dict.Remove(d.Path);
				}
				else
				{
					if (this.CheckDeletableDirectory(localData[i].Path))
					{
						ret.Add(localData[i]);
					}
				}
			}
			ret.AddRange(dict.Select(x => x.Value));

			this.Update("更新するべきファイルを探しています", 0.67);

			if (this.Command.DebugMode)
			{
				var sb = new StringBuilder();
				sb.AppendLine("変更するファイル:");
				sb.Append(ret.Count == 0 ? Environment.NewLine + "なし" : "");
				foreach (var r in ret)
				{
					sb.AppendLine("\t" + (r.Url == "" ? "削除     " : "追加/更新") + ": " + r.Path);
				}
				Console.WriteLine(sb.ToString());
			}

			return ret;
		}

		private List<Data> GetFileHashes()
		{
			var ret = new List<Data>();
			using (SHA256 sha = SHA256.Create())
			{
				var files = Directory.GetFiles(Environment.CurrentDirectory, "*", SearchOption.AllDirectories).ToList();
				var max = files.Count;
				var count = 0;
				// ToList runs the lazy Select inside the using block, so the shared SHA256
				// instance is not disposed before hashing finishes.
				ret = files.Select(
					x =>
					{
						var sb = new StringBuilder(1024);
						// Yields a path relative to the current directory, such as .\sub\a.txt,
						// which the Path assignment below rewrites to sub/a.txt to match server
						// paths.
						Win32API.PathRelativePathTo(
							sb,
							Environment.CurrentDirectory,
							Win32API.FILE_ATTRIBUTE_DIRECTORY,
							x,
							Win32API.FILE_ATTRIBUTE_NORMAL);

						// Lowercase hex without dashes, the same form GetHashFromInet gives server
						// hashes, so the string comparison in GetChanges lines up.
						var hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(x))).Replace("-", "").ToLower();

						this.Update(string.Format("ローカルファイルをチェックしています({0})", sb.ToString()), count++ / (double)max * 0.34);

						return new Data
						{
							Path = sb.ToString().Replace(@".\", "").Replace(@"\", @"/"),

							Hash = hash,
							Url = "",
						};
					}).ToList();
			}
			if (this.Command.DebugMode)
			{
				var sb = new StringBuilder();
				sb.AppendLine("ローカルデータ:");
				foreach (var r in ret)
				{
					sb.AppendLine("\tパス: " + r.Path);
					sb.AppendLine("\t\tHash: " + r.Hash);
				}
				Console.WriteLine(sb.ToString());
			}

			return ret;
		}

		private async Task<List<Data>> GetHashFromInet()
		{
			using (var http = new HttpClient())
			{
				HttpResponseMessage res = null;
				var status = HttpStatusCode.OK;
				try
				{
					var q = new Dictionary<string, string>
					{
						{ "Key", "YOUR_API_KEY" },
					};

					// AccountID is sent only when /a supplied a non-empty value.
					if (!string.IsNullOrEmpty(this.Command.AccountId))
					{
						q.Add("AccountID", this.Command.AccountId);
					}

					res = await http.PostAsync(this.Command.TargetUrl, new FormUrlEncodedContent(q));
					status = res.StatusCode;
					res.EnsureSuccessStatusCode();
				}
				catch (HttpRequestException)
				{
					this.Dispatcher.Invoke(
						() =>
						{
							MessageBox.Show(
								string.Format("更新情報の取得に失敗しました。\n時間をおいて再度お試しください。\nHTTPステータスコード:{0}", (int)status),
								"ネットワークエラー",
								MessageBoxButton.OK,
								MessageBoxImage.Error);

							this.Close();
						});
					// Exit ends the process once the message box is closed, so res is never read
					// as null below.
					Exit(-1);
				}
				var str = await res.Content.ReadAsStringAsync();

				// Drops the final character, expected to be a trailing semicolon, then splits
				// entries of path,hash,url. For example, a.txt,AB12,u1;b.txt,cd34,u2; gives two
				// entries with hashes ab12 and cd34.
				var ret = str.Substring(0, str.Length - 1).Split(';').Select(
					x =>
					{
						var y = x.Split(',');
						return new Data
						{
							Hash = y[1].ToLower(),
							Path = y[0],
							Url = y[2],
						};
					}).ToList();

				if (this.Command.DebugMode)
				{
					var sb = new StringBuilder();
					sb.AppendLine("アクセスURL: " + this.Command.TargetUrl);
					// The key is masked in the debug output.
					sb.AppendLine("\tKey: " + "********");
					if (!string.IsNullOrEmpty(this.Command.AccountId))
					{
						sb.AppendLine("\tAccountId: " + this.Command.AccountId);
					}
					sb.AppendLine();
					sb.AppendLine("受信データ:");
					foreach (var r in ret)
					{
						sb.AppendLine("\tパス: " + r.Path);
						sb.AppendLine("\t\tURL: " + r.Url);
						sb.AppendLine("\t\tHash: " + r.Hash);
					}
					Console.WriteLine(sb.ToString());
				}

				return ret;
			}
		}

		private bool CheckDeletableDirectory(string path)
		{
			foreach (var dir in this.DeletableDirectory)
			{
				// Prefix test: score/x.dat matches, but data/score/x.dat does not, because its
				// index is 5.
				if (path.IndexOf(dir) == 0)
				{
					return true;
				}
			}
			return false;
		}

		private void Update(string caption, double value, bool marquee = false)
		{
			// Marshals to the UI thread because callers run on pool threads; Invoke blocks until
			// the controls are updated.
			this.Dispatcher.Invoke(
				() =>
				{
					this.Lab.Content = caption;
					this.Prog.Value = value;
					this.Prog.IsIndeterminate = marquee;
				});
		}

		private void YoutubeDL_Update()
		{
			var yt = Environment.CurrentDirectory + "\\yt-dlp.exe";
			Process.Start(
				new ProcessStartInfo
				{
					Arguments = "-U",
					FileName = yt,
					WorkingDirectory = Environment.CurrentDirectory,
					UseShellExecute = true,
					CreateNoWindow = true,
					WindowStyle = ProcessWindowStyle.Hidden,
				}).WaitForExit();
		}


		private void Button_Click(object sender, RoutedEventArgs e)
		{
			if (!this.isCheckMode)
			{
				// Picks top-level executables whose lowercased file name contains either name
				// marker; the first match, if any, is launched before the window closes.
				var validFileNames = from f in Directory.GetFiles(Environment.CurrentDirectory, "*.exe", SearchOption.TopDirectoryOnly)
									 let x = Path.GetFileName(f.ToLower())
									 where x.Contains("リズミア") || x.Contains("rhythmia")
									 select f;
				var file = validFileNames.FirstOrDefault();
				if (file != default)
				{
					Process.Start(new ProcessStartInfo { FileName = file, UseShellExecute = true });
				}
			}
			this.Close();
		}

		private bool AttachOrAllocConsole()
		{
			// -1 attaches to the parent process's console; a new console is allocated only when
			// that fails.
			if (!Win32API.AttachConsole(-1))
			{
				if (!Win32API.AllocConsole())
				{
					return false;
				}
			}

			// Console output is encoded as Shift_JIS with AutoFlush, so each debug line is written
			// out immediately.
			Console.SetOut(
				new StreamWriter(Console.OpenStandardOutput(), Encoding.GetEncoding("shift_jis"))
				{
					AutoFlush = true,
				});
			return true;
		}

		internal static void Exit(int exitCode)
		{
			// Shutdown alone would return; Environment.Exit then ends the process at once, so
			// callers never continue past this call. App_Exit reads the same ExitCode.
			Environment.ExitCode = exitCode;
			Application.Current.Shutdown(Environment.ExitCode);
			Environment.Exit(Environment.ExitCode);
		}
	}

	/// <summary>
	/// One file entry: Path is relative with forward slashes, Hash is lowercase hex SHA-256, and an
	/// empty Url means the local file is deleted.
	/// </summary>
	internal struct Data
	{
		public string Path;
		public string Hash;
		public string Url;
	}
}
