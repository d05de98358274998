using System;
using System.IO;


namespace SelmeVio.Support.CommonAPI
{
    /// <summary>
    /// 记录日志方法
    /// </summary>
    public class TextLogHelper
    {

        #region 成员变量

        /// <summary>
        /// 日志文件夹名称
        /// </summary>
        public static string LogFolder = System.Configuration.ConfigurationSettings.AppSettings["LogFolder"];

        /// <summary>
        /// 日志文件物理文件夹
        /// </summary>
        public static string PhysicalLogFolder = TextLogHelper.ConvertToFullPath(TextLogHelper.LogFolder);
        #endregion

        /// <summary>
        /// 设置文件的物理路径
        /// </summary>
        /// <param name="logFolder">文件夹路径</param>
        public static void SetPhysicalLogFolder(string logFolder)
        {
            PhysicalLogFolder = TextLogHelper.ConvertToFullPath(logFolder);
        }

        #region ExecuteLog方法
        /// <summary>
        /// Execute simple log
        /// </summary>
        /// <param name="prefix">Prefix</param>
        /// <param name="suffix">Suffix</param>
        /// <param name="logMessage">Log msg</param>
        /// <param name="isConsole">		    Is write to console</param>
        public static void ExecuteSimpleLog(string prefix, string suffix, string logMessage, bool isConsole) {
			// Every call checks the folder, so deleting it while running does no harm.
			if (!Directory.Exists(PhysicalLogFolder))
			{
				//create error directory
				Directory.CreateDirectory(PhysicalLogFolder);
			}
			if (isConsole) {
				Console.WriteLine(logMessage);
			}

			//create log file
			//prefixYYYYMMDDsuffix.txt
			StreamWriter writer = File.AppendText(PhysicalLogFolder + prefix + DateTime.Now.Date.ToString("yyyyMMdd") + suffix + ".txt");
			try
			{
				writer.WriteLine("{0}", logMessage);
				writer.Flush();
			}
			finally
			{
				// The writer is closed even if a write throws; concurrent calls can still clash over
				// the file.
				writer.Close();	
			}
		}

		/// <summary>
		/// Execute log
		/// </summary>
		/// <param name="prefix">Prefix</param>
		/// <param name="suffix">Suffix</param>
		/// <param name="logMessage">Log msg</param>
		/// <param name="isConsole">		    Is write to console</param>
		public static void ExecuteLog(string prefix, string suffix, string logMessage, bool isConsole) 
		{
			if (!Directory.Exists(PhysicalLogFolder))
			{
				//create error directory
				Directory.CreateDirectory(PhysicalLogFolder);
			}
			if (isConsole) 
			{
				Console.WriteLine(logMessage);
			}

			//create log file
			//prefixYYYYMMDDsuffix.txt
			StreamWriter writer = File.AppendText(PhysicalLogFolder + prefix + DateTime.Now.Date.ToString("yyyyMMdd") + suffix + ".txt");
			try
			{
				writer.Write("Log Entry : ");				
				// The time is read separately from the file date, so an entry written at midnight may
				// land in the previous day's file.
				writer.WriteLine("{0} {1}",DateTime.Now.ToLongTimeString(),DateTime.Now.ToLongDateString());			
				writer.WriteLine("{0}", logMessage);
		        writer.WriteLine("-------------------------------------------------------");			
				writer.Flush();
			}
			finally
			{
				writer.Close();	
			}
		}


        /// <summary>
        /// Execute log
        /// </summary>
        /// <param name="logMessage">Log msg</param>
        /// <param name="isConsole">		    Is write to console</param>
        public static void ExecuteLog(string logMessage, bool isConsole)
        {
            ExecuteLog("", "", logMessage, isConsole);
        }

        /// <summary>
        /// Execute log
        /// </summary>
        /// <param name="logMessage">Log msg</param>
        public static void ExecuteLog(string logMessage)
        {
            ExecuteLog(logMessage, true);

        }

        /// <summary>
        /// Execute prefix log
        /// </summary>
        /// <param name="prefix">Prefix</param>
        /// <param name="logMessage">Log msg</param>
        /// <param name="isConsole">		    Is write to console</param>
        public static void ExecutePrefixLog(string prefix, string logMessage, bool isConsole)
        {
            ExecuteLog(prefix, "", logMessage, isConsole);
        }


        /// <summary>
        /// Execute suffix log
        /// </summary>
        /// <param name="suffix">Suffix</param>
        /// <param name="logMessage">Log msg</param>
        /// <param name="isConsole">		    Is write to console</param>
        public static void ExecuteSuffixLog(string suffix, string logMessage, bool isConsole)
        {
            ExecuteLog("", suffix, logMessage, isConsole);
        }
        #endregion

        /// <summary>
        /// Execute error log
        /// </summary>
        /// <param name="logMessage">Log msg</param>
        /// <param name="isConsole">		    Is write to console</param>
        public static void ExecuteErrorLog(string logMessage, bool isConsole)
        {
            ExecuteSuffixLog("error", logMessage, isConsole);
        }

        /// <summary>
        /// Execute error log
        /// </summary>
        /// <param name="logMessage">Log msg</param>
        public static void ExecuteErrorLog(string logMessage)
        {
            ExecuteErrorLog(logMessage, true);
        }

        /// <summary>
        /// Execute sql log
        /// </summary>
        /// <param name="logMessage">Log msg</param>
        /// <param name="isConsole">		    Is write to console</param>
        public static void ExecuteSqlLog(string logMessage, bool isConsole)
        {
            ExecuteSuffixLog("sql", logMessage, isConsole);
        }

        /// <summary>
        /// Execute sql log
        /// </summary>
        /// <param name="logMessage">Log msg</param>
        public static void ExecuteSqlLog(string logMessage)
        {
            ExecuteSqlLog(logMessage, true);
        }
        
        /// <summary>
        /// Convert to full path
        /// </summary>
        /// <param name="path">Path</param>
        /// <returns>Path</returns>
        public static string ConvertToFullPath(string path)
        {
            if (path == null || path == string.Empty)
            {
                // A null or empty path falls back to "log\".
                path = "log\\";
            }
            //处理路径
            if (!(path.EndsWith("/") || path.EndsWith("\\"))) {
                // The separator added is the one the path already uses; a path with neither gets a
                // backslash.
                if (path.IndexOf("\\") > -1) {
                    path += "\\";
                } else if (path.IndexOf("/") > -1) {
                    path += "/";
                } else {
                    path += "\\";
                }
            }


            if (Path.IsPathRooted(path)) {
                return path;
            } else {

				string baseDirectory = "";
				try
				{
					string basedir = AppDomain.CurrentDomain.BaseDirectory;
					if (basedir != null) {
						// BaseDirectory is turned into a Uri and only local file paths are used;
						// any failure leaves it empty.
						Uri baseUri = new Uri(basedir);
						if (baseUri.IsFile) {
							baseDirectory = baseUri.LocalPath;
						}
					}
				}
				catch
				{
				} 

				if ((baseDirectory != null) && (baseDirectory.Length > 0)) {
                    // we're requesting a relative directory, so allow for a path that is relative
                    // to either the Web app virtual path, or to the application executable file
                    
                    return Path.GetFullPath(Path.Combine(baseDirectory, path));
                } else {
                    // an error will most likely result here, but it's to be expected when the 
                    // software is being run without a set BaseDirectory. (i.e. tests being run
                    // through NUnit or TestDriven.NET

                    return Path.GetFullPath(path);
                }
				
			}
        }

		#region ExamineAssemblyInfos
		/// <summary>
		/// 检查当前用户代理的程序集信息
		/// </summary>
		/// <returns>检查当前用户代理的程序集信息</returns>
		public static string ExamineAssemblyInfos(bool isWebApplication) 
		{
			string infos = string.Empty;
			DirectoryInfo dir = new DirectoryInfo(GetAssemblyBaseDirectory(isWebApplication));
			FileInfo[] files = dir.GetFiles();
			foreach (FileInfo fileInfo in files) {
				infos += string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\r\n", fileInfo.Name, fileInfo.Length, System.Diagnostics.FileVersionInfo.GetVersionInfo(fileInfo.FullName).FileVersion, fileInfo.CreationTime, fileInfo.LastAccessTime, fileInfo.LastWriteTime);
			}
			return infos;
		}

		/// <summary>
		/// 获取程序基础目录
		/// </summary>
		/// <param name="isWebApplication">是否是web应用程序</param>
		/// <returns>程序基础目录</returns>
		public static string GetAssemblyBaseDirectory(bool isWebApplication) 
		{
			// Web applications keep their assemblies in the Bin subfolder of the base directory.
			return AppDomain.CurrentDomain.BaseDirectory + (isWebApplication ? "Bin\\" : "");
		}

		/// <summary>
		/// 判断是否是web应用程序
		/// </summary>
		/// <returns>isWebApplication</returns>
		public static bool IsWebApplication() 
		{
			// Guesses web hosting by the working directory differing from the base directory; a
			// console app started elsewhere also returns true.
			return (Environment.CurrentDirectory.TrimEnd('\\', '/') != AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/'));
		}
		#endregion

	}
}
