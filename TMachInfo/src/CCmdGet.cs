/*
 * Evaluates XPath expressions against an XML string, such as the SysInfoWMI document built by
 * CInfoWMI.GatherInfo. One method returns the first match's text and the other returns the text of
 * every match. Both parse the XML afresh on every call and return null on any parse or XPath
 * error.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.XPath;
using libTMachInfo;

namespace TMachInfo
{
    public class CCmdGet
    {

        #region Obsolete Code

        /// <summary>
        /// Always returns true without reading or changing its arguments.
        /// </summary>
        private bool GetVerBIOS(ref string sVer, string sInfoWMI)
        {
            return true;
        }

        #endregion Obsolete Code


        // sNameXPATH may contain one or more XPath Expressions
        public string GetValueWMI(string sNameXPATH, string sInfoWMI_XML)
        {
            String sValue = null;
            try
            {
                XmlDocument doc = new XmlDocument();
                // A null resolver stops the parser from fetching external DTDs or entities.
                doc.XmlResolver = null;
                doc.LoadXml(sInfoWMI_XML);

                XmlNode node = doc.SelectSingleNode(sNameXPATH);

                // With no match, node is null, the resulting exception is swallowed, and the
                // method returns null.
                sValue = node.InnerText;
            }
            catch (Exception)
            {
            }
            return sValue;
        }

        //CmdGet -wmi "/SysInfoWMI/Win32_PnPEntity/CreationClassName[.='Win32_PnPDevice'][../DeviceID='MDAS\MDASB1A23040']"
        public string[] GetValuesWMI(string sNameXPATH, string sInfoWMI_XML)
        {
            String[] sValues = null;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(sInfoWMI_XML);

                XmlNodeList nodes = doc.SelectNodes(sNameXPATH);

                // The array is sized from the match count, so every slot gets filled. No match
                // gives an empty array rather than null.
                sValues = new String[nodes.Count];
                Int32 i = 0;

                foreach (XmlNode node in nodes)
                {
                    sValues[i++] = node.InnerText;
                }
            }
            catch (Exception)
            {
            }
            return sValues;
        }
    }
}
