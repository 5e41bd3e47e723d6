/*
 * xUnit tests for AppUpdater that build manifests in temporary folders and serve them from a local
 * HttpListener. They cover file-to-file comparison, including the numeric version order and the -1
 * cases, repeated downloads, the absence of a server, and a full run of the example exe under
 * mono.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace AutoUpdate.Tests
{
	public class AppUpdaterTests
	{
		/// <summary>
		/// A manifest with the given UpdateUrl and (value, realpath) pairs.
		/// </summary>
		static string Manifest(string url, params string[] pairs)
		{
			// Values are inserted without escaping, so test data must avoid XML special
			// characters.
			StringBuilder xml = new StringBuilder("<files><UpdateUrl>" + url + "</UpdateUrl>");
			for (int i = 0; i < pairs.Length; i += 2)
			{
				xml.Append("<attr value=\"" + pairs[i] + "\" realpath=\"" + pairs[i + 1] + "\" />");
			}
			return xml.Append("</files>").ToString();
		}

		static string TempFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		static string FreeUrl()
		{
			// Port 0 makes the OS choose a free port; the listener is stopped at once so
			// HttpListener can bind that port afterwards.
			TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
			tcp.Start();
			int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
			tcp.Stop();
			return "http://127.0.0.1:" + port + "/";
		}

		/// <summary>
		/// Serves body at every path of url until the listener is closed.
		/// </summary>
		static HttpListener Serve(string url, string body)
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(url);
			listener.Start();
			byte[] bytes = Encoding.UTF8.GetBytes(body);
			// A background thread so it cannot keep the test process alive; GetContext throws once
			// the listener is disposed, which ends the loop through the empty catch.
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						HttpListenerContext context = listener.GetContext();
						// Setting the length makes ContentLength positive on the client, which
						// DownAutoUpdateFile requires before it downloads.
						context.Response.ContentLength64 = bytes.Length;
						context.Response.OutputStream.Write(bytes, 0, bytes.Length);
						context.Response.Close();
					}
				}
				catch
				{
				}
			}) { IsBackground = true }.Start();
			return listener;
		}

		/// <summary>
		/// Against the local manifest in the first test, a.dll is unchanged, b.dll goes from 1.0 to
		/// 2.0, and new.dll is missing.
		/// </summary>
		static readonly string ServerManifest = Manifest("http://127.0.0.1:8765/",
			"a.dll", "1.0/a.dll", "b.dll", "2.0/b.dll", "new.dll", "1.0/new.dll");

		[Fact]
		public void CheckForUpdateListsNewAndNewerFiles()
		{
			string folder = TempFolder();
			string server = Path.Combine(folder, "server.xml");
			string local = Path.Combine(folder, "local.xml");
			File.WriteAllText(server, ServerManifest);
			File.WriteAllText(local, Manifest("http://127.0.0.1:8765/", "a.dll", "1.0/a.dll", "b.dll", "1.0/b.dll"));
			using (AppUpdater updater = new AppUpdater())
			{
				Hashtable list;
				Assert.Equal(2, updater.CheckForUpdate(server, local, out list));
				Assert.Equal(new[] { "b.dll", "2.0/b.dll", null }, (string[])list[0]);
				Assert.Equal(new[] { "new.dll", "1.0/new.dll", null }, (string[])list[1]);
				// The second round checks numeric order: 1.10 beats 1.9 although a plain string
				// comparison would rank it lower, and 9 loses to 10, so exactly one entry is
				// expected.
				File.WriteAllText(local, Manifest("http://127.0.0.1:8765/", "a.dll", "1.9/a.dll", "b.dll", "10/b.dll"));
				File.WriteAllText(server, Manifest("http://127.0.0.1:8765/", "a.dll", "1.10/a.dll", "b.dll", "9/b.dll"));
				Assert.Equal(1, updater.CheckForUpdate(server, local, out list));
				Assert.Equal(new[] { "a.dll", "1.10/a.dll", null }, (string[])list[0]);
				// A missing manifest on either side gives -1.
				Assert.Equal(-1, updater.CheckForUpdate(server, Path.Combine(folder, "none.xml"), out list));
				Assert.Equal(-1, updater.CheckForUpdate(Path.Combine(folder, "none.xml"), local, out list));
			}
		}

		[Fact]
		public void DownAutoUpdateFileSavesTheServedManifest()
		{
			string url = FreeUrl();
			string folder = Path.Combine(TempFolder(), "down");
			string file = Path.Combine(folder, "appxmlfile.xml");
			using (Serve(url, ServerManifest))
			using (AppUpdater updater = new AppUpdater())
			{
				updater.UpdaterUrl = url + "appxmlfile.xml";
				updater.DownAutoUpdateFile(folder);
				Assert.Equal(ServerManifest, File.ReadAllText(file));
				// Each check must release its connection, or later ones stall.
				int saved = 0;
				// Runs on its own thread so the bounded Join below turns a hang into a failed
				// assertion; Join also makes the writes to saved visible to this thread.
				Thread repeat = new Thread(() =>
				{
					for (int i = 0; i < 4; i++)
					{
						File.Delete(file);
						updater.DownAutoUpdateFile(folder);
						saved += File.Exists(file) ? 1 : 0;
					}
				}) { IsBackground = true };
				repeat.Start();
				Assert.True(repeat.Join(TimeSpan.FromSeconds(20)));
				Assert.Equal(4, saved);
			}
		}

		[Fact]
		public void DownAutoUpdateFileWithNoServerLeavesNoFile()
		{
			string folder = Path.Combine(TempFolder(), "down");
			using (AppUpdater updater = new AppUpdater())
			{
				// Nothing listens on this free port, so the request fails and the swallowed error
				// leaves only the created folder.
				updater.UpdaterUrl = FreeUrl() + "appxmlfile.xml";
				updater.DownAutoUpdateFile(folder);
			}
			Assert.True(Directory.Exists(folder));
			Assert.Empty(Directory.GetFiles(folder));
		}

		/// <summary>
		/// CheckForUpdate() reads appxmlfile.xml beside the running program, so this runs the built example under mono.
		/// </summary>
		[Fact]
		public void CheckForUpdateCountsFilesOfTheDownloadedManifest()
		{
			string url = FreeUrl();
			string built = AppDomain.CurrentDomain.BaseDirectory;
			string folder = TempFolder();
			foreach (string file in new[] { "UpdateCheck.exe", "AutoUpdate.dll", "libKernel32.so" })
			{
				File.Copy(Path.Combine(built, file), Path.Combine(folder, file));
			}
			string manifest = File.ReadAllText(Path.Combine(built, "appxmlfile.xml"));
			// The built manifest is pointed at the local server, and its AutoUpdate.dll entry is
			// lowered to 1.9.
			File.WriteAllText(Path.Combine(folder, "appxmlfile.xml"), manifest.Replace("http://127.0.0.1:8765/", url).Replace("1.0/AutoUpdate.dll", "1.9/AutoUpdate.dll"));
			ProcessStartInfo start = new ProcessStartInfo("mono", "UpdateCheck.exe");
			start.WorkingDirectory = folder;
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			// Redirects APPDATA so the clusterupdate folder is created inside the temporary
			// folder.
			start.EnvironmentVariables["APPDATA"] = Path.Combine(folder, "appdata");
			// Lets mono accept the backslash-separated paths the updater builds.
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			string output;
			using (Serve(url, Manifest(url, "UpdateCheck.exe", "1.1/UpdateCheck.exe", "AutoUpdate.dll", "1.10/AutoUpdate.dll", "readme.txt", "1.1/readme.txt")))
			using (Process process = Process.Start(start))
			{
				output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				Assert.Equal(0, process.ExitCode);
			}
			// All three served entries count, including AutoUpdate.dll at 1.10 against the local
			// 1.9.
			Assert.Equal("3", output.Trim());
			// The folder name comes from the first attr value of the local manifest, here
			// UpdateCheck.exe.
			Assert.True(File.Exists(Path.Combine(folder, "appdata", "UpdateCheck.exe", "clusterupdate", "appxmlfile.xml")));
		}
	}
}
