// Stand-in for the LocalizationHelper translation library: key to text from Strings.xml (embedded beside this file),
// the key itself when absent.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace LocalizationHelper
{
    public interface ITranslationProvider
    {
        object Translate(string key);
    }

    public class TranslationManager
    {
        public static TranslationManager Instance { get; } = new TranslationManager();
        public ITranslationProvider TranslationProvider { get; set; } = new XmlTranslationProvider();
    }

    /// <summary>Reads &lt;string key="..."&gt;text&lt;/string&gt; entries from the embedded LocalizationHelper.Strings.xml.</summary>
    public class XmlTranslationProvider : ITranslationProvider
    {
        private readonly Dictionary<string, string> _texts;

        public XmlTranslationProvider()
        {
            using var stream = typeof(XmlTranslationProvider).Assembly.GetManifestResourceStream("LocalizationHelper.Strings.xml");
            _texts = XDocument.Load(stream).Root.Elements("string").ToDictionary(e => (string)e.Attribute("key"), e => e.Value);
        }

        public object Translate(string key) => key != null && _texts.TryGetValue(key, out string text) ? text : key;
    }
}
