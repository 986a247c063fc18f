/*
 * Stores one typed value per scope and key pair as an Entity Framework entity, keeping the value
 * as a byte array plus an integer type tag. Value is the entry point: its getter decodes Storage
 * according to StorageType on first use and caches the result, and its setter encodes a new value
 * into both fields before caching it. Booleans, chars, the numeric primitives, DateTime and
 * strings get fixed encodings through BitConverter and UTF-8, and any other type goes through
 * BinaryFormatter. GetOrCreate finds an entry with TryGet, or adds and saves a new one whose type
 * tag is Null.
 */
namespace Ellemex.Framework.MediaLibrary
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Data.Entity.Core.Objects.DataClasses;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Text;
    using Ellemex.Framework.MediaLibrary.Helper;

    [Serializable()]
    [EdmEntityTypeAttribute(NamespaceName="Model", Name="Property")]
    [global::System.Runtime.Serialization.DataContractAttribute(IsReference=true)]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("EdmxTool", "1.0.0.0")]
    public class Property : EntityBase
    {
        public const string ScopeSeparator = ":";

        /// <summary>
        /// Cache of the decoded Value. It is not mapped, so it lives only in this instance. A null
        /// cache means "not yet decoded", so an entry that holds null is decoded again on every
        /// read.
        /// </summary>
        private object deserializedValue;
        public object Value
        {
            get
            {
                return deserializedValue ?? (deserializedValue = DeserializeFromStorage());
            }

            set
            {
                // The check compares object references. Assigning the same instance does nothing,
                // but a freshly boxed number equal to the old one is re-encoded and reported as a
                // change to Storage and StorageType.
                if (deserializedValue != value)
                {
                    // Encoding runs before the cache is updated. If SerializeToStorage throws on
                    // the BinaryFormatter path, the cache keeps its old value.
                    SerializeToStorage(value);
                    deserializedValue = value;
                }
            }
        }

        #region Helpers
        /// <summary>
        /// StorageType holds the numeric values of these members in the database. Renumbering or
        /// reordering them would make existing rows decode as the wrong type.
        /// </summary>
        private enum ValueType
        {
            Null = 0,
            Boolean = 1,
            Char = 2,
            Double = 3,
            Int16 = 4,
            Int32 = 5,
            Int64 = 6,
            Single = 7,
            UInt16 = 8,
            UInt32 = 9,
            UInt64 = 10,
            DateTime = 11,
            String = 12,
            Object = 13
        }

        /// <summary>
        /// Returns the first entry whose Scope and Key match exactly. The query has no ordering, so
        /// if duplicates exist, which one comes back is not fixed here. When nothing matches, it
        /// returns false and property is null.
        /// </summary>
        internal static bool TryGet(Entities context, string scope, string key, out Property property)
        {
            property = context.Property.Where(p => p.Scope == scope && p.Key == key).FirstOrDefault();
            return (property != null);
        }

        /// <summary>
        /// A null context throws. Otherwise the matching entry is returned as found, or a new one
        /// is created, added to the context and saved before it is returned.
        /// </summary>
        public static Property GetOrCreate(Entities context, string scope, string key)
        {
            if (context == null)
            { throw new ArgumentNullException("context"); }
            Property property;
            if (!TryGet(context, scope, key, out property))
            {
                // StorageType 0 is ValueType.Null, so reading Value on the new entry returns null
                // without touching Storage, which the factory leaves unset.
                property = CreateProperty(0, scope, key, 0);
                context.AddToProperty(property);
                context.MediaLibrary.Save(true);
            }
            return property;
        }

        private object DeserializeFromStorage()
        {
            // Any StorageType value not listed here, as well as 13 (Object), falls through to the
            // default branch and goes to BinaryFormatter.
            switch ((ValueType)StorageType)
            {
                case ValueType.Null: return null;
                // Each BitConverter call reads from offset 0 in this machine's byte order,
                // matching the GetBytes calls in SerializeToStorage. For example, an Int32 of 5 is
                // stored as four bytes and reads back as 5.
                case ValueType.Boolean: return BitConverter.ToBoolean(Storage, 0);
                case ValueType.Char: return BitConverter.ToChar(Storage, 0);
                case ValueType.Double: return BitConverter.ToDouble(Storage, 0);
                case ValueType.Int16: return BitConverter.ToInt16(Storage, 0);
                case ValueType.Int32: return BitConverter.ToInt32(Storage, 0);
                case ValueType.Int64: return BitConverter.ToInt64(Storage, 0);
                case ValueType.Single: return BitConverter.ToSingle(Storage, 0);
                case ValueType.UInt16: return BitConverter.ToUInt16(Storage, 0);
                case ValueType.UInt32: return BitConverter.ToUInt32(Storage, 0);
                case ValueType.UInt64: return BitConverter.ToUInt64(Storage, 0);
                // Only the ticks are stored, so a DateTime comes back with Kind Unspecified
                // whatever its Kind was when it was set.
                case ValueType.DateTime: return new DateTime(BitConverter.ToInt64(Storage, 0));
                // The whole array is decoded as UTF-8, so an empty array gives an empty string.
                case ValueType.String: return Encoding.UTF8.GetString(Storage);
                default:
                    using (var memoryStream = new MemoryStream(Storage))
                    {
                        var binFormatter = new BinaryFormatter();
                        try
                        {
                            return binFormatter.Deserialize(memoryStream);
                        }
                        catch (Exception ex)
                        {
                            // A failed deserialization is traced and yields null. Because the
                            // cache then stays null, decoding is tried again on the next read.
                            MHStackTrace.Instance.Trace(ex);
                            return null;
                        }

                    }
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily", Justification = "newValue type is object. Must be casted to match GetBytes(string) signature.")]
        private void SerializeToStorage(object newValue)
        {
            // Null is stored as type Null with an empty array rather than a null array.
            if (newValue == null)
            {
                StorageType = (int)ValueType.Null;
                Storage = new byte[0];
                return;
            }

            // The as bool? test matches a boxed bool. Each later check is an exact type test, so a
            // boxed int is stored as Int32 and never widened, and a decimal reaches the
            // BinaryFormatter path.
            var val = newValue as bool?;
            if (val != null)
            {
                StorageType = (int)ValueType.Boolean;
                Storage = BitConverter.GetBytes((bool)newValue);
                return;
            }

            if (newValue is char)
            {
                StorageType = (int)ValueType.Char;
                Storage = BitConverter.GetBytes((char)newValue);
                return;
            }

            if (newValue is double)
            {
                StorageType = (int)ValueType.Double;
                Storage = BitConverter.GetBytes((double)newValue);
                return;
            }

            if (newValue is short)
            {
                StorageType = (int)ValueType.Int16;
                Storage = BitConverter.GetBytes((short)newValue);
                return;
            }

            if (newValue is int)
            {
                StorageType = (int)ValueType.Int32;
                Storage = BitConverter.GetBytes((int)newValue);
                return;
            }

            if (newValue is long)
            {
                StorageType = (int)ValueType.Int64;
                Storage = BitConverter.GetBytes((long)newValue);
                return;
            }

            if (newValue is float)
            {
                StorageType = (int)ValueType.Single;
                Storage = BitConverter.GetBytes((float)newValue);
                return;
            }

            if (newValue is ushort)
            {
                StorageType = (int)ValueType.UInt16;
                Storage = BitConverter.GetBytes((ushort)newValue);
                return;
            }

            if (newValue is uint)
            {
                StorageType = (int)ValueType.UInt32;
                Storage = BitConverter.GetBytes((uint)newValue);
                return;
            }

            if (newValue is ulong)
            {
                StorageType = (int)ValueType.UInt64;
                Storage = BitConverter.GetBytes((ulong)newValue);
                return;
            }

            if (newValue is DateTime)
            {
                StorageType = (int)ValueType.DateTime;
                // A DateTime is reduced to its Ticks and stored as eight bytes, the same layout as
                // Int64 but tagged DateTime so that it reads back as a DateTime.
                Storage = BitConverter.GetBytes(((DateTime)newValue).Ticks);
                return;
            }

            if (newValue is string)
            {
                StorageType = (int)ValueType.String;
                // The text is stored with no length prefix or terminator, so the whole Storage
                // array is the string.
                Storage = Encoding.UTF8.GetBytes((string)newValue);
                return;
            }

            // If no native contract supports this type then just serialize
            // BinaryFormatter throws for types not marked serializable. The exception is not
            // caught here, and StorageType and Storage are left as they were.
            using (var memoryStream = new MemoryStream())
            {
                var binFormatter = new BinaryFormatter();
                binFormatter.Serialize(memoryStream, newValue);
                memoryStream.Position = 0;
                Storage = memoryStream.ToArray();
                StorageType = (int)ValueType.Object;
            }
        }

        #endregion
        
        #region Parameterized Factory Method

        /// <summary>
        /// Create a new Property object.
        /// </summary>
        /// <param name="pKProperty">Initial value of the PKProperty property.</param>
        /// <param name="scope">Initial value of the Scope property.</param>
        /// <param name="key">Initial value of the Key property.</param>
        /// <param name="storageType">Initial value of the StorageType property.</param>
        public static Property CreateProperty(global::System.Int64 pKProperty, global::System.String scope, global::System.String key, global::System.Int32 storageType)
        {
            // Storage is left unset. Passing a non-zero storageType without later setting Value
            // leaves Storage null, and reading Value would then fail inside BitConverter or the
            // formatter.
            Property property = new Property();
            property.PKProperty = pKProperty;
            property.Scope = scope;
            property.Key = key;
            property.StorageType = storageType;
            return property;
        }
        #endregion
        #region Primitive Properties

        /// <summary>
        /// There are no comments for Property PKProperty in the schema.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=true, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int64 PKProperty
        {
            get
            {
                return _PKProperty;
            }
            set
            {
                // As with the other key setters, notification is skipped only when the value is
                // unchanged.
                if (_PKProperty != value)
                {
                    this.ReportPropertyChanging("PKProperty");
                    _PKProperty = StructuralObject.SetValidValue(value);
                    this.ReportPropertyChanged("PKProperty");
                }
            }
        }
        private global::System.Int64 _PKProperty;
    
        /// <summary>
        /// There are no comments for Property Scope in the schema.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.String Scope
        {
            get
            {
                return _Scope;
            }
            set
            {
                this.ReportPropertyChanging("Scope");
                // Scope and Key reject null through SetValidValue with false, and TryGet compares
                // both for exact equality.
                _Scope = StructuralObject.SetValidValue(value, false);
                this.ReportPropertyChanged("Scope");
            }
        }
        private global::System.String _Scope;
    
        /// <summary>
        /// There are no comments for Property Key in the schema.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = false)]
        [DataMemberAttribute()]
        public global::System.String Key
        {
            get
            {
                return _Key;
            }
            set
            {
                this.ReportPropertyChanging("Key");
                _Key = StructuralObject.SetValidValue(value, false);
                this.ReportPropertyChanged("Key");
            }
        }
        private global::System.String _Key;
    
        /// <summary>
        /// There are no comments for Property Storage in the schema.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty = false, IsNullable = true)]
        [DataMemberAttribute()]
        private global::System.Byte[] Storage
        {
            get
            {
                return StructuralObject.GetValidValue(_Storage);
            }
            set
            {
                this.ReportPropertyChanging("Storage");
                // Storage is private, and within this class it is assigned only in
                // SerializeToStorage, which sets it together with StorageType.
                _Storage = StructuralObject.SetValidValue(value, true);
                this.ReportPropertyChanged("Storage");
            }
        }
        private global::System.Byte[] _Storage;
    
        /// <summary>
        /// There are no comments for Property StorageType in the schema.
        /// </summary>
        [EdmScalarPropertyAttribute(EntityKeyProperty=false, IsNullable=false)]
        [DataMemberAttribute()]
        public global::System.Int32 StorageType
        {
            get
            {
                return _StorageType;
            }
            // The setter is private, so from outside the class StorageType can be set only through
            // CreateProperty, and later changes happen through Value.
            private set
            {
                this.ReportPropertyChanging("StorageType");
                _StorageType = StructuralObject.SetValidValue(value);
                this.ReportPropertyChanged("StorageType");
            }
        }
        private global::System.Int32 _StorageType;
        #endregion
    }
}
