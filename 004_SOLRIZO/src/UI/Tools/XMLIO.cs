using System.IO;
using System.Xml.Serialization;

namespace SOLRIZO.UI.Tools
{
    /// <summary>
    /// Settings files through XmlSerializer.
    /// </summary>
    public static class XMLIO
    {
        /// <summary>
        /// A missing file gives a new object; a loaded ChangesNotifier gets Deserialized().
        /// </summary>
        public static T Load<T>(string file) where T : new()
        {
            if (!File.Exists(file)) return new T();
            T result;
            using (var stream = File.OpenRead(file))
                result = (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            (result as ChangesNotifier)?.Deserialized();
            return result;
        }

        public static void Save<T>(string file, T data)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(file));
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            using (var stream = File.Create(file))
                new XmlSerializer(typeof(T)).Serialize(stream, data);
        }
    }
}
