/*
 * Implements a .NET settings provider that stores each setting as an element, named after the
 * setting, under the root of an XML file. Every read and every write loads the file anew. A write
 * changes only dirty settings and saves the whole document, so the elements of other settings stay
 * in place.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Torridex.CustomConfiguration
{
    /// <summary>
    /// Keeps user-scoped settings in an XML file of the user's local application data folder, one
    /// element per setting with its serialized value.
    /// </summary>
    public class CustomFileSettingsProvider : SettingsProvider
    {
        public CustomFileSettingsProvider()
        {
            var metadata = AssemblyMetadata.EntryAssemblyMetadata;
            SettingsFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                metadata.Company, metadata.Product, "user.config");
        }

        public override string ApplicationName { get; set; } = AssemblyMetadata.EntryAssemblyMetadata.Product;

        public override string Name => nameof(CustomFileSettingsProvider);

        internal string SettingsFilePath { get; set; }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            var document = LoadDocument();
            var values = new SettingsPropertyValueCollection();
            foreach (SettingsProperty property in collection)
            {
                var value = new SettingsPropertyValue(property);
                var element = document.Root.Element(property.Name);
                // A setting with no element keeps its default value.
                if (element != null)
                {
                    value.SerializedValue = element.Value;
                    // Marked clean, so a later save skips it unless it changes.
                    value.IsDirty = false;
                }

                values.Add(value);
            }

            return values;
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            // An empty name falls back to the provider's own Name.
            base.Initialize(string.IsNullOrEmpty(name) ? Name : name, config);
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            var document = LoadDocument();
            foreach (SettingsPropertyValue value in collection.Cast<SettingsPropertyValue>().Where(v => v.IsDirty))
            {
                // A null serialized value is stored as an empty element; SetElementValue adds the
                // element when it is missing.
                document.Root.SetElementValue(value.Name, value.SerializedValue?.ToString() ?? string.Empty);
            }

            // The folder is created first, because Save fails when it does not exist.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath));
            document.Save(SettingsFilePath);
        }

        private XDocument LoadDocument()
        {
            // With no file yet, reading starts from an empty settings root.
            return File.Exists(SettingsFilePath) ? XDocument.Load(SettingsFilePath) : new XDocument(new XElement("settings"));
        }
    }
}
