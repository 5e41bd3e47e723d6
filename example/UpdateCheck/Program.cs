/*
 * Command-line example that prints the update count, and with two manifest paths also prints each
 * needed file's value and realpath.
 */
using System;
using System.Collections;
using AutoUpdate;

namespace UpdateCheck
{
	/// <summary>
	/// 示例：检查更新并打印需要更新的文件数
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			using (AppUpdater updater = new AppUpdater())
			{
				// With anything but exactly two arguments it runs the self-locating check that
				// also downloads.
				if (args.Length != 2)
				{
					Console.WriteLine(updater.CheckForUpdate());
					return;
				}
				Hashtable list;
				Console.WriteLine(updater.CheckForUpdate(args[0], args[1], out list));
				for (int i = 0; i < list.Count; i++)
				{
					string[] param = (string[])list[i];
					Console.WriteLine(param[0] + " " + param[1]);
				}
			}
		}
	}
}
