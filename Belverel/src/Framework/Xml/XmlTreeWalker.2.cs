using System.Xml;

namespace Belverel.Framework.Xml
{
	/// <summary>
	/// Walks an xml string calling the caller with the name of the found node
	/// and the appropriate XmlReader allowing for easier field rendering
	/// </summary>
	public class XmlTreeWalker
	{
		public delegate int WalkCallback(string Name,XmlReader r);
		public delegate int WalkCallbackWithPath(string Path,string Name,XmlReader r);

		string[] tree = new string[50];

		public XmlTreeWalker()
		{
		}

		public void WalkXml(XmlString xmlString,WalkCallbackWithPath callback)
		{		
			XmlReader r = xmlString.GetXmlReader();
			WalkXml(r,callback);
			r.Close();
		}

		public void WalkXml(string fileName,WalkCallbackWithPath callback)
		{		
			XmlTextReader r = new XmlTextReader(fileName);
			// With no resolver, external DTDs and entities are not fetched.
			r.XmlResolver = null;
			WalkXml(r,callback);
			r.Close();
		}

		public void WalkXml(XmlString xmlString,WalkCallback callback)
		{		
			XmlReader r = xmlString.GetXmlReader();
			WalkXml(r,callback);
			r.Close();
		}

		public void WalkXml(string fileName,WalkCallback callback)
		{		
			XmlTextReader r = new XmlTextReader(fileName);
			r.XmlResolver = null;
			WalkXml(r,callback);
			r.Close();
		}
		
		public void WalkXml(XmlReader r,WalkCallbackWithPath callback)
		{						
			if (r == null)
				return;

			if (r.EOF)
				return;

			while (true)
			{
				int Skip=0;

				if (r.NodeType == XmlNodeType.Element)
				{
					// Remembers each element name by depth so that later elements can build their
					// path.
					tree[r.Depth] = r.Name;

					if (callback != null)
					{
						string s;

						// The path covers only the ancestors. For example, for c in
						// <a><b><c/></b></a> it is "a\b", and for the root it is empty.
						s = string.Join( "\\" , tree , 0 , r.Depth );
						Skip = callback( s , r.Name , r );
					}	
				}

				if (r.EOF)
					return;
				
				// A nonzero return means the callback has moved the reader itself. If it has not,
				// the same node is reported again.
				if (Skip == 0)
					r.Read();
			}
		}

		public void WalkXml(XmlReader r,WalkCallback callback)
		{						
			if (r == null)
				return;

			if (r.EOF)
				return;

			while (true)
			{
				int Skip=0;

				if (r.NodeType == XmlNodeType.Element)
				{
					if (callback != null)
						Skip = callback( r.Name , r );
				}

				if (r.EOF)
					return;

				if (Skip == 0)
					r.Read();
			}
		}
	}

	
}
