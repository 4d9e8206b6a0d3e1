/*
 * Makes the WPF exit code follow Environment.ExitCode, which MainWindow.Exit sets before shutting
 * down.
 */
using System;
using System.Windows;

namespace Update
{
	/// <summary>
	/// App.xaml の相互作用ロジック
	/// </summary>
	public partial class App : Application
	{
		public App()
		{
			Exit += App_Exit;
		}

		private void App_Exit(object sender, ExitEventArgs e)
		{
			e.ApplicationExitCode = Environment.ExitCode;
		}
	}
}
