/*
 * Builds one indented XML document describing the machine. The SysInfoWMI root holds one element
 * per WMI class queried, each filled with that class's non-null property values, then an element
 * of OS, first-boot and culture details. The public GatherInfo drives both private writers in turn
 * on one XmlTextWriter over a MemoryStream. It then decodes the stream as UTF-8 into the caller's
 * string.
 */
using System;
using System.Text;
using System.Management;
using System.IO;
using System.Xml;

namespace TMachInfo
{
    public class CInfoWMI
    {
        /// <summary>
        /// Writes OS version, service pack, first-boot date and its source, a fixed SKU text and
        /// the current culture under one element. Always returns true.
        /// </summary>
        private Boolean GatherInfoMiscDORRIVIA(ref XmlTextWriter xWriter)
        {
            CFirstBoot FB = new CFirstBoot();
            xWriter.WriteStartElement("DORRIVIA");
            xWriter.WriteElementString("VerOS", System.Environment.OSVersion.Version.ToString());
            xWriter.WriteElementString("VerStringOS", System.Environment.OSVersion.VersionString);
            xWriter.WriteElementString("ServicePackOS", System.Environment.OSVersion.ServicePack.ToString());
            xWriter.WriteElementString("DateBootFirst", FB.getDateFirstBoot());
            // Read after getDateFirstBoot on the line above, because that call is what sets
            // Source.
            xWriter.WriteElementString("DateBootFirstSource", FB.Source);
            xWriter.WriteElementString("SKU", "StockKeepingUnit.TBD");
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            System.Globalization.CultureInfo ci = asm.GetName().CultureInfo;
            // Writes the running thread's current culture, e.g. "en-US".
            xWriter.WriteElementString("CultureInfo", System.Globalization.CultureInfo.CurrentCulture.ToString());
            xWriter.WriteEndElement();
            return true;
        }

        /// <summary>
        /// Queries every instance of the class in the default WMI namespace and writes each
        /// non-null property as an element named after it, with its qualifiers and Type as
        /// attributes. Properties of all instances sit side by side under one class element, so a
        /// name can repeat. WMI errors propagate to the caller.
        /// </summary>
        private Boolean GatherInfo(ref XmlTextWriter xWriter, String sSectionWin32)
        {
            String sQueryWMI = String.Format("SELECT * from {0}", sSectionWin32);
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(sQueryWMI);
            xWriter.WriteStartElement(sSectionWin32);

            foreach (ManagementObject wmiObject in searcher.Get())
            {
                foreach (PropertyData pdProperty in wmiObject.Properties)
                {
                    if (pdProperty.Value != null)
                    {
                        xWriter.WriteStartElement(pdProperty.Name.ToString());
                        foreach (QualifierData qdValue in pdProperty.Qualifiers)
                        {
                            xWriter.WriteAttributeString(qdValue.Name.ToString(), qdValue.Value.ToString());
                        }
                        string sType = pdProperty.Type.ToString();
                        xWriter.WriteAttributeString("Type", pdProperty.Type.ToString());
                        // Attributes must precede content, so Type and IsArray are written before
                        // any children. Only string arrays get their items, as child elements
                        // named "String": a two-item array gives Length="2" and two String
                        // children. Other arrays keep only their attributes.
                        if (pdProperty.IsArray)
                        {
                            xWriter.WriteAttributeString("IsArray", pdProperty.IsArray.ToString());
                            if (sType == "String")
                            {
                                object[] values = (object[])pdProperty.Value;
                                xWriter.WriteAttributeString("Length", values.Length.ToString());
                                for (int i = 0; i < values.Length; i++)
                                {
                                    xWriter.WriteElementString(sType, values[i].ToString());
                                }
                            }
                        }
                        else
                        {
                            // A scalar becomes the element's text through ToString.
                            xWriter.WriteString(pdProperty.Value.ToString());
                        }

                        xWriter.WriteEndElement();
                    }
                }
            }
            xWriter.WriteEndElement();
            return true;
        }

        public Boolean GatherInfo(ref String sInfoXML)
        {
            // Set up members
            System.IO.MemoryStream stream = new System.IO.MemoryStream(); // <-- Stream
            // A null encoding makes XmlTextWriter write UTF-8, which matches the UTF-8 decoding at
            // the end.
            XmlTextWriter xWriter = new XmlTextWriter(stream, null); // Bind the writer to the stream

            // Set up formatting
            xWriter.Namespaces = true;
            xWriter.Formatting = Formatting.None;
            // The later assignment wins, so the output is indented.
            xWriter.Formatting = System.Xml.Formatting.Indented;

            // Build up the info
            xWriter.WriteStartDocument();
            xWriter.WriteStartElement("SysInfoWMI");

            GatherInfo(ref xWriter, "Win32_BIOS");
            GatherInfo(ref xWriter, "Win32_ComputerSystemProduct");
            GatherInfo(ref xWriter, "Win32_ComputerSystem");
            GatherInfo(ref xWriter, "Win32_Processor");
            GatherInfo(ref xWriter, "Win32_OperatingSystem");
            GatherInfo(ref xWriter, "Win32_PnPEntity");
            GatherInfoMiscDORRIVIA(ref xWriter);

            xWriter.WriteEndElement();
            xWriter.WriteEndDocument();

            // Retrieve the string out of the stream
            xWriter.Flush(); // Flush all the stuff into the stream
            stream.Seek(0, System.IO.SeekOrigin.Begin); // Go to the beginning of the stream
            byte[] byteArray = new byte[stream.Length];
            stream.Read(byteArray, 0, (int)stream.Length); // Place all the stream into our array
            // The whole buffer, prolog included, becomes the returned string. The method returns
            // true unless an exception escapes.
            sInfoXML = System.Text.Encoding.UTF8.GetString(byteArray); // Decode our array into a string
            return true;
        }
    }
}
