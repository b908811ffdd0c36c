/*
 * Turns an XMLTV listing into a channel list document with a "monster" root element. The methods
 * share state through fields, so they must be called in order: ReadListingXml fills the listing
 * document, GetChannels stores its channel elements, CreateChannels builds the output from those,
 * and WriteChannelXml saves it. Each channel display-name becomes one output entry with a
 * sequential virtual channel number.
 */
using System;
using System.Text;
using System.Xml;

namespace ChannelIt
{
    class Channels
    {
        XmlDocument xmlListingDoc = new XmlDocument();
        XmlNodeList channels;
        XmlDocument xmlChannelDoc = new XmlDocument();

        /*
         * Method to read in the xmltv listing document
         */
        public XmlDocument ReadListingXml(string filename)
        {
            using (XmlTextReader reader = new XmlTextReader(filename))
            {
                // Clearing the resolver stops external resources referenced by the listing from
                // being resolved while it loads.
                reader.XmlResolver = null;
                xmlListingDoc.Load(reader);
            }

            return xmlListingDoc;
        }

        /*
         * Method to collect the channels from the xmltv
         * listing document
         */
        public XmlNodeList GetChannels()
        {
            XmlElement root = xmlListingDoc.DocumentElement;
            // This finds "channel" elements at any depth under the root, not only direct children.
            // It must run before CreateChannels, which reads this field.
            channels = root.GetElementsByTagName("channel");

            return channels;
        }

        /*
         * Method to create new channel document in
         * the format that the Quickguide extension
         * is expecting
         */
        public XmlDocument CreateChannels()
        {
            // Numbers are handed out per display-name, not per channel. For example, channel A
            // with two display-names and channel B with one give virtual channels 1, 2 and 3.
            int vchan = 1;
            XmlElement monster = xmlChannelDoc.CreateElement("monster");
            foreach (XmlElement xml in channels)
            {
                foreach (XmlNode node in xml)
                {
                    // The name match ignores case, using the current culture.
                    if (string.Compare(node.Name, "display-name", StringComparison.CurrentCultureIgnoreCase) == 0)
                    {
                        XmlElement channel = xmlChannelDoc.CreateElement("channel");
                        monster.AppendChild(channel);
                        XmlElement chname = xmlChannelDoc.CreateElement("name");
                        chname.InnerText = node.InnerText.Trim();
                        channel.AppendChild(chname);
                        XmlElement id = xmlChannelDoc.CreateElement("channelID");
                        // The channel ID repeats the trimmed display-name text rather than the
                        // listing's own id.
                        id.InnerText = node.InnerText.Trim();
                        channel.AppendChild(id);
                        XmlElement virtualchannel = xmlChannelDoc.CreateElement("virtualchannel");
                        virtualchannel.InnerText = vchan.ToString();
                        channel.AppendChild(virtualchannel);
                        vchan++;
                    }
                }
            }
            // The root is attached only after it is filled. Because a document holds one root,
            // this method is meant to run once per instance.
            xmlChannelDoc.AppendChild(monster);

            return xmlChannelDoc;
        }

        /*
         * Method to write out the channel document to disk
         */
        public void WriteChannelXml(string filename)
        {
            using (XmlTextWriter writer = new XmlTextWriter(filename, Encoding.UTF8))
            {
                // Indented output keeps the saved file readable; it is written as UTF-8.
                writer.Formatting = Formatting.Indented;
                xmlChannelDoc.Save(writer);
            }
        }

        // Property to expose the collection of channels
        public XmlNodeList MyChannels
        {
            get { return channels; }
        }
    }
}
