/*
 * Turns an XML node into a reference to an object already in ObjectManager, named by the node's
 * object attribute; a missing or empty attribute raises ConfigurationException, and an unknown
 * name fails in the lookup.
 */
using System;
using System.Xml;

namespace Styx.Configuration
{
  class ObjectReferenceFactory : IFactory<object, XmlNode>
  {
    #region IFactory<object,XmlNode> Members

    public object Create(XmlNode data)
    {
      if (data == null)
        throw new NullReferenceException();

      if ((data.Attributes["object"] == null) ||
          (data.Attributes["object"].Value == ""))
        throw new ConfigurationException(String.Format(Properties.Resources.Tmp_AttributeIsNotPresented, "object"));

      return ObjectManager.GetObject(data.Attributes["object"].Value);
    }

    #endregion
  }
}
