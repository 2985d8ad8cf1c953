/*
 * Copies an element's settings through XML. ConvertToString walks the values set locally on a
 * DependencyObject and writes each one that a type converter can turn to and from a string, as a
 * Property element named after its dependency property. LoadFromString parses that XML and sets
 * each named property on the target. Both directions use the invariant culture, so the text does
 * not depend on the user's locale.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Xml.Linq;

namespace ViewerControlLayout
{
    /// <summary>
    /// Saves the locally set dependency property values of an element to an XML string and loads
    /// them into another element of the same kind, which gives a copy of its settings.
    /// </summary>
    public class XmlStorageHelper
    {
        public string ConvertToString(object source)
        {
            var root = new XElement("Properties");
            var element = source as DependencyObject;
            if (element == null) return root.ToString();
            var entries = element.GetLocalValueEnumerator();
            while (entries.MoveNext())
            {
                var entry = entries.Current;
                var converter = TypeDescriptor.GetConverter(entry.Property.PropertyType);
                // This skips null values, read-only properties, and bindings or other expressions
                // rather than their results. It also skips types without a string converter that
                // works in both directions.
                if (entry.Value == null || entry.Property.ReadOnly || entry.Value is Expression || !converter.CanConvertTo(typeof(string)) || !converter.CanConvertFrom(typeof(string)))
                    continue;
                root.Add(new XElement("Property", new XAttribute("Name", entry.Property.Name),
                    converter.ConvertToString(null, CultureInfo.InvariantCulture, entry.Value)));
            }
            return root.ToString();
        }

        public void LoadFromString(object target, string xml)
        {
            var element = target as DependencyObject;
            if (element == null) return;
            foreach (var property in XElement.Parse(xml).Elements("Property"))
            {
                // Names are looked up on the target's own type, and a name with no matching
                // dependency property there is skipped.
                var descriptor = DependencyPropertyDescriptor.FromName((string)property.Attribute("Name"), target.GetType(), target.GetType());
                if (descriptor == null) continue;
                var converter = TypeDescriptor.GetConverter(descriptor.PropertyType);
                element.SetValue(descriptor.DependencyProperty, converter.ConvertFromString(null, CultureInfo.InvariantCulture, property.Value));
            }
        }
    }
}
