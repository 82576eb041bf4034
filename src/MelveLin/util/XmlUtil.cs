/*
 * Static helpers for reading, building and serializing System.Xml documents. Attribute and node
 * readers return empty strings or caller defaults for absent data, while builders such as
 * forceXPath use getFirstSubnodeByTag and AppendNode to make sure a path of elements exists. The
 * serialization helpers write through an XmlWriter into a MemoryStream, several of them in code
 * page 1251, and return bytes or text. xsdCheck loads a schema file and collects validation error
 * messages. No state is held, so calls need no order.
 */
namespace MelveLin.util;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

public class XmlUtil {

    /// <summary>
    /// A null node gives "" and a missing attribute gives "". A node whose Attributes collection is
    /// null, as non-element nodes have, makes the indexer throw, and the catch then returns null.
    /// </summary>
    public static String getAttrValue(XmlNode node, String attrName) {
        if (node == null) {
            return "";
        }

        try {
            XmlAttribute attribute = node.Attributes[attrName];
            return attribute == null ? "" : attribute.Value;
        } catch {
            return null;
        }
    }

    /// <summary>
    /// The default applies only to a missing attribute; a null node still returns "".
    /// </summary>
    public static String getAttrValue(XmlNode node, String attrName, String defaultValue) {
        if (node == null) {
            return "";
        }

        XmlAttribute attribute = node.Attributes[attrName];
        return attribute != null ? attribute.Value : defaultValue;
    }

    /// <summary>
    /// A missing attribute makes attribute.Value throw inside the try, and so does unparsable text
    /// such as "12a", so both keep the default; "42" yields 42.
    /// </summary>
    public static int getIntAttrValue(XmlNode node, String attrName, int defaultValue) {
        if (node == null) { return defaultValue; }

        XmlAttribute attribute = node.Attributes[attrName];
        int result = defaultValue;
        try
        {
            result = int.Parse(attribute.Value);
        }
        catch (Exception ex)
        { }

        return result;
    }


    public static void setAttrValue(XmlNode node, String attrName, String attrValue) {
        // When the collection already holds an attribute with this name, Append replaces it, so
        // repeated calls overwrite rather than duplicate.
        XmlAttribute attribute = node.OwnerDocument.CreateAttribute(attrName);
        attribute.Value = attrValue;
        node.Attributes.Append(attribute);
    }

    public static void setAttrValueIfNull(XmlNode node, String attrName, String attrValue) {
        // The check is on the value, not on whether the attribute already exists: null or empty
        // values write nothing.
        if (String.IsNullOrEmpty(attrValue)) {
            return;
        }

        XmlAttribute attribute = node.OwnerDocument.CreateAttribute(attrName);
        attribute.Value = attrValue;
        node.Attributes.Append(attribute);
    }

    /// <summary>
    /// path2 must be non-empty, since its first character is read. "/root" with "item" or "/root"
    /// with "/item" both give "/root/item".
    /// </summary>
    public static String combineXPath(String path1, String path2) {
        StringBuilder result = new StringBuilder();

        result.Append(path1);
        if (path2[0] != '/') {
            result.Append("/");
        }

        result.Append(path2);

        return result.ToString();
    }

    public static XmlNode forceXPath(XmlNode parent, String xpath) {
        // Both slash and backslash separate steps, and empty segments from leading or doubled
        // separators are skipped. For "a/b\c" under a parent that has only child a, a is reused, b
        // and c are created, and c is returned.
        String[] parts = xpath.Split("/\\".ToCharArray());
        XmlNode currentNode = parent;

        foreach (String node in parts) {
            if (node == "") {
                continue;
            }

            XmlNode subnode = getFirstSubnodeByTag(currentNode, node);
            if (subnode != null) {
                currentNode = subnode;
            } else {
                // parent may be the XmlDocument itself, which AppendNode handles separately.
                currentNode = AppendNode(currentNode, node);
            }
        }

        return currentNode;
    }

    public static String getXmlString(XmlDocument xml, Encoding encoding) {
        return getXmlString(xml, encoding, false);
    }

    public static byte[] getXmlByteArray(XmlDocument xml, Encoding encoding) {
        MemoryStream stream = new MemoryStream();

        XmlWriterSettings settings = new XmlWriterSettings();
        settings.Encoding = encoding;
        XmlWriter writer = XmlWriter.Create(stream, settings);
        xml.WriteTo(writer);
        // Flush pushes the writer's buffered output into the stream; without it the byte array can
        // come out short or empty.
        writer.Flush();

        stream.Position = 0;
        return stream.ToArray();
    }

    public static String getXmlString(XmlDocument xml, Encoding encoding, bool makeIndents) {
        MemoryStream stream = new MemoryStream();

        XmlWriterSettings settings = new XmlWriterSettings();
        settings.Encoding = encoding;

        if (makeIndents) {
            settings.Indent = true;
            // Indentation uses a single space per level.
            settings.IndentChars = " ";
        }

        XmlWriter writer = XmlWriter.Create(stream, settings);
        xml.WriteTo(writer);
        writer.Flush();

        // The stream is rewound so the reader starts at the beginning, and it decodes with the
        // same encoding that was used to write.
        stream.Position = 0;

        StreamReader reader = new StreamReader(stream, encoding);
        return reader.ReadToEnd();
    }

    public static XmlNode AppendNode(XmlNode node, String nodeName, String value) {
        XmlElement childNode = node.OwnerDocument.CreateElement(nodeName);
        // InnerText stores the value as text, so markup characters in it are escaped on output.
        childNode.InnerText = value;
        node.AppendChild(childNode);
        return childNode;
    }

    public static XmlElement AppendNode(XmlNode node, String nodeName) {
        XmlElement childNode = null;
        // A document has no OwnerDocument, so it must create the element itself; this is what lets
        // forceXPath start from an XmlDocument.
        if (node is XmlDocument) {
            childNode = (node as XmlDocument).CreateElement(nodeName);
        } else {
            childNode = node.OwnerDocument.CreateElement(nodeName);
        }

        node.AppendChild(childNode);
        return childNode;
    }

    public static XmlNode getFirstSubnodeByTag(XmlNode node, String nodeName) {
        foreach (XmlNode subnode in node.ChildNodes) {
            // Only direct children are checked, and Name includes any prefix.
            if (subnode.Name == nodeName) {
                return subnode;
            }
        }

        return null;
    }

    /// <summary>
    /// Same matching as getFirstSubnodeByTag, but every match is returned in document order, and an
    /// empty list is returned when none match.
    /// </summary>
    public static List<XmlNode> getSubnodesByTag(XmlNode node, String nodeName) {
        List<XmlNode> result = new List<XmlNode>();

        foreach (XmlNode subnode in node.ChildNodes) {
            if (subnode.Name == nodeName) {
                result.Add(subnode);
            }
        }

        return result;
    }

    public static XmlNode getFirstSubnode(XmlNode node) {
        foreach (XmlNode subnode in node.ChildNodes) {
            // Text, whitespace and comment children are skipped; null means there is no element
            // child.
            if (subnode.NodeType == XmlNodeType.Element) {
                return subnode;
            }
        }

        return null;
    }

    public static byte[] saveIn1251(XmlDocument xmlDoc) {
        XmlWriterSettings tempSettings = new XmlWriterSettings();

        tempSettings.Indent = true;
        tempSettings.OmitXmlDeclaration = false;
        tempSettings.Encoding = Encoding.GetEncoding(1251);

        MemoryStream ms = new MemoryStream();
        XmlWriter xWriter = XmlWriter.Create(ms, tempSettings);

        xmlDoc.WriteTo(xWriter);
        xWriter.Flush();

        return ms.ToArray();
    }

    public static XmlDocument loadFromBytes(byte[] bytes) {
        XmlDocument result = new XmlDocument();
        // With no resolver, external references such as DTDs are not fetched while loading.
        result.XmlResolver = null;
        result.Load(new MemoryStream(bytes));

        return result;
    }
    /// <returns>empty list if no errors (valid), else - list of errors</returns>
    public static List<String> xsdCheck(byte[] xmlFile, String xsdFile) {
        XmlSchemaSet schemas;
        using (FileStream xsd = new FileStream(xsdFile, FileMode.Open, FileAccess.Read)) {
            schemas = new XmlSchemaSet();
            // The delegate sets this captured flag on schema errors only, and the check after Read
            // turns that into an exception; schema warnings are ignored.
            bool isValidScheme = true;
            schemas.Add(XmlSchema.Read(xsd, delegate(object sender, ValidationEventArgs e) {
                // Проверка XML схемы
                if (e.Severity == XmlSeverityType.Error) {
                    isValidScheme = false;
                }
            }));
            if (!isValidScheme) {
                throw new Exception("XML схема содержит ошибки!");
            }
        }

        // Проверка XML файла
        List<String> errors = new List<String>();
        XmlReaderSettings readerSettings = new XmlReaderSettings();
        readerSettings.Schemas = schemas;
        readerSettings.ValidationType = ValidationType.Schema;
        // Warnings reach the handler, but the handler keeps only errors, so warnings never enter
        // the result.
        readerSettings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
        readerSettings.ValidationEventHandler += delegate (object sender, ValidationEventArgs e)
        {
            // Обнаружение ошибок
            if (e.Severity == XmlSeverityType.Error) {
                errors.Add(e.Message);
            }
        };

        // Reading to the end drives validation, and each error message is added as it is met.
        // Input that is not well-formed XML throws from Read instead of being listed.
        XmlReader reader = XmlReader.Create(new MemoryStream(xmlFile), readerSettings);
        while (reader.Read()) ;

        return errors;
    }

    public static byte[] serialize(Object obj) {
        // The serializer is built for the runtime type, so a subclass is written with its own
        // members.
        XmlSerializer serializer = new XmlSerializer(obj.GetType());

        XmlWriterSettings settings = new XmlWriterSettings();
        settings.Encoding = Encoding.GetEncoding(1251);
        settings.OmitXmlDeclaration = false;
        settings.Indent = true;
        MemoryStream ms = new MemoryStream();
        XmlWriter writer = XmlWriter.Create(ms, settings); 
        serializer.Serialize(writer, obj);
        writer.Flush();
        
        return ms.ToArray();
    }

    public static String serializeToXmlString(Object obj) {
        XmlSerializer serializer = new XmlSerializer(obj.GetType());

        XmlWriterSettings settings = new XmlWriterSettings();
        settings.Encoding = Encoding.GetEncoding(1251);
        settings.OmitXmlDeclaration = false;
        settings.Indent = true;
        MemoryStream ms = new MemoryStream();
        XmlWriter writer = XmlWriter.Create(ms, settings); 
        serializer.Serialize(writer, obj);
        writer.Flush();

        // The text is read back with code page 1251, which matches the encoding the writer used.
        ms.Position = 0;
        StreamReader reader = new StreamReader(ms, Encoding.GetEncoding(1251));
        return reader.ReadToEnd();
    }

    public static T deserialize<T>(byte[] data) {
        // The root element of data must match what XmlSerializer expects for T, or Deserialize
        // throws.
        XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
        MemoryStream memoryStream = new MemoryStream(data);
        return (T)xmlSerializer.Deserialize(memoryStream);
    }

    public static bool isXml(byte[] data) {
        // At least three bytes are needed, and only the first two are compared with fixed values.
        return data.Length > 2 && data[0] == 0x3c && data[1] == 0x3F;
    }

    public static String escapeXml(String s) {
        // The ampersand is replaced first so entities produced by the later replacements are not
        // escaped again; "a<b&c" becomes "a&lt;b&amp;c".
        return s.Replace("&", "&amp;")
                     .Replace("<", "&lt;")
                     .Replace(">", "&gt;")
                     .Replace("\"", "&quot;")
                     .Replace("'", "&apos;");
    }

    public static XmlNode RenameNode(XmlNode node, string newName) {
        if (node.NodeType != XmlNodeType.Element)
        {
            return null;    // just for elements
        }

        // Attributes and children are moved, not copied: each loop detaches index 0 or the first
        // child until the old element is empty. The new element takes the old one's place in its
        // parent, if it has one.
        XmlElement oldElement = (XmlElement)node;
        XmlElement newElement = node.OwnerDocument.CreateElement(newName);
        while (oldElement.HasAttributes) newElement.SetAttributeNode(oldElement.RemoveAttributeNode(oldElement.Attributes[0]));
        while (oldElement.HasChildNodes) newElement.AppendChild(oldElement.FirstChild);
        if (oldElement.ParentNode != null) oldElement.ParentNode.ReplaceChild(newElement, oldElement);
        return newElement;
    }

    public static void CopyNode(XmlNode node1, String newNodeName, XmlNode parentNode) {
        XmlDocument doc2 = parentNode.OwnerDocument;
        // The deep import copies node1 into the parent's document and leaves node1 unchanged.
        // node1 must be an element, because RenameNode returns null otherwise.
        XmlNode importedNode = doc2.ImportNode(node1, true);
        XmlNode newNode = RenameNode(importedNode, newNodeName);

        parentNode.AppendChild(newNode);
    }

    public static String getNodeInnerText(XmlDocument xml, String nodeName) {
        // GetElementsByTagName searches descendants at any depth, so the first match in document
        // order is used.
        XmlNodeList nodeList = xml.GetElementsByTagName(nodeName);
        if (nodeList == null || nodeList.Count == 0 || nodeList[0].InnerText == null) {
            return "";
        }

        return nodeList[0].InnerText;
    }

    public static int getNodeInnerInt(XmlDocument xml, String nodeName, int defaultValue = 0) {
        XmlNodeList nodeList = xml.GetElementsByTagName(nodeName);
        if (nodeList == null || nodeList.Count == 0 || nodeList[0].InnerText == null) {
            return defaultValue;
        }

        // Absent nodes and text that int.Parse rejects both return defaultValue.
        try {
            return int.Parse(nodeList[0].InnerText);
        } catch {
            return defaultValue;
        }
    }

    public static bool isNodeExist(XmlDocument xml, String nodeName) {
        // The match may be at any depth, not only under the root.
        XmlNodeList nodeList = xml.GetElementsByTagName(nodeName);
        return nodeList != null && nodeList.Count > 0;
    }

    public static String escapeSpecialChars(String s) {
        return s.Replace(((char)12).ToString(), "\r\n");	// form feed to CRLF
    }
}
