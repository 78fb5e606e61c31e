/*
 * Keeps plugin options as flat child elements under a "root" element, read and saved through the
 * platform Configuration for either the private or the shared scope. Settings objects travel as
 * JSON through one shared serializer setup, and DeepCopy clones an object by serializing it and
 * parsing the result back.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using VideoOS.Platform;
using NLog;
using Newtonsoft.Json;
using Spotlight.Model;

namespace Spotlight.Milestone
{
    /// <summary>
    /// Saves settings to XML
    /// </summary>
    internal static class XmlUtility
    {
        /// <summary>
        /// Rebuilds the whole options document. Existing elements are kept, and the element named
        /// key gets the new value, e.g. a=1,b=2 with key b, value 5 saves a=1,b=5. If a name
        /// repeats, only its first value is kept.
        /// </summary>
        internal static void AddToXmlSettings(Guid pluginGuid, string key, string value, bool userPrivate)
        {
            var settingsXml = Configuration.Instance.GetOptionsConfiguration(pluginGuid, userPrivate);
            var settingsDict = new Dictionary<string, string> { { key, value } };

            if (settingsXml != null)
            {
                foreach (XmlElement element in settingsXml)
                {
                    if (!settingsDict.ContainsKey(element.Name))
                        settingsDict.Add(element.Name, element.InnerText);
                    else if (element.Name == key)
                        settingsDict[element.Name] = value;
                }
            }

            var xmlDoc = new XmlDocument();
            var xmlRootElement = xmlDoc.CreateElement("root");
            xmlDoc.AppendChild(xmlRootElement);

            foreach (var item in settingsDict.Keys)
            {
                var xmlElement = xmlDoc.CreateElement(item);
                xmlElement.InnerText = settingsDict[item];
                xmlRootElement.AppendChild(xmlElement);
            }

            Configuration.Instance.SaveOptionsConfiguration(pluginGuid, userPrivate, xmlRootElement);
        }

        internal static string FindConfig(Guid pluginGuid, string key, bool userPrivate)
        {
            var settingsXml = Configuration.Instance.GetOptionsConfiguration(pluginGuid, userPrivate);

            if (settingsXml != null)
            {
                foreach (XmlElement element in settingsXml)
                {
                    // This is a substring match, so the first element whose name merely contains
                    // key is returned. An empty string is returned when none is found.
                    if (element.Name.Contains(key))
                        return element.InnerText;
                }
            }

            return "";
        }

        internal static string GetInnerText(XmlNode xmlNode, string defaultValue)
        {
            // A null node yields defaultValue.
            if (xmlNode == null)
                return defaultValue;
            else
                return xmlNode.InnerText;
        }

        /// <summary>
        /// Wraps one key/value pair as the only child of a new root element.
        /// </summary>
        internal static XmlElement ToXml(string key, string value)
        {
            var xmlDoc = new XmlDocument();
            var xmlRootElement = xmlDoc.CreateElement("root");
            xmlDoc.AppendChild(xmlRootElement);

            var xmlElement = xmlDoc.CreateElement(key);
            xmlElement.InnerText = value;
            xmlRootElement.AppendChild(xmlElement);
            return xmlRootElement;
        }

        /// <summary>
        /// A reference loop raises an error rather than being skipped, and colors go through
        /// ColorJsonConverter.
        /// </summary>
        private static JsonSerializerSettings _serializerSettings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Error,
            Converters =
            {
                new ColorJsonConverter()
            }
        };
        internal static string Serialize<T>(T objectToWrite)
        {
            return JsonConvert.SerializeObject(objectToWrite, _serializerSettings);
        }

        internal static T Deserialize<T>(string stringJson)
        {
            return JsonConvert.DeserializeObject<T>(stringJson, _serializerSettings);
        }

        /// <summary>
        /// The clone shares no references with the original, and only what the JSON setup
        /// serializes is carried over.
        /// </summary>
        public static T DeepCopy<T>(this T self)
        {
            return Deserialize<T>(Serialize(self));
        }
    }
}
