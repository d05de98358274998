using System;
using System.Diagnostics;
namespace SelmeVio.Support.CommonAPI
{
	/// <summary>
	/// 进程帮助类，用于判断进程是否已经存在
	/// </summary>
	public  class ProcessHelper
	{
        /// <summary>
        /// 获取当前程序已运行的实例
        /// </summary>
        public static System.Diagnostics.Process GetRunningInstance()
        {
            Process current = Process.GetCurrentProcess();
            // Processes are found by name, then kept only if they run from this process's executable
            // file.
            Process[] processes = Process.GetProcessesByName(current.ProcessName);

            //Loop through the running processes in with the same name 
            foreach (Process process in processes)
            {
                //Ignore the current process 
                if (process.Id != current.Id)
                {
                    //Make sure that the process is running from the exe file. 
                    if (process.MainModule.FileName == current.MainModule.FileName)
                    {
                        //Return the other process instance.  
                        return process;
                    }
                }
            }

            //No other instance was found, return null.  
            return null; 

        }

        /// <summary>
        /// 判断是否当前程序是否已经运行
        /// </summary>
        public static bool IsHaveRun()
        {
            Process current=Process.GetCurrentProcess();
            Process[] processes = Process.GetProcessesByName(current.ProcessName);
            //Loop through the running processes in with the same name 
            foreach (Process process in processes)
            {
                //Ignore the current process 
                if (process.Id != current.Id)
                {
                    // True on the first other process with this name, wherever its executable
                    // lives.
                    return true;
                }
            }

            //No other instance was found, return false.  
            return false; 
        }
		
	}
}
