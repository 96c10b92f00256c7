/*
 * Fills a Word template package with values taken from an XML data document and writes the result
 * as a new package. The template bytes are read once at construction, and each Build opens them as
 * a fresh read-only archive. Build loads the data and registers the optional data prefix. Merge
 * then binds every content control in the main part and inlines child documents, recursing into
 * each child package. Build finally copies every template entry into the output archive, replacing
 * the entries whose rewritten XML Merge left in the parts dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Xml;

namespace lanraVik.Api
{
	/// <summary>
	/// Builds a Word document (.docx) from a template package whose content controls are bound to XML data.
	/// </summary>
	public class DocBuilder : IDisposable
	{
		/// <summary>
		/// These are zip entry names; Build matches them exactly against each entry's FullName to
		/// decide which entries to replace.
		/// </summary>
		const string DOCUMENT_PART = "word/document.xml";
		const string DOCUMENT_RELATIONSHIPS_PART = "word/_rels/document.xml.rels";
		const string WORDPROCESSINGML_NAMESPACE = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
		const string RELATIONSHIPS_NAMESPACE = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
		const string PACKAGE_RELATIONSHIPS_NAMESPACE = "http://schemas.openxmlformats.org/package/2006/relationships";

		/// <summary>
		/// Dispose sets this to null, so the builder cannot build after it is disposed.
		/// </summary>
		private byte[] templatePackage;

		/// <summary>
		/// Raised for each child package to find the path of the resource URI that refers to it.
		/// </summary>
		public event ResolveResourceUriEventHandler ResourceUriResolve;

		public DocBuilder(string templatePath)
		{
			this.templatePackage = File.ReadAllBytes(templatePath);
		}

		public void Build(Stream data, string namespacePrefix, string namespaceUri, Stream output, CultureInfo renderCulture, bool validate)
		{
			XmlDocument dataDocument = new XmlDocument();
			dataDocument.Load(data);
			XmlNamespaceManager dataNamespaces = new XmlNamespaceManager(dataDocument.NameTable);
			// The prefix is registered only when non-empty; a binding XPath that uses an
			// unregistered prefix makes the data query throw.
			if (!String.IsNullOrEmpty(namespacePrefix))
			{
				dataNamespaces.AddNamespace(namespacePrefix, namespaceUri);
			}

			using (ZipArchive template = new ZipArchive(new MemoryStream(this.templatePackage, false), ZipArchiveMode.Read))
			{
				Dictionary<string, XmlDocument> parts = new Dictionary<string, XmlDocument>();
				// Merge may also add the rewritten relationships part to parts, so the dictionary
				// ends up holding every part that must not be copied verbatim.
				parts[DOCUMENT_PART] = this.Merge(template, dataDocument, dataNamespaces, renderCulture, validate, parts);

				// leaveOpen is true, so the caller's output stream stays open; the archive is
				// written out when result is disposed.
				using (ZipArchive result = new ZipArchive(output, ZipArchiveMode.Create, true))
				{
					foreach (ZipArchiveEntry entry in template.Entries)
					{
						using (Stream target = result.CreateEntry(entry.FullName).Open())
						{
							XmlDocument part;
							if (parts.TryGetValue(entry.FullName, out part))
							{
								part.Save(target);
							}
							else
							{
								using (Stream source = entry.Open())
								{
									source.CopyTo(target);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Binds the main document part of a package to the data and puts its child packages in place.
		/// The document relationships part, less the child packages' relationships, is added to parts.
		/// </summary>
		private XmlDocument Merge(ZipArchive package, XmlDocument data, XmlNamespaceManager dataNamespaces, CultureInfo renderCulture, bool validate, Dictionary<string, XmlDocument> parts)
		{
			XmlDocument document = LoadPart(package, DOCUMENT_PART);
			XmlNamespaceManager namespaces = new XmlNamespaceManager(document.NameTable);
			namespaces.AddNamespace("w", WORDPROCESSINGML_NAMESPACE);
			namespaces.AddNamespace("r", RELATIONSHIPS_NAMESPACE);
			namespaces.AddNamespace("rel", PACKAGE_RELATIONSHIPS_NAMESPACE);

			// Each match is a dataBinding inside a structured document tag's properties, so two
			// ParentNode steps reach the w:sdt control itself.
			foreach (XmlElement binding in document.SelectNodes("//w:sdt/w:sdtPr/w:dataBinding", namespaces))
			{
				XmlNode control = binding.ParentNode.ParentNode;
				string xpath = binding.GetAttribute("xpath", WORDPROCESSINGML_NAMESPACE);
				XmlNode node = data.SelectSingleNode(xpath, dataNamespaces);
				// With validation on, a missing node aborts the build and the message names the
				// XPath; otherwise the control keeps its placeholder text and flag.
				if (node == null)
				{
					if (validate)
					{
						throw new InvalidOperationException("The data holds no node for the binding " + xpath);
					}
					continue;
				}

				string text = node.InnerText;
				// For date controls, the data value is parsed as an XML dateTime and re-rendered
				// with the control's own format pattern in renderCulture, so the same data gives
				// different month names per culture.
				XmlElement dateFormat = (XmlElement)control.SelectSingleNode("w:sdtPr/w:date/w:dateFormat", namespaces);
				if (dateFormat != null)
				{
					text = XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.Unspecified).ToString(dateFormat.GetAttribute("val", WORDPROCESSINGML_NAMESPACE), renderCulture);
				}

				// All text goes into the first w:t and the later ones are emptied, which keeps the
				// first run's formatting and clears old text; a control with no w:t gets no text.
				XmlNodeList runTexts = control.SelectNodes("w:sdtContent//w:t", namespaces);
				for (int i = 0; i < runTexts.Count; i++)
				{
					runTexts[i].InnerText = i == 0 ? text : String.Empty;
				}

				// Dropping showingPlcHdr marks the content as a real value rather than placeholder
				// text.
				XmlNode placeholder = control.SelectSingleNode("w:sdtPr/w:showingPlcHdr", namespaces);
				if (placeholder != null)
				{
					placeholder.ParentNode.RemoveChild(placeholder);
				}
			}

			XmlNodeList subDocuments = document.SelectNodes("//w:subDoc", namespaces);
			// The relationships part is loaded only when a subDoc exists; otherwise it stays null
			// and parts is left unchanged.
			XmlDocument relationships = subDocuments.Count == 0 ? null : LoadPart(package, DOCUMENT_RELATIONSHIPS_PART);
			foreach (XmlElement subDocument in subDocuments)
			{
				// Only external relationships whose Id equals the subDoc's r:id qualify; any other
				// subDoc is left in place.
				XmlElement relationship = (XmlElement)relationships.SelectSingleNode("/rel:Relationships/rel:Relationship[@Id='" + subDocument.GetAttribute("id", RELATIONSHIPS_NAMESPACE) + "' and @TargetMode='External']", namespaces);
				if (relationship == null)
				{
					continue;
				}

				// The event handler turns the relationship Target into a local file path.
				string childPath = this.ResourceUriResolve(this, new ResolveResourceUriEventArgs(relationship.GetAttribute("Target")));
				XmlDocument child;
				using (ZipArchive childPackage = new ZipArchive(File.OpenRead(childPath), ZipArchiveMode.Read))
				{
					// The recursion gets a fresh dictionary, so the child's own relationships part
					// is discarded, and grandchildren are already inlined into the returned child
					// body.
					child = this.Merge(childPackage, data, dataNamespaces, renderCulture, validate, new Dictionary<string, XmlDocument>());
				}

				// Body-level blocks cannot sit inside a paragraph, so a subDoc inside w:p anchors
				// on that paragraph, which stays in place after the inserted blocks.
				XmlNode anchor = subDocument.ParentNode.LocalName == "p" ? subDocument.ParentNode : subDocument;
				// The child's trailing w:sectPr is skipped so its section settings are not carried
				// over; all other body nodes are imported in their original order.
				foreach (XmlNode block in child.SelectNodes("/w:document/w:body/node()[not(self::w:sectPr and not(following-sibling::*))]", namespaces))
				{
					anchor.ParentNode.InsertBefore(document.ImportNode(block, true), anchor);
				}
				subDocument.ParentNode.RemoveChild(subDocument);
				// The relationship is removed so the saved relationships part no longer points to
				// the inlined child file.
				relationship.ParentNode.RemoveChild(relationship);
			}

			if (relationships != null)
			{
				parts[DOCUMENT_RELATIONSHIPS_PART] = relationships;
			}
			return document;
		}

		private static XmlDocument LoadPart(ZipArchive package, string partName)
		{
			XmlDocument part = new XmlDocument();
			// Whitespace is kept so text such as spaces inside w:t survives the load and save
			// round trip.
			part.PreserveWhitespace = true;
			// The named part must exist in the package.
			using (Stream stream = package.GetEntry(partName).Open())
			{
				part.Load(stream);
			}
			return part;
		}

		public void Dispose()
		{
			this.templatePackage = null;
		}
	}
}
