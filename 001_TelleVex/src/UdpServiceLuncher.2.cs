/*
 * Locates and launches the UDP service executable. Static settings hold the file name and a
 * subfolder under the common program files folder. Start searches that subfolder first, then the
 * entry assembly's folder, starts the first file found and waits one second before returning.
 */
using System;
using System.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TelleVex
{
	/// <summary>
	/// UDPサービスを起動するクラス
	/// </summary>
	public class UdpServiceLuncher
	{
		private static string AgentFilename = "SxUdpSvc.exe";
		private static string CommmonFilesSubdir = @"garlatix technology shared\";

		/// <summary>
		/// UDPサービスのファイル名を指定する。(フルパスではないので、アプリケーションや共通フォルダ下にあるものを指すことが可能）
		/// </summary>
		/// <param name="agentFilename">UDPサービスのファイル名</param>
		/// <param name="commonFilesSubdir">共通フォルダ内の、SxUdpSvcが下ろしてある場合のサブフォルダパス（例 USBKVM101/)</param>
		/// <returns>常にtrue</returns>
		public static bool SetAgentPathBase(string agentFilename, string commonFilesSubdir)
		{
			AgentFilename = agentFilename;
			CommmonFilesSubdir = commonFilesSubdir;
			// The subfolder is kept ending in a backslash, so 'USBKVM101' is stored as
			// 'USBKVM101\'.
			if (!commonFilesSubdir.EndsWith(@"\")) { CommmonFilesSubdir += @"\"; }
			return true;
		}

		private UdpServiceLuncher()
		{
		}

		/// <summary>
		/// UDPサービスを起動する。共通フォルダが優先するように探す。
		/// </summary>
		/// <returns>起動できたらtrue</returns>
		public static bool Start()
		{
			string path = GetAgentFullpath();
			if (path == null) { return false; }
			try
			{
				// Any exception from starting the process is turned into false; the one-second
				// sleep runs only after the start call succeeds.
				System.Diagnostics.Process.Start(path);
				// wait a sec until svc up...
				System.Threading.Thread.Sleep(1000);
			}
			catch (Exception)
			{
				// sxuが何らかの理由で起動できなかった。
				return false;
			}
			return true;
		}

		/// <summary>
		/// サービスのフルパスを共通フォルダと運用バイナリの位置から探して返す。
		/// </summary>
		/// <returns></returns>
		protected static string GetAgentFullpath()
		{
			// The common files location is tried before the application folder, so a copy
			// installed there is used first; null means neither file exists.
			string efname = Path.Combine(Path.Combine(GetCommonFilesPath(), CommmonFilesSubdir), AgentFilename);
			if (File.Exists(efname))
			{
				return efname;
			}
			efname = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), AgentFilename);
			if (File.Exists(efname))
			{
				return efname;
			}
			return null;
		}

		/// <summary>
		/// サービスがインストールされているフォルダを文字列で返す -> Windows API
		/// </summary>
		/// <returns></returns>
		protected static string GetCommonFilesPath()
		{
			StringBuilder sb = new StringBuilder(256);
			NativeMethods.SHGetFolderPathW(IntPtr.Zero, NativeMethods.CSIDL_PROGRAM_FILES_COMMONX86, IntPtr.Zero, NativeMethods.SHGFP_TYPE_CURRENT, sb);
			// If the shell call leaves the buffer empty, the .NET common program files folder is
			// used instead.
			if( sb.Length > 0 )
			{
				return sb.ToString();
			}
			return Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
		}

		/// <summary>
		/// Win32 API呼び出し用 (プロセス起動未使用)
		/// </summary>
		internal class NativeMethods
		{
			/// <summary>
			/// CSIDL value for the 32-bit common program files folder, passed to SHGetFolderPathW.
			/// </summary>
			public const int CSIDL_PROGRAM_FILES_COMMONX86 = 44;
			/// <summary>
			/// Asks the shell for the folder's current path rather than its default path.
			/// </summary>
			public const uint SHGFP_TYPE_CURRENT = 0;

			[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
			public static extern int SHGetFolderPathW(
				IntPtr hwndOwner,
				int nFolder, // int nFolder , S_CSDL
				IntPtr hToken,
				uint dwFlags,
				StringBuilder pszPath);
		}
	}
}
