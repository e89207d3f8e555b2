/*
 * Deserializes the embedded template.json on the first Load call and returns that same object
 * afterwards; Lazy's default mode runs Read at most once, even under concurrent calls.
 */
using System.Text.Json;

namespace OMRConsoleReader
{
    /// <summary>
    /// Answer-sheet template shipped inside the assembly (template.json), read once.
    /// </summary>
    public static class EmbeddedTemplate
    {
        private static readonly Lazy<TemplateData> _template = new Lazy<TemplateData>(Read);

        public static TemplateData Load() => _template.Value;

        private static TemplateData Read()
        {
            using (Stream stream = typeof(EmbeddedTemplate).Assembly.GetManifestResourceStream("OMRConsoleReader.template.json"))
            {
                // A missing resource gives null, and Lazy caches that null as well.
                return stream == null ? null : JsonSerializer.Deserialize<TemplateData>(stream);
            }
        }
    }
}
