/*
 * Reads and edits XML configuration documents through XPath. The setters that use Single throw
 * when the path matches no element or more than one, while the key-based setter and AddElement
 * catch every exception and report it as false. The file-based overload loads the file, edits it
 * through the in-memory overload, and saves it back to the same path.
 */
using System;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Linq;

namespace Aggregator.Agent.Core.Extensions
{
    public static class XDocumentExtensions
    {
        /// <summary>
        /// A helper method to add/set a configuration element at the specified xml.xpath location (within the specified xml file)
        /// </summary>
        /// <param name="configFile"></param>
        /// <param name="elementXmlPath"></param>
        /// <param name="value"></param>
        public static void SetConfigElementValue(String configFile, String elementXmlPath, String value)
        {
            // The file is saved only if the edit succeeds, because an exception from Single leaves
            // the file untouched.
            var doc = XDocument.Load(configFile);
            SetConfigElementValue(doc, elementXmlPath, value);
            doc.Save(configFile);
        }

        /// <summary>
        /// A helper method to add/set a configuration element at the specified xml.xpath location (within the specified xml file)
        /// </summary>
        /// <param name="document"></param>
        /// <param name="elementXmlPath"></param>
        public static bool SetConfigElementValue(this XDocument document, String elementXmlPath, String key, String value)
        {
            try
            {
                // For path "/configuration/appSettings" and key "Port", this selects
                // "/configuration/appSettings/add[@key='Port']".
                var withKey = String.Format("{0}/add[@key='{1}']", elementXmlPath, key);
                var element = document.XPathSelectElements(withKey).SingleOrDefault();
                if (element == null)
                {
                    // When no add element has this key, a new one is appended under the element
                    // the path selects.
                    return AddElement(document, elementXmlPath, key, value);
                }
                element.SetAttributeValue("value", value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Throws when the path does not select exactly one element, and also when that element has
        /// no value attribute.
        /// </summary>
        public static void SetConfigElementValue(this XDocument document, String elementXmlPath, String value)
        {
            document.XPathSelectElements(elementXmlPath).Single().Attribute("value").Value = value;
        }

        /// <summary>
        /// With hasattributes false, only matching elements without attributes are considered, and
        /// exactly one must remain to be replaced.
        /// </summary>
        public static void SetConfigElement(this XDocument document, String elementXmlPath, XElement element, bool hasattributes=true)
        {
            if (!hasattributes)
            {
                document.XPathSelectElements(elementXmlPath).Where(x => !x.HasAttributes).Single().ReplaceWith(element);
            }
            else {
                document.XPathSelectElements(elementXmlPath).Single().ReplaceWith(element);
            }
        }

        public static string GetConfigElementValue(this XDocument document, string agentConfigPath, string elementXmlPath)
        {

            return document.XPathSelectElements(elementXmlPath).Single().Attribute("value").Value;
        }
        /// <summary>
        /// Returns the first match, or null when nothing matches, and does not throw on multiple
        /// matches as the setters do.
        /// </summary>
        public static XElement GetConfigElement(this XDocument document, string elementXmlPath, bool hasattributes=true)
        {
            if (!hasattributes)
            {
                return document.XPathSelectElements(elementXmlPath).Where(x => !x.HasAttributes).FirstOrDefault();
            }
            return document.XPathSelectElements(elementXmlPath).FirstOrDefault();
        }

        public static string GetConfigElementValue(this XDocument document, string elementXmlPath)
        {
            return document.XPathSelectElements(elementXmlPath).Single().Attribute("value").Value;
        }

        /// <summary>
        /// When the path selects nothing, parent is null and Add throws, so the method returns
        /// false.
        /// </summary>
        private static bool AddElement(this XDocument document, String elementXmlPath, String key, String value)
        {
            try
            {
                var parent = document.XPathSelectElement(elementXmlPath);
                var add = new XElement("add");
                add.Add(new XAttribute("key", key));
                add.Add(new XAttribute("value", value));
                parent.Add(add);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
