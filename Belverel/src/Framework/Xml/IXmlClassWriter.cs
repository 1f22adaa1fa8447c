using System.Xml;

namespace Belverel.Framework.Xml
{
	/// <summary>
	/// A class that writes itself as XML, for XmlSerialiser.
	/// </summary>
	public interface IXmlClassWriter
	{
		void WriteXml(XmlWriter w);
	}
}
