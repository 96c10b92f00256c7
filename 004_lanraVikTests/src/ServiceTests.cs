/*
 * Exercises document building by calling Service.BuildDocument in process, reading the returned
 * stream as a zip archive and checking the raw text of its main document part. Data builds the
 * letter XML under a chosen namespace, with an optional sender element. Build wraps each call in a
 * request that always uses the prefix l. The tests cover binding and child inlining, the
 * validation switch, the choice of data namespace, and the refusal of bad requests.
 */
using System;
using System.IO;
using System.IO.Compression;
using lanraVik.Service;
using Xunit;

namespace lanraVik.Tests
{
    /// <summary>
    /// Builds the sample Letter.docx, with its child Address.docx, through the service as the host serves it.
    /// </summary>
    public class ServiceTests
    {
        const string LETTER_NAMESPACE = "urn:lanraVik:letter";

        /// <summary>
        /// sender is raw XML spliced in; passing an empty string omits the element, so the sender
        /// binding finds no node.
        /// </summary>
        private static string Data(string namespaceUri, string sender)
        {
            return "<letter xmlns='" + namespaceUri + "'><date>2026-03-01</date><recipient><name>Jeanne Martin</name>"
                + "<street>12 rue des Lilas</street><city>75011 Paris</city></recipient><subject>Order 4711</subject>"
                + "<body>Shipped today.</body>" + sender + "</letter>";
        }

        /// <summary>
        /// The prefix is fixed to l, matching the prefix in the template bindings, and only the
        /// main document text is returned.
        /// </summary>
        private static string Build(string template, string dataXML, string namespaceUri, BuildValidation validation, string renderCulture)
        {
            BuildDocumentRequest request = new BuildDocumentRequest { Template = template, dataXML = dataXML,
                dataXMLNamespacePrefix = "l", dataXMLNamespaceURI = namespaceUri, Validation = validation, RenderCulture = renderCulture };
            using (ZipArchive package = new ZipArchive(new lanraVik.Service.Service().BuildDocument(request)))
            using (StreamReader reader = new StreamReader(package.GetEntry("word/document.xml").Open()))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void BuildDocumentBindsTheDataAndPutsTheChildInPlace()
        {
            string document = Build("Letter.docx", Data(LETTER_NAMESPACE, "<sender>Paul Durand</sender>"), LETTER_NAMESPACE, BuildValidation.Enabled, "fr-FR");

            // Surrounding > and < check that a value fills the whole text of one element.
            Assert.Contains(">1 mars 2026<", document);
            Assert.Contains(">Order 4711<", document);
            Assert.Contains(">Paul Durand<", document);
            // Placeholder texts are bracketed, as the disabled-validation test shows, so no
            // bracket means every placeholder was replaced.
            Assert.DoesNotContain("[", document);
            Assert.DoesNotContain("showingPlcHdr", document);
            Assert.DoesNotContain("subDoc", document);
            // The index order shows that the inlined recipient lines sit between the date and the
            // subject, where the child was referenced.
            int date = document.IndexOf("1 mars 2026");
            int name = document.IndexOf("Jeanne Martin");
            int city = document.IndexOf("75011 Paris");
            Assert.True(date < name && name < city && city < document.IndexOf("Order 4711"));
        }

        [Fact]
        public void ValidationDecidesWhatAMissingBindingDoes()
        {
            string data = Data(LETTER_NAMESPACE, String.Empty);

            // ThrowsAny allows the failure to surface wrapped, but its message must still name the
            // missing binding's XPath.
            Exception error = Assert.ThrowsAny<Exception>(() => Build("Letter.docx", data, LETTER_NAMESPACE, BuildValidation.Enabled, "en-GB"));
            Assert.Contains("/l:letter/l:sender", error.Message);

            // With validation off, the unbound sender keeps its placeholder while the other
            // bindings are still filled, and the date follows the en-GB culture.
            string document = Build("Letter.docx", data, LETTER_NAMESPACE, BuildValidation.Disabled, "en-GB");
            Assert.Contains(">[Sender]<", document);
            Assert.Contains(">1 March 2026<", document);
        }

        [Fact]
        public void TheRequestNamesTheDataNamespace()
        {
            // Any namespace works as long as the request names the same URI, because the fixed
            // prefix l is bound to whatever URI is supplied.
            string document = Build("Letter.docx", Data("urn:other", "<sender>Paul Durand</sender>"), "urn:other", BuildValidation.Enabled, "en-GB");

            Assert.Contains(">Jeanne Martin<", document);
            Assert.Contains(">Paul Durand<", document);

            // Data starting with a declaration that names utf-16 must still build, and non-ASCII
            // characters must come through intact.
            document = Build("Letter.docx", "<?xml version='1.0' encoding='utf-16'?>" + Data("urn:other", "<sender>Jürgen Müller</sender>"), "urn:other", BuildValidation.Enabled, "en-GB");
            Assert.Contains(">Jürgen Müller<", document);
        }

        [Fact]
        public void InvalidRequestsAreRefused()
        {
            string data = Data(LETTER_NAMESPACE, String.Empty);

            // Empty data is refused with a "not supplied" message, before any culture or template
            // check matters.
            Assert.Contains("not supplied", Assert.Throws<ArgumentException>(() => Build("Letter.docx", String.Empty, LETTER_NAMESPACE, BuildValidation.Disabled, null)).Message);
            Assert.Contains("RenderCulture", Assert.Throws<ArgumentException>(() => Build("Letter.docx", data, LETTER_NAMESPACE, BuildValidation.Disabled, "xx-INVALID")).Message);
            // A template path that climbs out of the template folder is refused, and the message
            // names Template.
            Assert.Contains("Template", Assert.Throws<ArgumentException>(() => Build("../Letter.docx", data, LETTER_NAMESPACE, BuildValidation.Disabled, null)).Message);
        }
    }
}
