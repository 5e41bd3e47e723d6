/*
 * Decides which files of an application need updating by comparing two XML manifests whose attr
 * elements each carry a value (the file key) and a realpath (a path that includes the version).
 * The overload taking two paths compares given manifest files and returns the entries to fetch.
 * The parameterless overload reads appxmlfile.xml beside the program, downloads the server
 * manifest into a folder under APPDATA through DownAutoUpdateFile, and only counts. Both overloads
 * treat a server entry as needed when its value is absent locally or its realpath ranks higher
 * after PadVersion zero-pads every digit run.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;
using System.Windows.Forms;

namespace AutoUpdate
{
	/// <summary>
	/// Must be disposed, as the using blocks in the example and tests do; Dispose releases the
	/// inner component and closes the handle.
	/// </summary>
	public class AppUpdater: IDisposable
	{
		/// <summary>
		/// Never assigned in the shown code, so it still holds IntPtr.Zero when Dispose closes it.
		/// </summary>
		private IntPtr    handle;
		private bool     bIsDisposed = false;
		/// <summary>
		/// Created in the constructor and released only on the managed path of Dispose.
		/// </summary>
		private Component component;
		
		/// <summary>
		/// Under mono this import has to resolve to a native library placed beside the program,
		/// which the tests copy alongside the exe.
		/// </summary>
		[DllImport("Kernel32")]
		private extern static Boolean CloseHandle(IntPtr handle);
		
		//auto updater url
		private string updaterUrl;
		/// <summary>
		/// DownAutoUpdateFile downloads from this address, so it must be set first; the
		/// parameterless CheckForUpdate sets it from the local manifest.
		/// </summary>
		public string UpdaterUrl
		{
			get{return updaterUrl;}
			set{updaterUrl = value;}
		}

        public AppUpdater()
        {
			component = new Component();
        }
		
		/// <summary>
		/// Dispose()调用由垃圾收集器(GC)管理的对象的Dispose方法。
		/// </summary>
		public void Dispose()
		{
			//调用带参数的Dispose方法   释放资源
			Dispose(true);
			//垃圾回收器(GC)不再调用对象终结器	
			GC.SuppressFinalize(this);
		}

        /// <summary>
        /// Dispose(bool disposing)执行故构操作
        /// Dispose方法的默认实现调用该方法	
		/// <param name="disposing">
		/// True:释放托管和非托管资源	
		/// False:仅释放非托管资源
		/// </param>
        /// 
        /// </summary>
		private void Dispose(bool disposing)
		{
            //确定是否为释放状态
			if( !this.bIsDisposed )
			{
				// Only the public Dispose() calls this method, and it always passes true, so the
				// component is released on the first call.
				if( disposing )
				{
                     //释放其他对象占用的资源
					component.Dispose();
				}
				
				// Release unmanaged resources. If disposing is false, 
				// only the following code is executed.

				CloseHandle( handle );
				handle = IntPtr.Zero;

				// Note that this is not thread safe.
				// Another thread could start disposing the object
				// after the managed resources are disposed,
				// but before the disposed flag is set to true.
				// If thread safety is necessary, it must be
				// implemented by the client.
			}
			
			// Set outside the if block, so a second Dispose call skips both the component release
			// and CloseHandle.
			bIsDisposed = true;
		}
		
		
        /// <summary>
        /// 检查是否有新的更新
        /// </summary>
        /// <param name="serverXmlFile">服务器描述文件路径</param>
        /// <param name="localXmlFile">本地描述文件路径</param>
        /// <param name="updateFileList">更新文件的hashtable(params: key:序号;value:参数数组
        /// eg:{ {value,realpath（带版本路径）,null}
        /// , {…} })
        /// </param>
        /// <returns>需要更新的文件数，－1代表描述文件不存在</returns>
        public int CheckForUpdate(string serverXmlFile, string localXmlFile, out Hashtable updateFileList)
        {
            // Assigned before the existence check, so callers get an empty table rather than null
            // when -1 is returned.
            updateFileList = new Hashtable();

            if (!File.Exists(localXmlFile) || !File.Exists(serverXmlFile))
            {
                return -1;
            }

            XmlFiles serverFile = new XmlFiles(serverXmlFile);

            XmlFiles localXmlFiles = new XmlFiles(localXmlFile);

            // Selects every attr element anywhere below the root files element, in document order.
            XmlNodeList serverAttr = serverFile.GetNodeList("/files/descendant::attr");

            XmlNodeList localAttr = localXmlFiles.GetNodeList("/files/descendant::attr");

            int index = 0;

            int serverindex = 0;
            int localindex = 0;
            int findindex = -1;

            string[] param = null;
            string ServerValue = null;
            string ServerPath = null;
            ArrayList localList = null;
            bool bfind = false;
            while (serverindex < serverAttr.Count)
            {
                // A new array for each server entry, because the table keeps a reference to it;
                // element 2 is never filled and stays null.
                param = new string[3];

                ServerValue = serverAttr.Item(serverindex).Attributes["value"].Value.Trim();
                ServerPath = serverAttr.Item(serverindex).Attributes["realpath"].Value.Trim();

                // Rebuilt for every server entry as a flat list [value0, realpath0, value1,
                // realpath1, ...], so the realpath matching the value at position i is at i+1.
                localList = new ArrayList();
                localindex = 0;
                while (localindex < localAttr.Count)
                {
                    localList.Add(localAttr.Item(localindex).Attributes["value"].Value.Trim());
                    localList.Add(localAttr.Item(localindex).Attributes["realpath"].Value.Trim());
                    localindex++;
                }

                // An exact, case-sensitive match on the trimmed value; -1 means the file is new to
                // this installation.
                findindex = localList.IndexOf(ServerValue);
                bfind = findindex != -1;

                if (!bfind)
                {
                    param[0] = ServerValue;
                    //url
                    param[1] = ServerPath;
                    // Keys run 0, 1, 2, ... without gaps, which lets callers read list[i] for i
                    // below Count, as the example does.
                    updateFileList.Add(index, param);
                    index++;
                }
                else
                {

                    if (findindex > -1)
                    {
                        // Culture-aware string comparison of the padded paths. For example, server
                        // 1.10/a.dll against local 1.9/a.dll compares the padded 10 with the
                        // padded 09, so the server entry is newer; server 9/b.dll against local
                        // 10/b.dll is not.
                        bfind = PadVersion(ServerPath).CompareTo(PadVersion(localList[findindex + 1].ToString())) > 0;

                        if (bfind)
                        {
                            param[0] = ServerValue;
                            param[1] = ServerPath;
                            updateFileList.Add(index, param);
                            index++;
                        }

                    }
                   
                }

                serverindex++;


            }


            // Equals the number of entries added to updateFileList.
            return index;
        }

		
		/// <summary>
		/// 检查更新
		/// </summary>
		/// <returns>返回需要更新的文件数，－1代表描述文件不存在</returns>
		public int CheckForUpdate()
		{
			string path        = null;
			XmlFiles xfile     = null;
			// The local manifest is always looked up next to the running executable, whatever the
			// working directory is.
			path = Application.StartupPath+@"\appxmlfile.xml";

			XmlFiles localxFile     = null;
			if(!File.Exists(path))
			{
				return -1;
			}

			localxFile = new XmlFiles(path);

			string updatexml;
			// The first attr value in the local manifest names the per-application folder, so the
			// server copy lands at APPDATA\<value>\clusterupdate\appxmlfile.xml.
			updatexml = Environment.GetEnvironmentVariable("APPDATA") + "\\" + localxFile.FindNode("/files/descendant::attr").Attributes["value"].Value + "\\clusterupdate";
			this.UpdaterUrl = localxFile.GetNodeValue("/files/UpdateUrl") + "appxmlfile.xml";
			// Download errors are swallowed inside, so a manifest left there by an earlier run is
			// still compared if this download fails.
			this.DownAutoUpdateFile(updatexml);
			updatexml = updatexml +"\\appxmlfile.xml";

			if(!File.Exists(updatexml))
			{
				return -1;
			}

			xfile = new XmlFiles(updatexml);
			XmlNodeList serverAttr=xfile.GetNodeList("/files/descendant::attr");
			XmlNodeList localAttr=localxFile.GetNodeList("/files/descendant::attr");

			int    index=0;
			bool    needUpdate=false;
			string serverValue=null;
			string serverPath=null;
			ArrayList locallist=null;
			int serverIndex=0;
			while(serverIndex<serverAttr.Count)
			{
				serverValue=serverAttr.Item(serverIndex).Attributes["value"].Value.Trim();
				serverPath=serverAttr.Item(serverIndex).Attributes["realpath"].Value.Trim();

				locallist=new ArrayList();
				int templocalindex=0;
				while(templocalindex<localAttr.Count)
				{
					locallist.Add(localAttr.Item(templocalindex).Attributes["value"].Value.Trim());
					locallist.Add(localAttr.Item(templocalindex).Attributes["realpath"].Value.Trim());
					templocalindex++;
				}

				int findIndex=locallist.IndexOf(serverValue);
				needUpdate=findIndex==-1;

				if(needUpdate)
				{
					index++;
				}else
				{
					if(findIndex>-1)
					{
						// Same newer-version rule as the overload that takes file paths, but
						// matches are only counted and no list is built.
						needUpdate=string.Compare(PadVersion(serverPath),PadVersion(locallist[findIndex+1].ToString()))>0;

						if(needUpdate)
						{
							index++;
						}
					}
				}

				serverIndex++;
			}

			return index;
		}

		/// <summary>
		/// 版本路径中的数字补零到同一长度，使版本按数值比较
		/// </summary>
		private static string PadVersion(string path)
		{
			// Each digit run is left-padded to 20 digits, so 1.9 becomes nineteen zeros plus 1,
			// then a dot, then nineteen zeros plus 9, and the string order then matches the
			// numeric order. Runs longer than 20 digits are not shortened.
			return Regex.Replace(path, @"\d+", m => m.Value.PadLeft(20, '0'));
		}

		public void DownAutoUpdateFile(string downpath)
		{
			string app=downpath+"\\appxmlfile.xml";

			 
			// The folder is created even when the download then fails, so callers may find an
			// empty directory.
			if(!Directory.Exists(downpath))
			{
				Directory.CreateDirectory(downpath);
			}
			
			try{
                System.Net.WebRequest myWebRequest1 = System.Net.WebRequest.Create(UpdaterUrl);

                System.Net.WebResponse myWebResponse1 = myWebRequest1.GetResponse();

                // ContentLength is -1 when the server sends no length, so only responses that
                // declare a positive length lead to a download.
                bool hasContent = (myWebResponse1.ContentLength > 0);
                // Closed before the second request so its connection is released; WebClient then
                // makes its own request for the body.
                myWebResponse1.Close();

                if (hasContent)
                {
                    // A failed download is ignored, and so is a failed first request in the outer
                    // try; the caller learns of either only by checking whether the file exists.
                    try
                    {
                        System.Net.WebClient wb = new System.Net.WebClient();
                        wb.DownloadFile(UpdaterUrl, app);
                    }
                    catch
                    { }
                }
			}catch{
			}
			
			return;
		}
    
	}

}
