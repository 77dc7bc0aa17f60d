/*
 * Converts each packet to XML text whose root element is the packet's class name, and reads such
 * text back by matching the root name against the known packet classes. The output has no XML
 * declaration and no namespace attributes, so it holds only the elements and can be framed by the
 * host's terminator.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace ConnectionProvider
{
    /// <summary>
    /// Turns packets into XML text and back
    /// </summary>
    public static class Translator
    {
        /// <summary>
        /// TranslateBack recognizes only these root names.
        /// </summary>
        private static readonly Type[] _packageTypes = { typeof(Command), typeof(Message), typeof(ServerMessage), typeof(ChannelList) };

        private static readonly XmlSerializerNamespaces _noNamespaces = new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty });

        public static string Translate(IPackage package)
        {
            StringWriter text = new StringWriter();
            using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings() { OmitXmlDeclaration = true }))
            {
                // Field values are escaped, so a '<' in text never appears raw and one packet can
                // carry another, serialized, in a field.
                new XmlSerializer(package.GetType()).Serialize(writer, package, _noNamespaces);
            }

            return text.ToString();
        }

        /// <summary>
        /// Read a packet from its text
        /// </summary>
        /// <returns>The packet, or null if the text is no packet</returns>
        public static IPackage TranslateBack(string text)
        {
            try
            {
                using (XmlReader reader = XmlReader.Create(new StringReader(text)))
                {
                    reader.MoveToContent();
                    // An unknown root name gives null without deserializing.
                    Type type = _packageTypes.FirstOrDefault(t => t.Name == reader.LocalName);

                    return (type == null) ? null : (IPackage)new XmlSerializer(type).Deserialize(reader);
                }
            }
            catch (XmlException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                // A truncated or mismatched packet makes XmlSerializer throw this, which also
                // means no packet.
                return null;
            }
        }
    }
}
