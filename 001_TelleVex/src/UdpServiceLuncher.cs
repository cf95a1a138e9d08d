/*
 * Starts a helper executable, looking for it first in a subfolder of the 32-bit common program
 * files folder and then beside the entry assembly. All members are static and the constructor is
 * private. To change the file name or subfolder, SetAgentPathBase must run before Start.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using System.Text;

namespace TelleVex
{
	public class UdpServiceLuncher
	{
			private UdpServiceLuncher()
		{
		}

			private static string AgentFilename = "BelmeDorSvc.exe";
			private static string CommmonFilesSubdir = "garlatix technology shared\\";
			public static bool SetAgentPathBase(string agentFilename , string commonFilesSubdir)
			{
				AgentFilename = agentFilename;
				CommmonFilesSubdir = commonFilesSubdir;
				// The subfolder is kept ending in a backslash. A null subfolder throws here, after
				// the file name has already been replaced.
				if(!commonFilesSubdir.EndsWith("\\"))
				{
					CommmonFilesSubdir += "\\";
				}
				return true;
			}

			public static bool Start()
			{
				string filename = GetAgentFullpath();
				if (filename == null)
				{
					return false;
				}
				try
				{
					Process.Start(filename);
					// Blocks the caller for one second after launching. Any exception from the
					// launch turns into a return value of false.
					System.Threading.Thread.Sleep(1000);
				}
				catch(Exception e)
				{
					Type type = e.GetType();
					return false;
				}
				return true;
			}

		protected static string GetAgentFullpath()
		{
			string dirpath = Path.Combine(GetCommonFilesPath() , CommmonFilesSubdir);
			string fullpath = Path.Combine(dirpath, AgentFilename);
			if(File.Exists(fullpath))
			{
				return fullpath;
			}

			Assembly thisAssmbly = Assembly.GetEntryAssembly();
			dirpath = Path.GetDirectoryName( thisAssmbly.Location);
			fullpath = Path.Combine(dirpath, AgentFilename);
			if(File.Exists(fullpath))
			{
				return fullpath;
			}
			return null;
		}

		internal class NativeMethods
		{
			[DllImport("shell32.dll", EntryPoint = "SHGetFolderPathW", CharSet = CharSet.Unicode)]
			public static extern int SHGetFolderPathW(IntPtr hwndOwner, int nFolder, IntPtr hToken, uint dwFlags, StringBuilder pszPath);
		}

		protected static string GetCommonFilesPath()
		{
			StringBuilder Home = new StringBuilder(256);
			// The SpecialFolder value is passed as the folder id. The return code is not read;
			// only whether the buffer received any text is checked.
			NativeMethods.SHGetFolderPathW(
				IntPtr.Zero,
				(int)(Environment.SpecialFolder.CommonProgramFilesX86) ,
				IntPtr.Zero,  
				(uint) 0,
				Home);

			if (Home.Length > 0)
			{
				return Home.ToString();
			}

			// 取れない・・ 64bitプロセス上での32bitアプリの時に発生するとの情報アリ
			//x64 OSではCPF, CPF86, CPF64
			// x86 OSではCPFとCPF86
			return Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
		}
	}


}
