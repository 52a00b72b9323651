/*
 * Registers handlers for built-in C# types: primitives, string, enums, List<>, Dictionary<,> and
 * DateTime. Each Add method passes the base AddType a name, a System.Type and three delegates: a
 * writer that puts a value on a BinaryWriter, a reader that puts a decoded value into a ref
 * object, and a skiper that consumes the same bytes without keeping them. The returned DtdType
 * then gets flags such as IsPrimitive, IsValueType, IsEnum or IsGeneric. The collection handlers
 * get their element types from _subTypes and call those types' reference delegates for each
 * element, so nested values reuse the per-type handlers. For every type, the reader and skiper
 * must consume exactly the bytes its writer produced, or every later read in the stream is
 * misaligned.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

namespace Drasario.Serialization
{
    /// <summary>
    /// Adds the stock handler registrations to the binder; the type-system queries are still left
    /// abstract for a subclass to supply.
    /// </summary>
    public abstract class DtdBaseCSharpBinder : DtdBinder
    {
        #region 原始类型
        /// <summary>
        /// Registers under the CLR short name, so int is stored as "Int32" and bool as "Boolean".
        /// The type is marked as both primitive and value type.
        /// </summary>
        public DtdType AddPrimitiveType<T>(DtdWriteInstance writer, DtdReadInstance reader, DtdSkipInstance skiper)
        {
            DtdType type = AddType(typeof(T).Name, typeof(T), writer, reader, skiper);
            type.IsPrimitive = true; type.IsValueType = true;
            return type;
        }
        /// <summary>
        /// Registers thirteen fixed-width or encoded primitives. Each writer unboxes with an exact
        /// cast, so a boxed int handed to the long writer throws InvalidCastException instead of
        /// converting. Each skiper reads the same width as its reader.
        /// </summary>
        public void AddPrimitiveTypes()
        {
            AddPrimitiveType<bool>(
            delegate (BinaryWriter stream, DtdType dataType, object data)
            {
                stream.Write((bool)data);
            },//writer
            delegate (BinaryReader stream, DtdType dataType, ref object data)
            {
                data = stream.ReadBoolean();
            },//这里的data 赋值后的下一个操作就是把data 写到引用处
            delegate (BinaryReader stream, DtdType dataType)
            {
                stream.ReadBoolean();
            }//skiper
            );
            AddPrimitiveType<byte>(delegate (BinaryWriter stream, DtdType dataType, object data)
            {
                stream.Write((byte)data);
            },//writer
            delegate (BinaryReader stream, DtdType dataType, ref object data)
            {
                data = stream.ReadByte();
            },//这里的data 赋值后的下一个操作就是把data 写到引用处
            delegate (BinaryReader stream, DtdType dataType)
            {
                stream.ReadByte();
            }//skiper
            );
            // BinaryWriter writes a char with the stream's encoding, so its byte width can vary;
            // the skiper must decode it with ReadChar rather than skip a fixed count.
            AddPrimitiveType<char>(delegate (BinaryWriter stream, DtdType dataType, object data)
            {
                stream.Write((char)data);
            },//writer
            delegate (BinaryReader stream, DtdType dataType, ref object data)
            {
                data = stream.ReadChar();
            },//这里的data 赋值后的下一个操作就是把data 写到引用处
            delegate (BinaryReader stream, DtdType dataType)
            {
                stream.ReadChar();
            }//skiper
            );
            // A decimal takes 16 bytes on the stream, unlike the 8-byte double below.
            AddPrimitiveType<decimal>(delegate (BinaryWriter stream, DtdType dataType, object data)
            {
                stream.Write((decimal)data);
            },//writer
            delegate (BinaryReader stream, DtdType dataType, ref object data)
            {
                data = stream.ReadDecimal();
            },//这里的data 赋值后的下一个操作就是把data 写到引用处
            delegate (BinaryReader stream, DtdType dataType)
            {
                stream.ReadDecimal();
            }//skiper
            );
            AddPrimitiveType<double>(delegate (BinaryWriter stream, DtdType dataType, object data)
            {
                stream.Write((double)data);
            },//writer
            delegate (BinaryReader stream, DtdType dataType, ref object data)
            {
                data = stream.ReadDouble();
            },//这里的data 赋值后的下一个操作就是把data 写到引用处
            delegate (BinaryReader stream, DtdType dataType)
            {
                stream.ReadDouble();
            }//skiper
            );
            AddPrimitiveType<float>(delegate (BinaryWriter stream, DtdType dataType, object data)
            {
                stream.Write((float)data);
            },//writer
            delegate (BinaryReader stream, DtdType dataType, ref object data)
            {
                data = stream.ReadSingle();
            },//这里的data 赋值后的下一个操作就是把data 写到引用处
            delegate (BinaryReader stream, DtdType dataType)
            {
                stream.ReadSingle();
            }//skiper
            );
            AddPrimitiveType<int>(delegate (BinaryWriter stream, DtdType dataType, object data)
            {
                stream.Write((int)data);
            },//writer
            delegate (BinaryReader stream, DtdType dataType, ref object data)
            {
                data = stream.ReadInt32();
            },//这里的data 赋值后的下一个操作就是把data 写到引用处
            delegate (BinaryReader stream, DtdType dataType)
            {
                stream.ReadInt32();
            }//skiper
            );
            AddPrimitiveType<long>(delegate (BinaryWriter stream, DtdType dataType, object data)
            {
                stream.Write((long)data);
            },//writer
            delegate (BinaryReader stream, DtdType dataType, ref object data)
            {
                data = stream.ReadInt64();
            },//这里的data 赋值后的下一个操作就是把data 写到引用处
            delegate (BinaryReader stream, DtdType dataType)
            {
                stream.ReadInt64();
            }//skiper
            );
            AddPrimitiveType<sbyte>(delegate (BinaryWriter stream, DtdType dataType, object data)
            {
                stream.Write((sbyte)data);
            },//writer
            delegate (BinaryReader stream, DtdType dataType, ref object data)
            {
                data = stream.ReadSByte();
            },
            delegate (BinaryReader stream, DtdType dataType)
            {
                stream.ReadSByte();
            }//skiper
            );
            AddPrimitiveType<short>(delegate (BinaryWriter stream, DtdType dataType, object data)
            {
                stream.Write((short)data);
            },
            delegate (BinaryReader stream, DtdType dataType, ref object data)
            {
                data = stream.ReadInt16();
            },
            delegate (BinaryReader stream, DtdType dataType)
            {
                stream.ReadInt16();
            }//skiper
            );
            AddPrimitiveType<uint>(delegate (BinaryWriter stream, DtdType dataType, object data)
            {
                stream.Write((uint)data);
            },
            delegate (BinaryReader stream, DtdType dataType, ref object data)
            {
                data = stream.ReadUInt32();
            },
            delegate (BinaryReader stream, DtdType dataType)
            {
                stream.ReadUInt32();
            }//skiper
            );
            AddPrimitiveType<ulong>(delegate (BinaryWriter stream, DtdType dataType, object data)
            {
                stream.Write((ulong)data);
            },
            delegate (BinaryReader stream, DtdType dataType, ref object data)
            {
                data = stream.ReadUInt64();
            },
            delegate (BinaryReader stream, DtdType dataType)
            {
                stream.ReadUInt64();
            }//skiper
            );
            AddPrimitiveType<ushort>(delegate (BinaryWriter stream, DtdType dataType, object data)
            {
                stream.Write((ushort)data);
            },
            delegate (BinaryReader stream, DtdType dataType, ref object data)
            {
                data = stream.ReadUInt16();
            },
            delegate (BinaryReader stream, DtdType dataType)
            {
                stream.ReadUInt16();
            }//skiper
            );
        }
        #endregion
        #region 添加字符串
        /// <summary>
        /// Layout is a bool that is true when the value is null, followed by the string only when
        /// it is not null. For example, "ab" is written as false plus the string, and null is
        /// written as true alone.
        /// </summary>
        public void AddStringType()
        {
            AddType<string>(StringName,
            delegate (BinaryWriter stream, DtdType dataType, object data)
            {
                stream.Write(data == null);
                if (data != null) Serializer.WriteString(stream, (string)data);
            }//writer
            ,
            delegate (BinaryReader stream, DtdType dataType, ref object data)
            {
                if (!stream.ReadBoolean()) data = Serializer.ReadString(stream); else data = null;
            }//reader
            ,
            delegate (BinaryReader stream, DtdType dataType)
            {
                // The skiper reads the same null flag and reads the string body only when the flag
                // is false, which mirrors the reader.
                if (!stream.ReadBoolean()) Serializer.ReadString(stream);
            }//skiper
            ).IsString = true;
        }
        #endregion
        #region 添加枚举
        /// <summary>
        /// Registered against typeof(Enum), but the delegates cast dataType._bindData to the
        /// concrete enum Type at run time. They therefore expect a DtdType whose _bindData is a
        /// real enum type, not this generic entry.
        /// </summary>
        public void AddEnumType()
        {
            DtdType t = AddType(EnumerationName, typeof(Enum),
            delegate (BinaryWriter stream, DtdType dataType, object data)
            {
                // Format "F" writes member names, with flag combinations as comma-separated names
                // such as "Read, Write". Values are stored by name, so renumbering members keeps
                // old data readable but renaming them does not.
                Serializer.WriteString(stream, Enum.Format((Type)dataType._bindData, data, "F"));
            }
            ,
            delegate (BinaryReader stream, DtdType dataType, ref object data)
            {
                string valueName = Serializer.ReadString(stream);
                // Enum.Parse also accepts the comma-separated flag form. If no member matches, the
                // error is logged and the first entry of Enum.GetValues is used instead. For an
                // enum with no members, that GetValue(0) call throws.
                try { data = System.Enum.Parse((Type)dataType._bindData, valueName); }
                catch { DtdTools.LogError("The requested value '" + valueName + "' was not found in the enumeration: " + dataType.Name + ", default enumeration value applied."); data = Enum.GetValues((Type)dataType._bindData).GetValue(0); }
            }
            ,
            delegate (BinaryReader stream, DtdType dataType)
            {
                Serializer.ReadString(stream);
            }
            );
            t.IsValueType = true; t.IsEnum = true;
        }
        #endregion
        #region 添加List
        /// <summary>
        /// Layout is an int32 count followed by each element through the element type's reference
        /// writer. For example, three items are written as 3 and then three reference records.
        /// </summary>
        public void AddListType()
        {
            DtdType t = AddType(ListName, typeof(List<>), delegate (BinaryWriter stream, DtdType type, object data)
             {
                 IList d = (IList)data;
                 DtdType st = type._subTypes[0];
                 stream.Write(d.Count);
                 for (int i = 0; i != d.Count; i++) st._writerReference(stream, st, d[i]);
             },
             delegate (BinaryReader stream, DtdType type, ref object data)
            {
                // The reader does not create the list. data must already be an IList instance, and
                // the reader clears it and refills it.
                IList d = (IList)data;
                DtdType st = type._subTypes[0];
                int count = stream.ReadInt32();
                // The loop below indexes d[0] through d[count-1], so it relies on Resize leaving
                // exactly count entries, each seeded with the element type's default.
                d.Clear(); DtdTools.Resize<object>(d, count, st._defaultValue);
                for (int i = 0; i != count; i++)
                {
                    // An indexer cannot be passed by ref, so the slot is copied to a local and
                    // written back. Writing back keeps any new object the element reader produced.
                    object k = d[i];
                    st._readerReference(stream, st, ref k);
                    d[i] = k;
                }
            }
             ,
             delegate (BinaryReader stream, DtdType type)
             {
                 // Each element is skipped through the element type's reference skiper, which
                 // consumes both new bodies and back-references.
                 DtdType st = type._subTypes[0];
                 int count = stream.ReadInt32();
                 for (int i = 0; i != count; i++) st._skiperReference(stream, st);
             }
             );
            // Marked as an open generic definition; concrete element types are reached through
            // _subTypes.
            t.IsGeneric = true; t.IsGenericDefinition = true;
        }
        #endregion
        #region 添加字典
        /// <summary>
        /// Layout is an int32 count, then for each entry the key record followed by its value
        /// record, using _subTypes[0] for keys and _subTypes[1] for values.
        /// </summary>
        public void AddDictionaryType()
        {
            DtdType t = AddType(DictionaryName, typeof(Dictionary<,>),
            delegate (BinaryWriter stream, DtdType type, object data)
            {
                IDictionary d = (IDictionary)data;
                DtdType st = type._subTypes[0];
                DtdType sv = type._subTypes[1];
                stream.Write(d.Count);
                foreach (DictionaryEntry entry in d)
                {
                    st._writerReference(stream, st, entry.Key);
                    sv._writerReference(stream, sv, entry.Value);
                }
            },
            delegate (BinaryReader stream, DtdType type, ref object data)
            {
                IDictionary d = (IDictionary)data;
                DtdType st = type._subTypes[0];
                DtdType sv = type._subTypes[1];
                // Existing entries are dropped first, so the dictionary ends up holding only what
                // was read. A repeated key in the stream makes d.Add throw.
                d.Clear();
                int count = stream.ReadInt32();
                for (int i = 0; i != count; i++)
                {
                    // Each key and value starts from its type's default so the reader has a seed,
                    // which matters for value types that are never null.
                    object k = st._defaultValue;
                    st._readerReference(stream, st, ref k);
                    object v = sv._defaultValue;
                    sv._readerReference(stream, sv, ref v);
                    d.Add(k, v);
                }
            },
            delegate (BinaryReader stream, DtdType type)
            {
                DtdType st = type._subTypes[0];
                DtdType sv = type._subTypes[1];
                int count = stream.ReadInt32();
                for (int i = 0; i != count; i++)
                {
                    st._skiperReference(stream, st);
                    sv._skiperReference(stream, sv);
                }
            }
            );
        }
        #endregion
        #region 添加日期
        /// <summary>
        /// ToBinary packs the ticks together with DateTimeKind into one Int64, so the Kind survives
        /// a round trip. The skiper therefore consumes exactly 8 bytes.
        /// </summary>
        public void AddDateTime()
        {
            DtdType t = AddType(DateTimeName, typeof(DateTime),
            delegate (BinaryWriter stream, DtdType type, object data)
            {
                DateTime dt = (DateTime)data;
                stream.Write(dt.ToBinary());
            },
            delegate (BinaryReader stream, DtdType type, ref object data)
            {
                data = DateTime.FromBinary(stream.ReadInt64());
            },
            delegate (BinaryReader stream, DtdType type)
            {
                stream.ReadInt64();
            }
            );
            t.IsValueType = true;
        }
        #endregion
        #region 添加
        /// <summary>
        /// Convenience overload that lets the caller choose the stored name for T.
        /// </summary>
        public DtdType AddType<T>(string bindName, DtdWriteInstance writer, DtdReadInstance reader, DtdSkipInstance skiper)
        {
            return AddType(bindName, typeof(T), writer, reader, skiper);
        }
        /// <summary>
        /// Uses typeof(T).Name, so a generic type gets a name such as "List`1".
        /// </summary>
        public DtdType AddType<T>(DtdWriteInstance writer, DtdReadInstance reader, DtdSkipInstance skiper)
        {
            return AddType(typeof(T).Name, typeof(T), writer, reader, skiper);
        }
        #endregion
    }
}
