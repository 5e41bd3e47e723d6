/*
 * Wraps an XmlDocument loaded once in the constructor and answers XPath queries against it for
 * AppUpdater.
 */
using System.Xml;

namespace AutoUpdate
{
	/// <summary>
	/// 读取XML描述文件
	/// </summary>
	public class XmlFiles
	{
		private XmlDocument document = new XmlDocument();

		public XmlFiles(string xmlFile)
		{
			document.Load(xmlFile);
		}

		/// <summary>
		/// 取得符合XPath的节点列表
		/// </summary>
		public XmlNodeList GetNodeList(string xpath)
		{
			return document.SelectNodes(xpath);
		}

		/// <summary>
		/// 取得符合XPath的第一个节点
		/// </summary>
		public XmlNode FindNode(string xpath)
		{
			return document.SelectSingleNode(xpath);
		}

		/// <summary>
		/// 取得节点的文本
		/// </summary>
		public string GetNodeValue(string xpath)
		{
			// Takes the text of the first match only; a path that matches nothing leaves FindNode
			// with no node to read.
			return FindNode(xpath).InnerText;
		}
	}
}
