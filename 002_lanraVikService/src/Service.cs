using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using lanraVik.Api;

namespace lanraVik.Service
{
    [System.CodeDom.Compiler.GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [DataContract(Name = "BuildValidation", Namespace = "urn:lanraVik")]

    public enum BuildValidation {
        /// <summary>
        /// No validation performed when executing the template
        /// </summary>
        [EnumMember] Disabled,
        /// <summary>
        /// Conformation validation performed before executing the template
        /// </summary>
        [EnumMember] Enabled
    }

    [Serializable]
    [System.CodeDom.Compiler.GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThrough]
    [DataContract(Name = "BuildDocumentRequest", Namespace = "urn:lanraVik")]
    public class BuildDocumentRequest : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged
    {

        [NonSerialized]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        private string TemplateField;

        private string dataXMLField;

        [OptionalField]
        private string dataXMLNamespacePrefixField;

        [OptionalField]
        private string dataXMLNamespaceURIField;

        [OptionalField]
        private BuildValidation ValidationField;

        [OptionalField]
        private string RenderCultureField;

        [OptionalField]
        private string OutputFormatField;

        [OptionalField]
        private string UsernameField;

        [OptionalField]
        private long TimeOutField;

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get
            {
                return this.extensionDataField;
            }
            set
            {
                this.extensionDataField = value;
            }
        }

        [DataMember(EmitDefaultValue = false, IsRequired = true)]
        public string Template
        {
            get
            {
                return this.TemplateField;
            }
            set
            {
                if ((object.ReferenceEquals(this.TemplateField, value) != true))
                {
                    this.TemplateField = value;
                    this.RaisePropertyChanged("Template");
                }
            }
        }

        [DataMember(EmitDefaultValue = false, IsRequired = true)]
        public string dataXML
        {
            get
            {
                return this.dataXMLField;
            }
            set
            {
                if ((object.ReferenceEquals(this.dataXMLField, value) != true))
                {
                    this.dataXMLField = value;
                    this.RaisePropertyChanged("dataXML");
                }
            }
        }

        [DataMember(EmitDefaultValue = false)]
        public string dataXMLNamespacePrefix
        {
            get
            {
                return this.dataXMLNamespacePrefixField;
            }
            set
            {
                if ((object.ReferenceEquals(this.dataXMLNamespacePrefixField, value) != true))
                {
                    this.dataXMLNamespacePrefixField = value;
                    this.RaisePropertyChanged("dataXMLNamespacePrefix");
                }
            }
        }

        [DataMember(EmitDefaultValue = false)]
        public string dataXMLNamespaceURI
        {
            get
            {
                return this.dataXMLNamespaceURIField;
            }
            set
            {
                if ((object.ReferenceEquals(this.dataXMLNamespaceURIField, value) != true))
                {
                    this.dataXMLNamespaceURIField = value;
                    this.RaisePropertyChanged("dataXMLNamespaceURI");
                }
            }
        }

        [DataMember(Order = 4)]
        public BuildValidation Validation
        {
            get
            {
                return this.ValidationField;
            }
            set
            {
                if ((this.ValidationField.Equals(value) != true))
                {
                    this.ValidationField = value;
                    this.RaisePropertyChanged("Validation");
                }
            }
        }

        [DataMember(EmitDefaultValue =false, Order = 5)]
        public string RenderCulture
        {
            get
            {
                return this.RenderCultureField;
            }
            set
            {
                if ((object.ReferenceEquals(this.RenderCultureField, value) != true))
                {
                    this.RenderCultureField = value;
                    this.RaisePropertyChanged("RenderCulture");
                }
            }
        }

        [DataMember(EmitDefaultValue = false, Order = 6)]
        public string OutputFormat
        {
            get
            {
                return this.OutputFormatField;
            }
            set
            {
                if ((object.ReferenceEquals(this.OutputFormatField, value) != true))
                {
                    this.OutputFormatField = value;
                    this.RaisePropertyChanged("OutputFormat");
                }
            }
        }

        [DataMember(EmitDefaultValue=false, Order = 7)]
        public string Username
        {
            get
            {
                return this.UsernameField;
            }
            set
            {
                if ((object.ReferenceEquals(this.UsernameField, value) != true))
                {
                    this.UsernameField = value;
                    this.RaisePropertyChanged("Username");
                }
            }
        }

        [DataMember(Order = 8)]
        public long TimeOut
        {
            get
            {
                return this.TimeOutField;
            }
            set
            {
                if ((this.TimeOutField.Equals(value) != true))
                {
                    this.TimeOutField = value;
                    this.RaisePropertyChanged("TimeOut");
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null))
            {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }

    [Serializable]
    [System.Diagnostics.DebuggerStepThrough]
    [System.CodeDom.Compiler.GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    [CollectionDataContract(Name = "SupportedOutputFormats", Namespace = "urn:lanraVik", ItemName = "OutputFormat")]
    public class SupportedOutputFormats : List<string>
    {

    }

    [ServiceContract(Namespace = "urn:lanraVik")]
    public interface IDocumentBuilder
    {
        [OperationContract]
        Stream BuildDocument(BuildDocumentRequest request);
    }

    [ServiceBehavior(Namespace = "urn:lanraVik", Name = "lanraVik")]
    public class Service : IDocumentBuilder
    {
        const string APPSETTING_TEMPLATECACHEDISABLED = "TemplateCacheDisabled";

        public Stream BuildDocument(BuildDocumentRequest request)
        {
            
            if (request == null || String.IsNullOrEmpty(request.Template) || String.IsNullOrEmpty(request.dataXML))
            {
                throw new ArgumentException("BuildDocumentRequest not supplied or invalid");
            }

            //Determine render culture
            CultureInfo renderCulture = Thread.CurrentThread.CurrentUICulture;

            if (!String.IsNullOrEmpty(request.RenderCulture))
            {
                try
                {
                    renderCulture = new CultureInfo(request.RenderCulture);
                }
                catch (Exception)
                {
                    throw new ArgumentException("Unsupported RenderCulture specified: " + request.RenderCulture, "request");
                }
            }

            MemoryStream outputStream = new MemoryStream();
                        
            using (MemoryStream inputStream = new MemoryStream())
            {
                using (StreamWriter wtr = new StreamWriter(inputStream))
                {
                    //The data is text already: saved through a TextWriter, its declaration names the encoding that is written.
                    XmlDocument dataDocument = new XmlDocument();
                    dataDocument.PreserveWhitespace = true;
                    dataDocument.LoadXml(request.dataXML);
                    dataDocument.Save(wtr);
                    wtr.Flush();

                    inputStream.Capacity = Convert.ToInt32(inputStream.Length);
                    inputStream.Seek(0, SeekOrigin.Begin);

                    bool disableCache;
                    DocBuilder docBuilder = GetDocBuilder(request.Template, out disableCache);

                    //A builder that is not cached serves this request alone.
                    using (disableCache ? docBuilder : null)
                    {
                        docBuilder.Build(inputStream, request.dataXMLNamespacePrefix, request.dataXMLNamespaceURI, outputStream, renderCulture, request.Validation == BuildValidation.Enabled);
                    }

                }

            }

            outputStream.Seek(0, SeekOrigin.Begin);

            return outputStream;
        }

        static Dictionary<string, DocBuilder> _docBuilderCache = new Dictionary<string, DocBuilder>();
        static object _docBuilderCacheLock = new object();

        private DocBuilder GetDocBuilder(string templateName, out bool disableCache)
        {
            DocBuilder docBuilder = null;
            disableCache = false;

            lock (_docBuilderCacheLock)
            {
                _docBuilderCache.TryGetValue(templateName, out docBuilder);
            }

            if (docBuilder == null)
            {
                string templateFolder = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Templates"));

                string fullTemplatePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(templateFolder, templateName));

                string templateFolderPrefix = templateFolder.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                if (!fullTemplatePath.StartsWith(templateFolderPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("Unsupported Template specified: " + templateName, "templateName");
                }
                string templateDirectory = System.IO.Path.GetDirectoryName(fullTemplatePath);
    
                DocBuilder newDocBuilder = new DocBuilder(fullTemplatePath);

                newDocBuilder.ResourceUriResolve +=
                (sender, args) => System.IO.Path.Combine(templateDirectory, args.ResourceUri);

                //Cache the DocBuilder instance per template name unless caching is disabled in the configuration.

                bool.TryParse(System.Configuration.ConfigurationManager.AppSettings[APPSETTING_TEMPLATECACHEDISABLED], out disableCache);

                if (!disableCache)
                {
                    lock (_docBuilderCacheLock)
                    {
                        if (!_docBuilderCache.TryGetValue(templateName, out docBuilder) || docBuilder == null)
                        {
                            if (_docBuilderCache.ContainsKey(templateName))
                                _docBuilderCache.Remove(templateName);
                            _docBuilderCache.Add(templateName, newDocBuilder);
                            docBuilder = newDocBuilder;
                        }
                        else
                        {
                            newDocBuilder.Dispose();
                            newDocBuilder = null;
                        }
                    }
                }
                else
                {
                    docBuilder = newDocBuilder;
                }

            }
            return docBuilder;
        }


    }
}
