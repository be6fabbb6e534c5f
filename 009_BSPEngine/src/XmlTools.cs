using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace BSPEngine
{
    /// <summary>
    /// Loads and saves objects as XML files or strings with XmlSerializer; extraTypes are the derived types that the
    /// object's fields may hold.
    /// </summary>
    public static class XmlTools
    {
        /// <summary>
        /// An object stored in its own file; it remembers the file it was loaded from or saved to, so that saving it
        /// under a new name replaces that file.
        /// </summary>
        public class SerializableObjectWithFileNameTracking
        {
            [XmlIgnore]
            public string FileName;
        }

        public static T LoadObject<T>(string file, params Type[] extraTypes)
        {
            using (var stream = File.OpenRead(file))
                return (T)new XmlSerializer(typeof(T), extraTypes ?? new Type[0]).Deserialize(stream);
        }

        public static void SaveObject(object obj, string file, params Type[] extraTypes)
        {
            string dir = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            using (var writer = XmlWriter.Create(file, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) }))
                new XmlSerializer(obj.GetType(), extraTypes ?? new Type[0]).Serialize(writer, obj);
        }

        public static string SaveObjectToString(object obj, params Type[] extraTypes)
        {
            var writer = new StringWriter();
            new XmlSerializer(obj.GetType(), extraTypes ?? new Type[0]).Serialize(writer, obj);
            return writer.ToString();
        }

        public static T LoadObjectFromString<T>(string text, params Type[] extraTypes)
        {
            return (T)new XmlSerializer(typeof(T), extraTypes ?? new Type[0]).Deserialize(new StringReader(text));
        }

        static string LocalAppDataDir(string subdir)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), subdir);
        }

        /// <summary>
        /// Loads every file with the extension from the folder under the local application data; files that do not
        /// load are skipped.
        /// </summary>
        public static List<T> LoadFromLocalAppData<T>(string subdir, string extension) where T : SerializableObjectWithFileNameTracking
        {
            var result = new List<T>();
            string dir = LocalAppDataDir(subdir);
            if (!Directory.Exists(dir))
                return result;
            foreach (var file in Directory.GetFiles(dir, "*" + extension))
            {
                try
                {
                    var obj = LoadObject<T>(file);
                    obj.FileName = file;
                    result.Add(obj);
                }
                catch (InvalidOperationException)
                {
                }
            }
            return result;
        }

        public static void SaveUnderLocalAppData<T>(T obj, string subdir, string name, string extension) where T : SerializableObjectWithFileNameTracking
        {
            string file = Path.Combine(LocalAppDataDir(subdir), name + extension);
            SaveObject(obj, file);
            if (obj.FileName != null && obj.FileName != file && File.Exists(obj.FileName))
                File.Delete(obj.FileName);
            obj.FileName = file;
        }
    }
}
