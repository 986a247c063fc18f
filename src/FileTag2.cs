using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Data.SQLite;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Data.Entity.Core.Objects;
using System.Globalization;
using System.Data.Common;
using System.Data;
using System.IO;
using System.CodeDom.Compiler;
using System.Runtime.Serialization;

using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.MediaLibrary.Helper;
using System.Runtime.InteropServices;

namespace Ellemex.Framework.MediaLibrary
{    
    /// <summary>
    /// No Metadata available for this EDM Entity.
    /// </summary>
    [Serializable()]
    [EdmEntityType(NamespaceName="Model", Name="FileTag2")]
    [DataContract(IsReference = true)]
    [GeneratedCode("EdmxTool", "1.0.0.0")]
    public class FileTag2 : EntityBase    
    {
        #region Factory Method

        /// <summary>
        /// Create a new FileTag2 object.
        /// </summary>
        /// <param name="pKFileTag">Initial value of the PKFileTag property.</param>
        /// <param name="primaryKey">Initial value of the PrimaryKey property.</param>
        /// <param name="keyType">Initial value of the KeyType property.</param>
        public static FileTag2 CreateFileTag2(long pKFileTag, long primaryKey, byte keyType)
        {
            FileTag2 fileTag2 = new FileTag2();
            fileTag2.PKFileTag = pKFileTag;
            fileTag2.PrimaryKey = primaryKey;
            fileTag2.KeyType = keyType;
            return fileTag2;
        }

        #endregion

        #region Primitive Properties

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
        [DataMember()]
        public long PKFileTag
        {
            get
            {
                return _PKFileTag;
            }
            set
            {
                if (_PKFileTag != value)
                {
                    ReportPropertyChanging("PKFileTag");
                    _PKFileTag = StructuralObject.SetValidValue(value);
                    ReportPropertyChanged("PKFileTag");
                }
            }
        }
        private long _PKFileTag;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMember()]
        public long PrimaryKey
        {
            get
            {
                return _PrimaryKey;
            }
            set
            {
                ReportPropertyChanging("PrimaryKey");
                _PrimaryKey = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("PrimaryKey");
            }
        }
        private long _PrimaryKey;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMember()]
        public byte KeyType
        {
            get
            {
                return _KeyType;
            }
            set
            {
                ReportPropertyChanging("KeyType");
                _KeyType = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("KeyType");
            }
        }
        private byte _KeyType;

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=true)]
        [DataMember()]
        public Nullable<bool> IsFolderTagParsed
        {
            get
            {
                return _IsFolderTagParsed;
            }
            set
            {
                ReportPropertyChanging("IsFolderTagParsed");
                _IsFolderTagParsed = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("IsFolderTagParsed");
            }
        }
        private Nullable<bool> _IsFolderTagParsed;

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMember()]
        public int KeyNumber
        {
            get
            {
                return _KeyNumber;
            }
            set
            {
                ReportPropertyChanging("KeyNumber");
                _KeyNumber = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("KeyNumber");
            }
        }
        private int _KeyNumber;
    
        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=true)]
        [DataMember()]
        public byte[] KeyList
        {
            get
            {
                return StructuralObject.GetValidValue(_KeyList);
            }
            set
            {
                ReportPropertyChanging("KeyList");
                _KeyList = StructuralObject.SetValidValue(value, true);
                ReportPropertyChanged("KeyList");
            }
        }
        private byte[] _KeyList;

        /// <summary>
        /// No Metadata Documentation available.
        /// </summary>
        [EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
        [DataMember()]
        public bool IsUserTagParsed
        {
            get
            {
                return _IsUserTagParsed;
            }
            set
            {
                ReportPropertyChanging("IsUserTagParsed");
                _IsUserTagParsed = StructuralObject.SetValidValue(value);
                ReportPropertyChanged("IsUserTagParsed");
            }
        }
        private bool _IsUserTagParsed;

        #endregion
    
        #region FileTag2 Queries

        private static QueryAdapter2<Entities, int, int, IQueryable<FileTag2>> FilesQuery = new QueryAdapter2<Entities, int, int, System.Linq.IQueryable<FileTag2>>(
            (entities, startKey, endKey) => entities.FileTag2
                .Where(fileTag2 => fileTag2.PrimaryKey >= startKey && fileTag2.PrimaryKey <= endKey && fileTag2.KeyType == (byte)0)
                .OrderBy(fileTag2 => fileTag2.PrimaryKey)
            );

        private static QueryAdapter2<Entities, int, int, IQueryable<FileTag2>> TagsQuery = new QueryAdapter2<Entities, int, int, System.Linq.IQueryable<FileTag2>>(
            (entities, startKey, endKey) => entities.FileTag2
                .Where(fileTag2 => fileTag2.PrimaryKey >= startKey && fileTag2.PrimaryKey <= endKey && fileTag2.KeyType == (byte)1)
                .OrderBy(fileTag2 => fileTag2.PrimaryKey)
            );

        private static QueryAdapter2<Entities, int, int, IQueryable<File>> NotWritingFilesQuery = new QueryAdapter2<Entities, int, int, System.Linq.IQueryable<File>>(
            (entities, startKey, endKey) => entities.File
                .Where(file => file.PKFile >= startKey && file.PKFile <= endKey && (file.StateInternal & 6) == 0) 
            );

        #endregion

        #region Query for multi key

        private static QueryAdapter3<Entities, int, int, byte, IQueryable<FileTag2>> FileTags2Query = new QueryAdapter3<Entities, int, int, byte, System.Linq.IQueryable<FileTag2>>(
            (entities, startKey, endKey, keyType) => entities.FileTag2
                .Where(fileTag2 => fileTag2.KeyType == keyType && fileTag2.PrimaryKey >= startKey && fileTag2.PrimaryKey <= endKey)
                .OrderBy(fileTag2 => fileTag2.PrimaryKey)
            );

        #region Block Multi Key

        private const int queryBlockSize = 1024;

        #endregion

        #endregion

        #region Low-Level Method

        private static void AddFileTagsLowLevel(DbConnection connection, long key, byte[] keyKist, byte keyType)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = string.Format(CultureInfo.InvariantCulture, "INSERT INTO FileTag2 (PrimaryKey, KeyType, KeyNumber, KeyList) VALUES (\"{0}\", \"{1}\", \"{2}\", ?)", key, keyType, (keyKist.Length) / Marshal.SizeOf(typeof(Int32)));
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = "KeyList";
                parameter.DbType = DbType.Binary;
                parameter.Value = keyKist;
                command.Parameters.Add(parameter);

                command.ExecuteNonQuery();
            }
        }

        private static void AddFileTagsLowLevel(DbConnection connection, long key, List<byte> keyKist, byte keyType)
        {
            AddFileTagsLowLevel(connection, key, keyKist.ToArray(), keyType);
        }

        private static void AddFileTagsLowLevel(DbConnection connection, long key, List<int> keyKist, byte keyType)
        {
            AddFileTagsLowLevel(connection, key, GetBinaryFromkeyList(keyKist.ToArray()), keyType);
        }

        #endregion

        #region Update from old FileTag to FileTag2 Method

        internal static void UpgradeFromOldFileTag(DbConnection connection)
        {
            SortedList<int, List<int>> dictionaryTag = new SortedList<int, List<int>>();

            using (var transaction = connection.BeginTransaction())
            {
                string queryCommandText = "SELECT FKFile,FKTag FROM FileTag ORDER BY FKFile, FKTag";
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = queryCommandText;

                    using (var dataReader = command.ExecuteReader())
                    {
                        List<byte> keyKist = new List<byte>();

                        int fileKey = 0;
                        if (dataReader.Read())
                        {
                            fileKey = (int)dataReader.GetInt64(0);
                            do
                            {
                                int fileKeyResult = (int)dataReader.GetInt64(0);
                                int tagKeyResult = (int)dataReader.GetInt64(1);
                                // for tag
                                List<int> keyKistForTag = null;
                                if (!dictionaryTag.TryGetValue(tagKeyResult, out keyKistForTag))
                                {
                                    keyKistForTag = new List<int>();
                                    keyKistForTag.Add(fileKeyResult);
                                    dictionaryTag.Add(tagKeyResult, keyKistForTag);
                                }
                                else
                                {
                                    keyKistForTag.Add(fileKeyResult);
                                }
                                // for file
                                if (fileKeyResult == fileKey)
                                {
                                    keyKist.AddRange(BitConverter.GetBytes(tagKeyResult));
                                    continue;
                                }
                                else
                                {
                                    // Add low level FileTag2 Entry
                                    AddFileTagsLowLevel(connection, (long)fileKey, keyKist, (byte)FileTagType.File);
                                    fileKey = fileKeyResult;
                                    keyKist.Clear();
                                    keyKist.AddRange(BitConverter.GetBytes(tagKeyResult));
                                    continue;
                                }
                            }
                            while (dataReader.Read());
                        }

                        if (keyKist.Count != 0)
                        {
                            // Add low level FileTag2 Entry
                            AddFileTagsLowLevel(connection, (long)fileKey, keyKist, (byte)FileTagType.File);
                        }
                    }

                    foreach (var pair in dictionaryTag)
                    {
                        pair.Value.Sort();
                        AddFileTagsLowLevel(connection, pair.Key, pair.Value, (byte)FileTagType.Tag);
                    }
                }

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "DROP TABLE FileTag";
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
            }
        }

        #endregion

        #region Common Method

        private static byte[] GetBinaryFromkeyList(int[] pkList)
        {
            int length = pkList.Length * Marshal.SizeOf(typeof(Int32));
            Byte[] xByteArraySource = new Byte[length];
            System.Buffer.BlockCopy(pkList, 0, xByteArraySource, 0, length);
            return xByteArraySource;
        }

        internal static int SetPrimaryKeyList(FileTag2 fileTag2, int[] pkList)
        {
            if (pkList != null)
            {
                fileTag2.KeyList = GetBinaryFromkeyList(pkList);
                return pkList.Length;
            }
            fileTag2.KeyList = null;
            return 0;
        }

        internal static FileTag2 CreateFileTag2(long primaryKey, FileTagType type, int[] pkList)
        {
            FileTag2 ft = new FileTag2();
            ft.PrimaryKey = primaryKey;
            ft.KeyType = (byte)type;
            if (type == FileTagType.File)
                ft.IsFolderTagParsed = false;
            ft.KeyNumber = SetPrimaryKeyList(ft, pkList);
            
            return ft;
        }

        internal static bool AddPrimaryKeys(ref int[] primaryKeys, int[] addingKeys)
        {
            bool isAdded = false;
            if (addingKeys != null && addingKeys.Length != 0)
            {
                if (primaryKeys == null || primaryKeys.Length == 0)
                {
                    primaryKeys = new int[addingKeys.Length];
                    Array.Copy(addingKeys, primaryKeys, addingKeys.Length);
                }
                else
                {
                    List<KeyValuePair<int, int>> insertions = new List<KeyValuePair<int, int>>();
                    int oldLength = primaryKeys.Length;
                    int searchEnd = oldLength;
                    for (int i = addingKeys.Length - 1; i >= 0; i--)
                    {
                        int position = Array.BinarySearch<int>(primaryKeys, 0, searchEnd, addingKeys[i]);
                        if (position < 0)
                        {
                            position = ~position;
                            insertions.Add(new KeyValuePair<int, int>(position, addingKeys[i]));
                            searchEnd = position;
                        }
                    }

                    int insertCount = insertions.Count;
                    if (insertCount == 0)
                        return isAdded;

                    Array.Resize<int>(ref primaryKeys, oldLength + insertCount);
                    searchEnd = oldLength;
                    for (int i = 0; i < insertCount; i++)
                    {
                        int position = insertions[i].Key;
                        if (position != searchEnd)
                            Array.Copy(primaryKeys, position, primaryKeys, position + insertCount - i, searchEnd - position);
                        primaryKeys[position + insertCount - i - 1] = insertions[i].Value;
                        searchEnd = position;
                    }
                }
                isAdded = true;
            }
            return isAdded;
        }

        internal static bool DeletePrimaryKeys(ref int[] primaryKeys, int[] deletingKeys)
        {
            bool isDeleted = false;
            if (primaryKeys == null || primaryKeys.Length == 0)
                return isDeleted;

            if (deletingKeys != null && deletingKeys.Length != 0)
            {
                int searchStart = 0;
                int searchLength = primaryKeys.Length;
                List<int> deletedIndexes = new List<int>();
                for (int i = 0; i < deletingKeys.Length; i++)
                {
                    int position = Array.BinarySearch<int>(primaryKeys, searchStart, searchLength, deletingKeys[i]);
                    if (position < 0)
                    {
                        position = ~position;
                        if (position == primaryKeys.Length)
                            break;
                        searchStart = position;
                        searchLength = primaryKeys.Length - position;
                    }
                    else
                    {
                        deletedIndexes.Add(position);
                        searchLength = primaryKeys.Length - position - 1;
                        searchStart = position + 1;
                    }
                }

                int deleteCount = deletedIndexes.Count;
                if (deleteCount == 0)
                    return isDeleted;

                isDeleted = true;
                int[] remainingKeys = new int[primaryKeys.Length - deleteCount];
                int index = 0;
                Array.Copy(primaryKeys, 0, remainingKeys, 0, deletedIndexes[index]);
                do
                {
                    int deletedIndex = deletedIndexes[index];
                    index++;
                    int nextIndex = primaryKeys.Length;
                    if (index < deleteCount)
                        nextIndex = deletedIndexes[index];
                    Array.Copy(primaryKeys, deletedIndex + 1, remainingKeys, deletedIndex - index + 1, nextIndex - deletedIndex - 1);
                }
                while (index < deleteCount);

                primaryKeys = remainingKeys;
            }
            return isDeleted;
        }

        #endregion


        private static bool AddHelp(Entities context, int startIndex, int endIndex, int[] primaryKeys, int[] keyList, FileTagType type, SortedList<int, int[]> changedEntry = null)
        {
            bool needChange = false;
            System.Linq.IQueryable<FileTag2> fileTags2 = FileTags2Query.Invoke(context, primaryKeys[startIndex], primaryKeys[endIndex], (byte)type);
            IEnumerator<FileTag2> itor = null;
            if (fileTags2 != null && fileTags2.Any())
            {
                itor = fileTags2.GetEnumerator();
                itor.MoveNext();
            }

            int i = startIndex;

            while (i <= endIndex)
            {
                if (itor == null)
                {
                    if (needChange == false)
                        needChange = true;

                    FileTag2 newft = CreateFileTag2(primaryKeys[i], type, keyList);
                    context.AddToFileTag2(newft);
                    if (changedEntry != null)
                    {
                        if (!changedEntry.ContainsKey((int)newft.PrimaryKey))
                            changedEntry.Add((int)newft.PrimaryKey, keyList);
                    }
                    i++;
                }
                else
                {   
                    FileTag2 ft = itor.Current;
                    if (ft.PrimaryKey == primaryKeys[i])
                    {
                        int[] entryPrimaryKeyList = GetAllPrimaryKeyFromBinary(ft.KeyList, ft.KeyNumber);
                        if (AddPrimaryKeys(ref entryPrimaryKeyList, keyList))
                        {
                            if (needChange == false)
                                needChange = true;

                            SetPrimaryKeyList(ft, entryPrimaryKeyList);
                            ft.KeyNumber = entryPrimaryKeyList.Length;

                            if (changedEntry != null)
                            {
                                if (!changedEntry.ContainsKey((int)ft.PrimaryKey))
                                    changedEntry.Add((int)ft.PrimaryKey, entryPrimaryKeyList);
                            }
                        }
                        
                        if (!itor.MoveNext())
                            itor = null;
                        i++;
                    }
                    else if (ft.PrimaryKey < primaryKeys[i])
                    {
                        if (!itor.MoveNext())
                            itor = null;
                    }
                    else
                    {
                        if (needChange == false)
                            needChange = true;

                        FileTag2 newft = CreateFileTag2(primaryKeys[i], type, keyList);
                        context.AddToFileTag2(newft);

                        if (changedEntry != null)
                        {
                            if (!changedEntry.ContainsKey((int)newft.PrimaryKey))
                                changedEntry.Add((int)newft.PrimaryKey, keyList);
                        }
                        i++;
                    } 
                }
            }

            return needChange;
        }

        private static void ReoprtTagKeyListChangedAsync(MediaLibrary library, SortedList<int, int[]> changedEntry)
        {
            if (changedEntry != null && changedEntry.Any())
            {
                library.BeginInvoke(() =>
                {
                    library.ReportTagkeyListChanged(new TagKeyListChangedEventArgs(changedEntry));
                });
            }
        }

        private static bool AddKeysHelp(MediaLibrary library, int[] primaryKeys, int[] keyList, FileTagType keyType, SortedList<int, int[]> changedEntry = null)
        {
            bool isUpdated = false;
            int startIndex = 0;
            int index = 0;
            do
            {
                index++;
                if (index >= primaryKeys.Length)
                {
                    if (AddHelp(library.Entities, startIndex, index - 1, primaryKeys, keyList, keyType, changedEntry) && !isUpdated)
                        isUpdated = true;
                    break;
                }

                if (primaryKeys[index] - primaryKeys[index - 1] > 1 ||
                    index - startIndex > queryBlockSize)
                {
                    if (AddHelp(library.Entities, startIndex, index - 1, primaryKeys, keyList, keyType, changedEntry) && !isUpdated)
                        isUpdated = true;

                    startIndex = index;
                }
            } while (index < primaryKeys.Length);

            return isUpdated;
        }
        internal static bool AddFileTags(MediaLibrary library, IEnumerable<File> files, IEnumerable<Tag> tags)
        {
            int[] pkFiles = files.OrderBy(f => f.PKFile).Select(f => (int)f.PKFile).ToArray();
            int[] pkTags = null;
            if (tags != null && tags.Any())
            {
                pkTags = tags.OrderBy(t => t.PKTag).Select(t => (int)t.PKTag).ToArray();
            }
            
            return AddFileTags(library, pkFiles, pkTags);
        }

        internal static bool AddFileTags(MediaLibrary library, int[] pkFiles, int[] pkTags)
        {
            bool isUpdated = false;
            if (AddKeysHelp(library, pkFiles, pkTags, FileTagType.File, null) && !isUpdated)
                isUpdated = true;

            SortedList<int, int[]> changedEntry = new SortedList<int, int[]>();
            if (pkTags != null && pkTags.Length > 0)
            {
                if (AddKeysHelp(library, pkTags, pkFiles, FileTagType.Tag, changedEntry) && !isUpdated)
                    isUpdated = true;
            }

            ReoprtTagKeyListChangedAsync(library, changedEntry);

            return isUpdated;
        }

        internal static void BlockQuery(MediaLibrary library, int[] primaryKeys, int[] keyList, FileTagType keyType, Action<IQueryable<FileTag2>, int[]> action)
        {
            int startIndex = 0;
            int index = 0;
            while (index < primaryKeys.Length)
            {
                index++;
                if (index >= primaryKeys.Length)
                {
                    var queryResult = FileTags2Query.Invoke(library.Entities, primaryKeys[startIndex],
                                                                             primaryKeys[index - 1],
                                                                             (byte)keyType);
                    action(queryResult, keyList);
                    break;
                }

                if (primaryKeys[index] - primaryKeys[index - 1] > 1 ||
                    index - startIndex > queryBlockSize)
                {
                    var queryResult = FileTags2Query.Invoke(library.Entities, primaryKeys[startIndex], 
                                                                             primaryKeys[index - 1], 
                                                                             (byte)keyType);
                    action(queryResult, keyList);
                    startIndex = index;
                }
            }
        }

        private static bool DeleteKeyList(FileTag2 fileTag, int[] delKeyList, SortedList<int, int[]> changedList = null)
        {
            bool isDeleted = false;
            int[] keyList = GetAllPrimaryKeyFromBinary(fileTag.KeyList, fileTag.KeyNumber);
            if (DeletePrimaryKeys(ref keyList, delKeyList))
            {
                if (changedList != null)
                {
                    changedList.Add((int)fileTag.PrimaryKey, keyList);
                }
                SetPrimaryKeyList(fileTag, keyList);
                fileTag.KeyNumber = keyList.Length;
                isDeleted = true;
            }
            return isDeleted;
        }

        private class QueryAsycParameter<T>
        {
            public QueryAsycParameter()
            {
                ResultList = new List<T>();;
            }
            public int[] PrimaryKeys { get; set; }
            public int StartIndex { get; set; }
            public List<T> ResultList { get; set; }
            public int MaxNumber { get; set; }
            public QueryAdapter2<Entities, int, int, IQueryable<T>> Query { get; set; }
            public Action<MediaLibrary, QueryAsycParameter<T>> Action { get; set; }
            public int[] KeyList { get; set; }
        }

        private static void QueryAsync<T>(MediaLibrary library, QueryAsycParameter<T> queryParameter)
        {
            library.BeginAysncInvoke();

            library.BeginInvoke((MediaLibrary mediaLibrary) =>
            {
                try
                {
                    int index = queryParameter.StartIndex;
                    do
                    {
                        index++;
                        if (index >= queryParameter.PrimaryKeys.Length)
                        {
                            if (queryParameter.Query == null)
                                break;

                            IQueryable<T> queryResult = queryParameter.Query.Invoke(mediaLibrary.Entities,
                                                                queryParameter.PrimaryKeys[queryParameter.StartIndex],
                                                                queryParameter.PrimaryKeys[index - 1]);
                            queryParameter.ResultList.AddRange(queryResult);
                            if (queryParameter.Action == null)
                                break;

                            queryParameter.Action(mediaLibrary, queryParameter);
                            queryParameter.ResultList.Clear();
                            break;
                        }

                        if (queryParameter.PrimaryKeys[index] - queryParameter.PrimaryKeys[index - 1] > 1 ||
                            index - queryParameter.StartIndex > queryBlockSize)
                        {
                            IQueryable<T> queryResult = queryParameter.Query.Invoke(mediaLibrary.Entities,
                                                                queryParameter.PrimaryKeys[queryParameter.StartIndex],
                                                                queryParameter.PrimaryKeys[index - 1]);
                            queryParameter.ResultList.AddRange(queryResult);
                            if (queryParameter.ResultList.Count > queryParameter.MaxNumber)
                            {
                                if (queryParameter.Action != null)
                                {
                                    queryParameter.Action(mediaLibrary, queryParameter);
                                }
                                queryParameter.ResultList.Clear();
                            }
                            queryParameter.StartIndex = index;
                            QueryAsync(mediaLibrary, queryParameter);
                            break;
                        }
                    } while (index < queryParameter.PrimaryKeys.Length);

                }
                finally
                {
                    library.EndAysncInvoke();      
                }
                
            });
        }

        private static void TriggerTagWriteBack(MediaLibrary library, int[] keyList)
        {
            if (keyList == null || keyList.Length == 0)
                return;

            QueryAsycParameter<File> queryParameter = new QueryAsycParameter<File>()
            {
                PrimaryKeys = keyList,
                StartIndex = 0,
                MaxNumber = 200,
                Query = NotWritingFilesQuery,
                Action = TriggerEntry,
            };

            QueryAsync<File>(library, queryParameter);
        }

        private static void TriggerEntry(MediaLibrary library, QueryAsycParameter<File> arg0)
        {
            foreach(var file in arg0.ResultList)
            {
                file.IsMetadataNeededWriteBack = true;
            }

            if (arg0.ResultList.Any())
                library.Save(true);
        }

        private static void DeleteEntry3(MediaLibrary library, QueryAsycParameter<FileTag2> arg0)
        {
            SortedList<int, int[]> changedList = null;
            FileTag2 first = arg0.ResultList.FirstOrDefault();
            bool needSave = false;
            if (first != null && first.KeyType == (byte)FileTagType.Tag)
            {
                needSave = true;
                changedList = new SortedList<int, int[]>();
            }

            foreach (var ft in arg0.ResultList)
            { 
                if ( DeleteKeyList(ft, arg0.KeyList, changedList) && needSave && ft.KeyNumber == 0)
                {
                    try
                    {
                        library.Entities.DeleteObject(ft);
                    }
                    catch (Exception e)
                    {
                        MHStackTrace.Instance.Trace(e);
                    }
                }
                
            }

            if (arg0.ResultList.Any())
            {
                library.Save(true);
                library.SimpleIpc.Broadcast(SimpleIpcMessage.DatabaseChanged);
                ReoprtTagKeyListChangedAsync(library, changedList);
            }
        }

        private static void DeleteEntry2(MediaLibrary library, QueryAsycParameter<FileTag2> arg0)
        {
            int[] tagKeyList = null;
            foreach (var ft in arg0.ResultList)
            {
                int[] ftKeyList = GetAllPrimaryKeyFromBinary(ft.KeyList, ft.KeyNumber);
                AddPrimaryKeys(ref tagKeyList, ftKeyList);

                try
                {
                    library.Entities.DeleteObject(ft);
                }
                catch (Exception e)
                {
                    MHStackTrace.Instance.Trace(e);
                }
            }

            if (arg0.ResultList.Any())
            {
                bool isFileDeletion = (arg0.ResultList.First().KeyType == (byte)FileTagType.File);
                if (!isFileDeletion)
                      TriggerTagWriteBack(library, tagKeyList);

                library.Save(true);
                library.SimpleIpc.Broadcast(SimpleIpcMessage.DatabaseChanged);

                if (tagKeyList != null && tagKeyList.Length != 0)
                {
                    int[] keyList = arg0.ResultList.Select(ft2 => (int)ft2.PrimaryKey).ToArray();
                    QueryAsycParameter<FileTag2> queryParameter = new QueryAsycParameter<FileTag2>()
                    {
                        PrimaryKeys = tagKeyList,
                        StartIndex = 0,
                        MaxNumber = 200,
                        Query = isFileDeletion == true ? TagsQuery : FilesQuery,
                        Action = DeleteEntry3,
                        KeyList = keyList,
                    };

                    QueryAsync<FileTag2>(library, queryParameter);
                }
            }
        }

        



        internal static void DeleteEntry(MediaLibrary library, int[] keys, FileTagType type)
        {
            QueryAsycParameter<FileTag2> queryParameter = new QueryAsycParameter<FileTag2>()
            {
                PrimaryKeys = keys,
                StartIndex = 0,
                MaxNumber = 200,
                Query = type == FileTagType.File ? FilesQuery : TagsQuery,
                Action = DeleteEntry2,
            };

            QueryAsync<FileTag2>(library, queryParameter);
        }

        public static void DeleteFileRelatedEntriesSync(MediaLibrary library, long[] keys)
        {
            DeleteEntrySync(library, keys, FileTagType.File);
        }

        private static void DeleteEntrySync(MediaLibrary library, long[] keys, FileTagType type)
        {
            if (keys == null || !keys.Any())
                return;
            keys = keys.OrderBy(key => key).ToArray();
            var queryResult = library.Entities.FileTag2
                .Where(fileTag2 => fileTag2.KeyType == (byte)type && keys.Contains(fileTag2.PrimaryKey))
                .OrderBy(fileTag2 => fileTag2.PrimaryKey);
            int[] tagKeyList = null;
            foreach (var ft in queryResult)
            {
                var ftKeyList = GetAllPrimaryKeyFromBinary(ft.KeyList, ft.KeyNumber);
                AddPrimaryKeys(ref tagKeyList, ftKeyList);

                try
                {
                    library.Entities.DeleteObject(ft);
                }
                catch (Exception e)
                {
                    MHStackTrace.Instance.Trace(e);
                }
            }


            // update 其他 fileTag表
            if(tagKeyList != null && tagKeyList.Any())
            {
                var longKeyList = tagKeyList.Select(k => (long)k).ToArray();
                FileTagType listType = (type == FileTagType.File)
                    ? FileTagType.Tag
                    : FileTagType.File;
                var otherFileTag2 = library.Entities.FileTag2
                    .Where(fileTag2 => fileTag2.KeyType == (byte)listType && longKeyList.Contains(fileTag2.PrimaryKey))
                    .OrderBy(fileTag2 => fileTag2.PrimaryKey);
                var deleteKeyList = keys.Select(k => (int) k).ToArray();
                foreach (var ft in otherFileTag2)
                {
                    if (DeleteKeyList(ft, deleteKeyList) && ft.KeyNumber == 0 && ft.KeyType == (byte)FileTagType.Tag)
                    {
                        try
                        {
                            library.Entities.DeleteObject(ft);
                        }
                        catch (Exception e)
                        {
                            MHStackTrace.Instance.Trace(e);
                        }


                    }
                }
            }
            
            
            library.Save(true);
        }

        #region Remove Files & Tags

        internal static void DeleteFiles(MediaLibrary library, IEnumerable<File> files)
        {
            int[] pkFiles = files.OrderBy(f => f.PKFile).Select(f => (int)f.PKFile).ToArray();
            DeleteEntry(library, pkFiles, FileTagType.File);
        }

        internal static void DeleteTags(MediaLibrary library, IEnumerable<Tag> tags)
        {
            int[] pkTags = tags.OrderBy(t => t.PKTag).Select(t => (int)t.PKTag).ToArray();
            DeleteEntry(library, pkTags, FileTagType.Tag);
        }

        internal static bool DeleteFileTags(MediaLibrary library, IEnumerable<File> files, IEnumerable<Tag> tags)
        {
            int[] pkFiles = files.OrderBy(f => f.PKFile).Select(f => (int)f.PKFile).ToArray();
            int[] pkTags = tags.OrderBy(t => t.PKTag).Select(t => (int)t.PKTag).ToArray();
            return DeleteFileTags(library, pkFiles, pkTags);
        }

        internal static bool DeleteFileTags(MediaLibrary library, int[] pkFiles, int[] pkTags, Action<int> delCallback = null)
        {
            bool isDeleted = false;
            BlockQuery(library, pkFiles, pkTags, FileTagType.File, (ft2List, tagKeyList) =>
                {                    
                    if (ft2List == null || !ft2List.Any())
                        return;

                    if (isDeleted == false)
                        isDeleted = true;

                    foreach (var ft2 in ft2List)
                    {
                        if (DeleteKeyList(ft2, tagKeyList) && ft2.KeyNumber == 0)
                        {
                            library.Entities.DeleteObject(ft2);
                        }
                    }
                }
            );

            if (pkTags == null || pkTags.Length == 0)
                return isDeleted;

            SortedList<int, int[]> changedList = new SortedList<int, int[]>();
            BlockQuery(library, pkTags, pkFiles, FileTagType.Tag, (ft2List, fileKeyList) =>
                {
                    
                    if (ft2List == null || !ft2List.Any())
                        return;

                    if (isDeleted == false)
                        isDeleted = true;

                    foreach (var ft2 in ft2List)
                    {
                        if (DeleteKeyList(ft2, fileKeyList, changedList) && ft2.KeyNumber == 0)
                        {
                            try
                            {
                                library.Entities.DeleteObject(ft2);
                                if(delCallback != null)
                                {
                                    delCallback((int)ft2.PrimaryKey);
                                }
                            }
                            catch (Exception e)
                            {
                                MHStackTrace.Instance.Trace(e);
                            }
                        }
                    }
                }
            );
            ReoprtTagKeyListChangedAsync(library, changedList);

            return isDeleted;
        }

        #endregion

        #region Local FileTag2 Method
        
        internal static int[] GetAllTagKeysOfFiles(MediaLibrary library, int[] fileKeys)
        {
            int[] allKeys = null;
            BlockQuery(library, fileKeys, null, FileTagType.File, (fileTags2Query, ignoredList) =>
                {
                    foreach(var fileTag2 in fileTags2Query)
                    {
                        AddPrimaryKeys(ref allKeys, GetAllPrimaryKeyFromBinary(fileTag2.KeyList, fileTag2.KeyNumber));
                    }
                }
            );

            return allKeys;
        }
        
        #endregion

        #region Read from FileTag2 Entry

        public static int[] GetAllPrimaryKeyFromBinary(byte[] keyList, int keyNumber)
        {
            int[] pkList = null;
            if(keyList != null)
            {
                pkList = new int[keyNumber];
                int length = keyList.Length;
                System.Buffer.BlockCopy(keyList, 0, pkList, 0, length);
            }
            return pkList;
        }

        public static FileTag2 GetFileTag2(Entities context, long key, FileTagType type)
        {
            if (context == null)
                throw new ArgumentNullException("context");

            return context.FileTag2.FirstOrDefault(ft => ft.PrimaryKey == key && ft.KeyType == (byte)type);
        }

        public static int[] GetAllTagKeysOfFile(Entities context, long fileKey)
        {
            if (context == null)
                throw new ArgumentNullException("context");
            
            var fileTag2 = context.FileTag2.FirstOrDefault(ft => ft.PrimaryKey == fileKey && ft.KeyType == (byte)FileTagType.File);

            if (fileTag2 != null)
                return GetAllPrimaryKeyFromBinary(fileTag2.KeyList, fileTag2.KeyNumber);

            return null;
        }

        public static int[] GetAllFileKeysOfTag(Entities context, long tagKey)
        {
            if (context == null)
                throw new ArgumentNullException("context");

            var fileTag2 = context.FileTag2.FirstOrDefault(ft => ft.PrimaryKey == tagKey && ft.KeyType == (byte)FileTagType.Tag);

            if (fileTag2 != null)
                return GetAllPrimaryKeyFromBinary(fileTag2.KeyList, fileTag2.KeyNumber);

            return null;
        }

        private static QueryAdapter2<Entities, long, FileTagType, IQueryable<int>> keyNumberQuery =
            new QueryAdapter2<Entities, long, FileTagType, IQueryable<int>>(
            (entities, key, keyType) => entities.FileTag2
                .Where(fileTag2 => fileTag2.KeyType == (byte)keyType && fileTag2.PrimaryKey == key)
                .Select(fileTag2 => fileTag2.KeyNumber)
            );
        
        /// <summary>
        /// File相关Tag的个数
        /// </summary>
        public static int GetNumberOfTagsForFile(Entities context, long fileKey)
        {
            if (context == null)
                throw new ArgumentNullException("context");

            var count = keyNumberQuery.Invoke(context, fileKey, FileTagType.File);
            return count.FirstOrDefault();
        }

        /// <summary>
        /// Tag相关的File的个数
        /// </summary>
        public static int GetNumberOfFilesForTag(Entities context, long tagKey)
        {
            if (context == null)
                throw new ArgumentNullException("context");

            var count = keyNumberQuery.Invoke(context, tagKey, FileTagType.Tag);
            return count.FirstOrDefault();
        }

        /// <summary>
        /// 所有Tag出现频次 (即总和)
        /// </summary>
        public static int GetTotalOccurrence(Entities context)
        {
            if (context == null)
                throw new ArgumentNullException("context");

            var totalCount = context.FileTag2.Where(ft => ft.KeyType == (byte)FileTagType.Tag).Sum(ft => (int?)ft.KeyNumber) ?? 0;
            return totalCount;
        }

        public static int[] GetAllTagKeysOfFiles(MediaLibrary library, IEnumerable<long> fileKeyList)
        {
            if (library == null)
                throw new ArgumentNullException("library");
            if(fileKeyList == null || !fileKeyList.Any())
                throw new ArgumentException("files list is null or empty");

            int[] keys = (new HashSet<int>(fileKeyList.Select(key => (int)key))).OrderBy(key => key).ToArray();
            return GetAllTagKeysOfFiles(library, keys);
        }

        #endregion
    }

    
}
