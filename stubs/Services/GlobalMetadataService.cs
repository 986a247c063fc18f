// Stand-in for the host's global metadata service (IGlobalMetadataProvider): the real one is a
// server of the host program that cannot be had here. Per media object it keeps the facts read
// from the file (times, MIME type, media type and class from the extension) and the properties its
// clients store, numbers every change, and fills a target's [MetadataIdentifier] members.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;

namespace Ellemex.Stubs.Services
{
    public class GlobalMetadataService : IGlobalMetadataProvider
    {
        /// <summary>The properties the service knows, probed in a container handed to StoreMetadata.</summary>
        static readonly PredefinedPropertyKey[] KnownKeys = Enum.GetValues(typeof(PredefinedPropertyKey)).Cast<PredefinedPropertyKey>()
            .Concat(new[] { ExtendedPropertyKey.MediaDateEncoded }).Distinct().ToArray();

        static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".png", "image/png" }, { ".gif", "image/gif" }, { ".bmp", "image/bmp" },
            { ".tif", "image/tiff" }, { ".tiff", "image/tiff" }, { ".heic", "image/heic" }, { ".webp", "image/webp" },
            { ".mp3", "audio/mpeg" }, { ".m4a", "audio/mp4" }, { ".wav", "audio/wav" }, { ".wma", "audio/x-ms-wma" }, { ".flac", "audio/flac" },
            { ".ogg", "audio/ogg" }, { ".aac", "audio/aac" }, { ".mp4", "video/mp4" }, { ".m4v", "video/mp4" }, { ".mov", "video/quicktime" },
            { ".avi", "video/x-msvideo" }, { ".wmv", "video/x-ms-wmv" }, { ".mkv", "video/x-matroska" }, { ".mpg", "video/mpeg" }, { ".3gp", "video/3gpp" },
        };

        static readonly Dictionary<string, string> MediaClasses = new Dictionary<string, string>
        {
            { "image", "object.item.imageItem.photo" }, { "audio", "object.item.audioItem.musicTrack" }, { "video", "object.item.videoItem" },
        };

        readonly object sync = new object();
        readonly ObjectIdPathMapper pathMapper;
        readonly Dictionary<MediaObjectId, Record> records = new Dictionary<MediaObjectId, Record>();
        /// <summary>The object of change n (counted from 1) is at position n - 1.</summary>
        readonly List<MediaObjectId> changes = new List<MediaObjectId>();
        /// <summary>Changes made by reading files for this instance's requests, until ClearChangeIndexes.</summary>
        readonly List<long> ownChanges = new List<long>();
        /// <summary>Objects whose file is read at the next ForceGmdsUpdate (GmdsUpdate.Lazy).</summary>
        readonly HashSet<MediaObjectId> pending = new HashSet<MediaObjectId>();
        readonly Dictionary<string, string> configuration = new Dictionary<string, string>();

        public GlobalMetadataService(ObjectIdPathMapper pathMapper)
        {
            if (pathMapper == null)
            {
                throw new ArgumentNullException("pathMapper");
            }
            this.pathMapper = pathMapper;
        }

        public long InvalidChangeIndex
        {
            get { return -1; }
        }

        public long LastChangeMetadataIndex
        {
            get { lock (sync) return changes.Count; }
        }

        public long LastChangePathMapperIndex
        {
            get { return pathMapper.LastChangeIndex; }
        }

        public string GetConfiguration(string key)
        {
            string value;
            lock (sync) return configuration.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>Sets a value of the service's configuration (as the host does, e.g. its thumbnail corruption count).</summary>
        public void SetConfiguration(string key, string value)
        {
            lock (sync) configuration[key] = value;
        }

        public void AdvancedGetMetadata(IMediaPath path, object target, DateTime lastWriteTimeUtc, GmdsUpdate update)
        {
            if (target == null)
            {
                throw new ArgumentNullException("target");
            }
            Values values;
            lock (sync)
            {
                var record = Get(pathMapper.GetObjectId(path), path, lastWriteTimeUtc, update);
                if (record == null)
                {
                    return;
                }
                values = new Values(record.Values);
            }
            Fill(target, values);
        }

        public void AssignMetadata(IObjectMetadata metadata, object target)
        {
            if (metadata == null || target == null)
            {
                throw new ArgumentNullException(metadata == null ? "metadata" : "target");
            }
            Fill(target, metadata.GeneralMetadata);
        }

        /// <summary>The object's record (only the given keys, all when null); deleted when the path cannot be resolved.</summary>
        public IObjectMetadata GetMetadata(IMediaPath path, IEnumerable<IPropertyKey> keys, DateTime lastWriteTimeUtc, GmdsUpdate update)
        {
            lock (sync)
            {
                return Answer(Get(pathMapper.GetObjectId(path), path, lastWriteTimeUtc, update) ?? new Record { IsDeleted = true }, keys);
            }
        }

        /// <summary>One record per id, in order; null for an id whose file cannot be found.</summary>
        public IEnumerable<IObjectMetadata> GetManyMetadata(IEnumerable<MediaObjectId> objectIds, IEnumerable<IPropertyKey> keys, IEnumerable<DateTime> lastWriteTimesUtc)
        {
            var ids = objectIds.ToList();
            var paths = ids.Select(pathMapper.GetPathToObject).ToList();
            var times = lastWriteTimesUtc.ToList();
            lock (sync)
            {
                return ids.Select((id, i) => paths[i] == null ? null : Answer(Get(id, paths[i], i < times.Count ? times[i] : DateTime.MinValue, GmdsUpdate.Allow), keys)).ToList();
            }
        }

        public IEnumerable<IPropertyKey> GetRequiredMetadata(Type targetType)
        {
            return Members(targetType).SelectMany(m => m.Item2.Keys).Distinct().Select(PropertyKeyFactory.Create).ToList();
        }

        /// <summary>
        /// Stores the properties. Data for a file time older than the stored one is refused unless
        /// ForceTimestampUpdate is given. Every change is published to GetChangedObjectIds.
        /// </summary>
        public long StoreMetadata(MediaObjectId objectId, IPropertyContainer properties, DateTime fileModificationTime, GmdpStoreOptions options)
        {
            if (properties == null)
            {
                return InvalidChangeIndex;
            }
            var given = KnownKeys.Select(PropertyKeyFactory.Create).Where(properties.HasProperty).ToDictionary(k => k.Key, properties.TryGetObject);
            return Change(objectId, fileModificationTime, options, values =>
            {
                foreach (var pair in given)
                {
                    values[pair.Key] = pair.Value;
                }
                return given.Count > 0;
            });
        }

        public long DeleteMetadataProperties(MediaObjectId objectId, IEnumerable<IPropertyKey> keys, DateTime fileModificationTime, GmdpStoreOptions options)
        {
            var names = keys == null ? new List<PredefinedPropertyKey>() : keys.Select(k => k.Key).ToList();
            return Change(objectId, fileModificationTime, options, values => names.Count(values.Remove) > 0);
        }

        public IEnumerable<IMediaObjectId> GetChangedObjectIds(long start, long end)
        {
            lock (sync) return changes.Where((id, i) => i + 1 > start && i + 1 <= end).Distinct().Cast<IMediaObjectId>().ToList();
        }

        public IEnumerable<long> GetChangeIndexes()
        {
            lock (sync) return ownChanges.ToList();
        }

        public void ClearChangeIndexes()
        {
            lock (sync) ownChanges.Clear();
        }

        /// <summary>Reads the files that lazy requests left for later.</summary>
        public void ForceGmdsUpdate()
        {
            lock (sync)
            {
                foreach (var id in pending)
                {
                    var path = pathMapper.GetPathToObject(id);
                    if (path != null)
                    {
                        Read(id, records[id], path);
                    }
                }
                pending.Clear();
            }
        }

        /// <summary>The record of an object, its file read first when the request wants it (under the lock).</summary>
        Record Get(MediaObjectId objectId, IMediaPath path, DateTime lastWriteTimeUtc, GmdsUpdate update)
        {
            var id = ObjectIdPathMapper.Canonical(objectId);
            if (id == null)
            {
                return null;
            }
            Record record;
            if (!records.TryGetValue(id, out record))
            {
                records.Add(id, record = new Record());
            }
            bool outdated = !record.IsRead || record.FileTime != Utc(lastWriteTimeUtc);
            if (update == GmdsUpdate.Force || (outdated && update != GmdsUpdate.Lazy))
            {
                Read(id, record, path);
            }
            else if (outdated)
            {
                pending.Add(id);
            }
            return record;
        }

        /// <summary>Reads the facts of the object's file; a change of them is counted as this instance's.</summary>
        void Read(MediaObjectId id, Record record, IMediaPath path)
        {
            record.IsRead = true;
            var mediaPath = path as MediaPath;
            var written = path.TryGetLastWriteTimeUtc();
            if (mediaPath != null ? !mediaPath.IsExisting() : written == DateTime.MinValue)
            {
                if (!record.IsDeleted)
                {
                    record.IsDeleted = true;
                    ownChanges.Add(Log(id));
                }
                return;
            }
            var facts = new Dictionary<PredefinedPropertyKey, object> { { PredefinedPropertyKey.GeneralDateModified, written } };
            var uri = path.FindUri();
            if (uri != null && uri.IsFile && System.IO.File.Exists(uri.LocalPath))
            {
                facts[PredefinedPropertyKey.GeneralDateCreated] = System.IO.File.GetCreationTimeUtc(uri.LocalPath);
            }
            string mimeType;
            if (MimeTypes.TryGetValue(Path.GetExtension(Uri.UnescapeDataString(path.PathOnVolume)), out mimeType))
            {
                var mediaType = mimeType.Substring(0, mimeType.IndexOf('/'));
                facts[PredefinedPropertyKey.GeneralMimeType] = mimeType;
                facts[PredefinedPropertyKey.GeneralMediaType] = mediaType;
                facts[PredefinedPropertyKey.GeneralMediaClass] = MediaClasses[mediaType];
            }
            object old;
            bool changed = record.IsDeleted || facts.Any(f => !record.Values.TryGetValue(f.Key, out old) || !Equals(old, f.Value));
            foreach (var fact in facts)
            {
                record.Values[fact.Key] = fact.Value;
            }
            record.IsDeleted = false;
            record.FileTime = written;
            if (changed)
            {
                ownChanges.Add(Log(id));
            }
        }

        long Change(MediaObjectId objectId, DateTime fileModificationTime, GmdpStoreOptions options, Func<Dictionary<PredefinedPropertyKey, object>, bool> change)
        {
            var id = ObjectIdPathMapper.Canonical(objectId);
            var time = Utc(fileModificationTime);
            lock (sync)
            {
                Record record = null;
                if (id == null || (records.TryGetValue(id, out record) && time < record.FileTime && (options & GmdpStoreOptions.ForceTimestampUpdate) == 0))
                {
                    return InvalidChangeIndex;
                }
                if (record == null)
                {
                    records.Add(id, record = new Record());
                }
                if (!change(record.Values))
                {
                    return InvalidChangeIndex;
                }
                record.FileTime = time;
                return Log(id);
            }
        }

        long Log(MediaObjectId id)
        {
            changes.Add(id);
            return changes.Count;
        }

        static IObjectMetadata Answer(Record record, IEnumerable<IPropertyKey> keys)
        {
            var wanted = keys == null ? null : new HashSet<PredefinedPropertyKey>(keys.Select(k => k.Key));
            return new ObjectMetadata(new Values(record.Values.Where(p => wanted == null || wanted.Contains(p.Key))), record.IsDeleted);
        }

        static DateTime Utc(DateTime time)
        {
            return time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time;
        }

        /// <summary>The members of a type (and its base types) marked [MetadataIdentifier], private ones too.</summary>
        static IEnumerable<Tuple<MemberInfo, MetadataIdentifierAttribute>> Members(Type type)
        {
            for (; type != null; type = type.BaseType)
            {
                foreach (var member in type.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var attribute = (MetadataIdentifierAttribute)Attribute.GetCustomAttribute(member, typeof(MetadataIdentifierAttribute));
                    if (attribute != null)
                    {
                        yield return Tuple.Create(member, attribute);
                    }
                }
            }
        }

        /// <summary>
        /// Sets each marked property from the first of its keys that has a value, through its
        /// converter; a marked method (key, value) is called once per value. A value that does not
        /// fit is left out.
        /// </summary>
        static void Fill(object target, IPropertyContainer values)
        {
            foreach (var entry in Members(target.GetType()))
            {
                var key = entry.Item2.Keys.Select(PropertyKeyFactory.Create).FirstOrDefault(values.HasProperty);
                if (key == null)
                {
                    continue;
                }
                try
                {
                    var value = values.TryGetObject(key);
                    if (entry.Item2.ConverterType != null)
                    {
                        var converter = (IMetadataValueConverter)Activator.CreateInstance(entry.Item2.ConverterType, true);
                        var withKey = converter as IMetadataValueConverterWithKey;
                        value = withKey != null ? withKey.Convert(value, key) : converter.Convert(value);
                    }
                    var property = entry.Item1 as PropertyInfo;
                    if (property != null)
                    {
                        property.GetSetMethod(true).Invoke(target, new[] { To(value, property.PropertyType) });
                        continue;
                    }
                    var method = (MethodInfo)entry.Item1;
                    var type = method.GetParameters()[1].ParameterType;
                    var many = value as System.Collections.IEnumerable;
                    foreach (var item in many == null || value is string ? new[] { value } : many.Cast<object>())
                    {
                        method.Invoke(target, new[] { key, To(item, type) });
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning("GlobalMetadataService: {0} not set from {1}: {2}", entry.Item1.Name, key, ex.Message);
                }
            }
        }

        static object To(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
            {
                return value;
            }
            var plain = Nullable.GetUnderlyingType(type) ?? type;
            return plain.IsEnum ? Enum.ToObject(plain, Convert.ToInt64(value, CultureInfo.InvariantCulture)) : Convert.ChangeType(value, plain, CultureInfo.InvariantCulture);
        }

        sealed class Record
        {
            public readonly Dictionary<PredefinedPropertyKey, object> Values = new Dictionary<PredefinedPropertyKey, object>();
            /// <summary>The file time the data belongs to.</summary>
            public DateTime FileTime = DateTime.MinValue;
            public bool IsRead;
            public bool IsDeleted;
        }

        sealed class ObjectMetadata : IObjectMetadata, IObjectDatabaseInfo
        {
            public ObjectMetadata(IPropertyContainer generalMetadata, bool isDeleted)
            {
                GeneralMetadata = generalMetadata;
                IsDeleted = isDeleted;
            }

            public IPropertyContainer GeneralMetadata { get; private set; }

            public IObjectDatabaseInfo DatabaseInfo
            {
                get { return this; }
            }

            public bool IsDeleted { get; private set; }
        }

        /// <summary>A copy of stored values, of any type (timestamps too).</summary>
        sealed class Values : IPropertyContainer
        {
            readonly Dictionary<PredefinedPropertyKey, object> values;

            public Values(IEnumerable<KeyValuePair<PredefinedPropertyKey, object>> values)
            {
                this.values = values.ToDictionary(p => p.Key, p => p.Value);
            }

            public bool HasProperty(IPropertyKey key)
            {
                return values.ContainsKey(key.Key);
            }

            public object TryGetObject(IPropertyKey key)
            {
                object value;
                return values.TryGetValue(key.Key, out value) ? value : null;
            }

            public string GetString(IPropertyKey key)
            {
                var value = TryGetObject(key);
                return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            public DateTime GetTimestamp(IPropertyKey key)
            {
                var value = TryGetObject(key);
                DateTime time;
                return value is DateTime ? (DateTime)value
                    : DateTime.TryParse(value as string, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out time) ? time : DateTime.MinValue;
            }

            public void SetString(IPropertyKey key, string value)
            {
                values[key.Key] = value;
            }

            public void SetDouble(IPropertyKey key, double value)
            {
                values[key.Key] = value;
            }

            public void SetBytes(IPropertyKey key, byte[] value)
            {
                values[key.Key] = value;
            }
        }
    }
}
