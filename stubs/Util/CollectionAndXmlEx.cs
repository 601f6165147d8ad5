// Stand-in for the vendor's collection and XML extension methods: only those that the Reporter calls.
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace JetBrains.Util
{
  public static class CollectionAndXmlEx
  {
    public static IEnumerable<T> SelectMany<T>(this IEnumerable<IEnumerable<T>> source)
    {
      return source.SelectMany(items => items);
    }

    /// <summary>
    /// The first child element with the given name, or null.
    /// </summary>
    public static XmlElement SelectSingleElement(this XmlNode node, string name)
    {
      return node.SelectElements(name).FirstOrDefault();
    }

    public static IEnumerable<XmlElement> SelectElements(this XmlNode node, string name)
    {
      return node.ChildNodes.OfType<XmlElement>().Where(element => element.Name == name);
    }
  }
}
