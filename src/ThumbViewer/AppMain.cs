/*
 * Entry point that creates the Setting folder, then runs the application between OLE
 * initialization and a 1 ms timer period, undoing both and saving settings afterwards. An
 * exception escaping Run is unwrapped to its innermost cause, shown, and turned into exit code -1.
 */
using System;
using System.IO;
using System.Windows;
using Common;
using Win32;

namespace ThumbViewer
{
	public partial class App : Application
	{
		[STAThread]
		public static void Main()
		{
			// Shift_JIS, used by the batch files and the table output, comes from the code pages.
			System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

			if (!Directory.Exists(Function.ToAbsolutePath("Setting")))
			{
				Directory.CreateDirectory(Function.ToAbsolutePath("Setting"));
			}

			App		app		= new App();
			app.InitializeComponent();


			int		exit_code;
			try
			{
				// OLE初期化
				Win32API.OleInitialize(IntPtr.Zero);
				Win32API.timeBeginPeriod(1);

				// 実行
				exit_code	= app.Run();
			}
			catch (Exception e)
			{
				exit_code	= -1;
				while (e.InnerException != null)
				{
					e		= e.InnerException;
				}
				Function.DisplayException("例外が発生しました。\nアプリケーションを終了します。", e, 5);
			}

			ViewModels.Setting.Save();
			Win32API.timeEndPeriod(1);
			Win32API.OleUninitialize();
			Environment.Exit(exit_code);
		}


	}
}
