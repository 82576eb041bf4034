/*
 * Tests that XmlUtil.xsdCheck validates XML bytes against a schema file that another stream
 * already holds open for reading.
 */
using System.IO;
using System.Text;
using MelveLin.util;
using Xunit;

namespace CourierUpdater.Tests
{
    public class XmlUtilTests
    {
        [Fact]
        public void SchemaHeldOpenByAReaderStillValidates()
        {
            string xsd = Path.GetTempFileName();
            File.WriteAllText(xsd, "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><xs:element name=\"CheckList\"><xs:complexType>" +
                "<xs:attribute name=\"Version\" use=\"required\" /></xs:complexType></xs:element></xs:schema>");
            // Both checks run inside this block, while the schema file is still open.
            using (File.OpenRead(xsd))
            {
                Assert.Empty(XmlUtil.xsdCheck(Encoding.UTF8.GetBytes("<CheckList Version=\"1.0.0.0\" />"), xsd));
                // With the required Version attribute missing, exactly one error is expected.
                Assert.Single(XmlUtil.xsdCheck(Encoding.UTF8.GetBytes("<CheckList />"), xsd));
            }
            // The delete comes after the block has disposed the stream.
            File.Delete(xsd);
        }
    }
}
