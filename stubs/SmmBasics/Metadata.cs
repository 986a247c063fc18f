// Stand-in for the maker's framework (SmmBasics), not served by any registry: property keys and
// containers, the basic file facts (BasicMetadataProvider) and the tag list converter, written
// from src's callers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmContracts.MediaLibrary;

namespace Ellemex.Framework.SmmBasics
{
    public static class PropertyKeyFactory
    {
        private static readonly ConcurrentDictionary<PredefinedPropertyKey, IPropertyKey> keys =
            new ConcurrentDictionary<PredefinedPropertyKey, IPropertyKey>();

        /// <summary>The key object of a property; the same object for the same key.</summary>
        public static IPropertyKey Create(PredefinedPropertyKey key)
        {
            return keys.GetOrAdd(key, k => new PropertyKey(k));
        }

        private sealed class PropertyKey : IPropertyKey
        {
            public PropertyKey(PredefinedPropertyKey key)
            {
                Key = key;
            }

            public PredefinedPropertyKey Key { get; private set; }

            public override bool Equals(object obj)
            {
                var other = obj as IPropertyKey;
                return other != null && other.Key == Key;
            }

            public override int GetHashCode()
            {
                return Key.GetHashCode();
            }

            public override string ToString()
            {
                return Key.ToString();
            }
        }
    }

    /// <summary>
    /// Metadata values by key (compared by IPropertyKey.Key). Reading a key that is not there
    /// gives null, or DateTime.MinValue for a timestamp.
    /// </summary>
    public class PropertyContainer : IPropertyContainer
    {
        private readonly Dictionary<PredefinedPropertyKey, object> values = new Dictionary<PredefinedPropertyKey, object>();

        public bool HasProperty(IPropertyKey key)
        {
            return values.ContainsKey(KeyOf(key));
        }

        public object TryGetObject(IPropertyKey key)
        {
            object value;
            return values.TryGetValue(KeyOf(key), out value) ? value : null;
        }

        public string GetString(IPropertyKey key)
        {
            var value = TryGetObject(key);
            return value == null ? null : System.Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public DateTime GetTimestamp(IPropertyKey key)
        {
            var value = TryGetObject(key);
            if (value is DateTime)
            {
                return (DateTime)value;
            }
            if (value is DateTimeOffset)
            {
                return ((DateTimeOffset)value).UtcDateTime;
            }
            DateTime parsed;
            var text = value as string;
            if (text != null && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed))
            {
                return parsed;
            }
            return DateTime.MinValue;
        }

        public void SetString(IPropertyKey key, string value)
        {
            values[KeyOf(key)] = value;
        }

        public void SetDouble(IPropertyKey key, double value)
        {
            values[KeyOf(key)] = value;
        }

        public void SetBytes(IPropertyKey key, byte[] value)
        {
            values[KeyOf(key)] = value;
        }

        private static PredefinedPropertyKey KeyOf(IPropertyKey key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            return key.Key;
        }
    }

    /// <summary>
    /// The basic facts of a media file: whether it exists, its size and its file times (UTC),
    /// read from the file system for a local file. Derived classes add members the metadata
    /// service fills.
    /// </summary>
    public class BasicMetadataProvider
    {
        /// <summary>Reads the facts of a local file; another uri counts as not existing.</summary>
        public BasicMetadataProvider(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }
            if (uri.IsFile)
            {
                var info = new FileInfo(uri.LocalPath);
                if (info.Exists)
                {
                    IsExisting = true;
                    FileSize = info.Length;
                    FileCreationTime = info.CreationTimeUtc;
                    FileModificationTime = info.LastWriteTimeUtc;
                }
            }
        }

        /// <summary>Facts known already, of an existing file.</summary>
        public BasicMetadataProvider(DateTime fileModificationTime, long fileSize)
        {
            IsExisting = true;
            FileModificationTime = fileModificationTime;
            FileSize = fileSize;
        }

        public bool IsExisting { get; private set; }

        public long FileSize { get; private set; }

        public DateTime FileCreationTime { get; protected set; }

        public DateTime FileModificationTime { get; protected set; }

        public MediaKind MediaKind { get; protected set; }
    }

    /// <summary>
    /// Tag lists kept in one string: names separated by Splitters[0] (';'), which a tag name
    /// cannot contain.
    /// </summary>
    public abstract class TagNamesConvertBase
    {
        public static readonly char[] Splitters = { ';' };

        /// <summary>The names in order, trimmed, empty ones left out: "a; b;;c" gives a, b, c.</summary>
        public static IEnumerable<string> Split(string tagNames)
        {
            if (string.IsNullOrEmpty(tagNames))
            {
                return new List<string>();
            }
            return tagNames.Split(Splitters).Select(name => name.Trim()).Where(name => name.Length > 0).ToList();
        }

        /// <summary>The names joined by "; ", e.g. a, b gives "a; b".</summary>
        public static string Join(IEnumerable<string> tagNames)
        {
            if (tagNames == null)
            {
                throw new ArgumentNullException("tagNames");
            }
            return string.Join(Splitters[0] + " ", tagNames.Select(name => name.Trim()).Where(name => name.Length > 0));
        }
    }

    /// <summary>
    /// Converts a raw keyword value (one string, or several) to the list of tag names.
    /// </summary>
    public class TagNamesConvert : TagNamesConvertBase, IMetadataValueConverter
    {
        public object Convert(object value)
        {
            var text = value as string;
            if (text != null)
            {
                return Split(text);
            }
            var texts = value as IEnumerable<string>;
            if (texts != null)
            {
                return texts.SelectMany(Split).ToList();
            }
            return new List<string>();
        }
    }
}
