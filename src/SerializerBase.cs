/*
 * Converts objects to and from a compact byte form: a 2-byte type id for the top-level value, then
 * raw fixed-width values in BitConverter's machine byte order, length-prefixed strings, arrays and
 * lists, and class fields in FieldOrder sequence. A type gets its id from the static table filled
 * by RegisterType. Enums, arrays and List<T> share placeholder ids instead of needing their own.
 * Nested values carry no id, so the reader must be given the same declared types and field order
 * the writer used. FieldOrderer computes and caches that order per type, using FieldCompare to
 * sort the fields within each class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace CustomSerializer
{
    /// <summary>
    /// Placeholder type registered for null values.
    /// </summary>
    public class NULL_PLACEHOLDER
    {
    }

    /// <summary>
    /// Placeholder type registered for enum values.
    /// </summary>
    public enum ENUM_PLACEHOLDER
    {
    }

    /// <summary>
    /// Serializes and Deserializes types to Byte Arrays.
    /// </summary>
    public class CompactSerializer
    {
        /// <summary>
        /// Maps each registered type to its id; one RegisterType call may store two keys under the
        /// same id, but an id cannot be given to a second call.
        /// </summary>
        static Dictionary<Type, int> typesHash = new Dictionary<Type, int>();
        /// <summary>
        /// Shared by every serialize and deserialize call, so each type's ordered field list is
        /// computed once.
        /// </summary>
        static FieldOrderer fieldOrderer = new FieldOrderer();

        /// <summary>
        /// Claims ids 0 to 14 for the built-in types the stream format relies on, so other
        /// registrations must use different ids.
        /// </summary>
        static CompactSerializer()
        {
            // Register built in types
            RegisterType(0, typeof(NULL_PLACEHOLDER));
            // Passing the same type twice stores a single key; both ContainsKey checks run before
            // either insert, so no duplicate exception is raised.
            RegisterType(1, typeof(bool), typeof(bool));
            RegisterType(2, typeof(byte), typeof(byte));
            RegisterType(3, typeof(short), typeof(short));
            RegisterType(4, typeof(ushort), typeof(ushort));
            RegisterType(5, typeof(int), typeof(int));
            RegisterType(6, typeof(uint), typeof(uint));
            RegisterType(7, typeof(ulong), typeof(ulong));
            RegisterType(8, typeof(float), typeof(float));
            RegisterType(9, typeof(DateTime));
            RegisterType(10, typeof(TimeSpan));
            RegisterType(11, typeof(string), typeof(string));
            RegisterType(12, typeof(Array));
            RegisterType(13, typeof(ENUM_PLACEHOLDER));
            RegisterType(14, typeof(long), typeof(long));
        }

        public static IEnumerable<Type> GetRegisteredTypes()
        {
            // Each type appears once even when it was registered under both parameters, as the
            // built-ins are.
            return typesHash.Keys;
        }

        public static void RegisterType(int uid, Type type1)
        {
            RegisterType(uid, type1, null);
        }

        public static void RegisterType(int uid, Type type1, Type type2)
        {
            // All checks run before anything is stored, so a failing call leaves the table
            // unchanged; for example RegisterType(5, typeof(Foo)) throws because int already holds
            // id 5.
            if (type1 == null && type2 == null)
                throw new Exception("CompactSerializer: Message Type is NULL.");
            if (typesHash.ContainsValue(uid))
                throw new Exception("CompactSerializer: Message Id is already registered: " + uid);
            if (type1 != null && typesHash.ContainsKey(type1))
                throw new Exception("CompactSerializer: Message Type is already registered: " + type1);
            if (type2 != null && typesHash.ContainsKey(type2))
                throw new Exception("CompactSerializer: Message Type is already registered: " + type2);
            if (type1 != null)
                typesHash[type1] = uid;
            if (type2 != null)
                typesHash[type2] = uid;
        }

        public static byte[] Serialize(object obj)
        {
            MemoryStream ms = new MemoryStream();
            // Only the top-level value is written with an id; a null obj fails at obj.GetType().
            AddToStream(ms, obj, obj.GetType(), true);
            return ms.ToArray();
        }

        public static object Deserialize(byte[] data)
        {
            MemoryStream ms = new MemoryStream(data);
            byte[] bIds = new byte[2];
            ms.Read(bIds, 0, 2);
            // A List<T> written at the top level carries the Array id, so it comes back as an
            // array of its element type rather than as a list.
            Type type = GetType(BitConverter.ToUInt16(bIds, 0));
            return ReadFromStream(ms, type);
        }

        /// <summary>
        /// Linear search over the keys; for shared ids it returns whichever key holds the id, such
        /// as typeof(Array) or ENUM_PLACEHOLDER, never a concrete enum or list type.
        /// </summary>
        public static Type GetType(ushort id)
        {
            foreach (Type key in typesHash.Keys)
            {
                if ((ushort)typesHash[key] == id)
                {
                    return key;
                }
            }
            throw new Exception("Type id not found: " + id);
        }
        public static ushort GetTypeId(Type type)
        {
            if (type == typeof(NULL_PLACEHOLDER))
                return (ushort)typesHash[typeof(NULL_PLACEHOLDER)];
            // These shared-id checks run before the exact lookup, so concrete enum, array and
            // List<T> types never need registering.
            if (type.IsEnum)
                return (ushort)typesHash[typeof(ENUM_PLACEHOLDER)];
            if (type.IsArray)
                return (ushort)typesHash[typeof(Array)];

            if (type.IsGenericType
                && type.GetGenericTypeDefinition() == typeof(List<>)) // type is List<T>
            {
                return (ushort)typesHash[typeof(Array)];
            }
            else if (typesHash.ContainsKey(type))
            {
                return (ushort)typesHash[type];
            }
            throw new Exception("Type not registered: " + type);
        }
        private static void AddToStream(MemoryStream ms, object obj, Type type, bool addId)
        {
            // addId is true only from Serialize; nested values are written bare, and the reader
            // recovers their type from the declared field or element type.
            if (addId)
            {
                ushort id = GetTypeId(type);
                ms.Write(BitConverter.GetBytes(id), 0, 2);
            }

            if (type == typeof(bool))
            {
                ms.WriteByte(((bool)obj) ? (byte)1 : (byte)0);
            }
            else if (type == typeof(byte))
            {
                ms.WriteByte((byte)obj);
            }
            else if (type == typeof(short))
            {
                ms.Write(BitConverter.GetBytes((short)obj), 0, 2);
            }
            else if (type == typeof(ushort))
            {
                ms.Write(BitConverter.GetBytes((ushort)obj), 0, 2);
            }
            else if (type == typeof(int))
            {
                ms.Write(BitConverter.GetBytes((int)obj), 0, 4);
            }
            else if (type == typeof(uint))
            {
                ms.Write(BitConverter.GetBytes((uint)obj), 0, 4);
            }
            else if (type == typeof(long))
            {
                ms.Write(BitConverter.GetBytes((long)obj), 0, 8);
            }
            else if (type == typeof(ulong))
            {
                ms.Write(BitConverter.GetBytes((ulong)obj), 0, 8);
            }
            else if (type == typeof(float))
            {
                ms.Write(BitConverter.GetBytes((float)obj), 0, 4);
            }
            else if (type == typeof(DateTime))
            {
                // Only Ticks is written, so DateTimeKind is not kept and reading gives new
                // DateTime(ticks) with Unspecified kind.
                ms.Write(BitConverter.GetBytes(((DateTime)obj).Ticks), 0, 8);
            }
            else if (type == typeof(TimeSpan))
            {
                ms.Write(BitConverter.GetBytes(((TimeSpan)obj).Ticks), 0, 8);
            }
            else if (type == typeof(string))
            {
                string str = (string)obj;
                // A null string is written as empty, so it reads back as "" rather than null.
                if (str == null)
                    str = "";
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(str);
                // Prefix is the UTF-8 byte count, not the character count: "é" gives 2. The
                // checked cast throws OverflowException past 65535 bytes instead of wrapping.
                ms.Write(BitConverter.GetBytes(checked((ushort)bytes.Length)), 0, 2);
                ms.Write(bytes, 0, bytes.Length);
            }
            else if (type.IsEnum)
            {
                // Written at the width of the underlying type with no id, so a byte-backed enum
                // takes one byte.
                Type underlyingType = Enum.GetUnderlyingType(type);
                object objAs = Convert.ChangeType(obj, underlyingType);
                AddToStream(ms, objAs, objAs.GetType(), false);
            }
            else if (type.IsArray)
            {
                Array objs = (Array)obj;
                Type arrayType = type.GetElementType();
                // A null array is written with count 0 and reads back as an empty array.
                if (objs == null)
                    objs = Array.CreateInstance(arrayType, 0);
                // Layout is element type id, ushort count, then the elements; enum elements get
                // the enum placeholder id, and the reader substitutes its declared element type.
                ushort arrayId = GetTypeId(arrayType);
                ms.Write(BitConverter.GetBytes(arrayId), 0, 2);
                // More than 65535 elements throws OverflowException.
                ushort arrayLength = checked((ushort)objs.Length);
                ms.Write(BitConverter.GetBytes(arrayLength), 0, 2);

                if (arrayType == typeof(byte))
                {
                    // this is faster for byte arrays
                    ms.Write((byte[])objs, 0, objs.Length);
                }
                else
                {
                    foreach (object item in objs)
                    {
                        // Each element is written as the declared element type, so only that
                        // type's ordered fields are written, and a null class element throws in
                        // the class branch.
                        AddToStream(ms, item, arrayType, false);
                    }
                }
            }
            else if (type.IsGenericType
                && type.GetGenericTypeDefinition() == typeof(List<>)) // type is List<T>
            {
                // Uses the same layout as arrays, which is why list and array data can be read
                // back as each other.
                IList list = (IList)obj;
                Type listParamType = type.GetGenericArguments()[0];

                // convert to a list so we don't have to deal with null values after this point
                if (list == null)
                    list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(listParamType));

                ushort arrayId = GetTypeId(listParamType);
                ms.Write(BitConverter.GetBytes(arrayId), 0, 2);
                ushort arrayLength = checked((ushort)list.Count);
                ms.Write(BitConverter.GetBytes(arrayLength), 0, 2);
                for (int i = 0; i < list.Count; ++i)
                {
                    AddToStream(ms, list[i], listParamType, false);
                }
            }
            else // type is a class
            {
                // Only fields that carry a FieldOrder attribute are written; all other fields are
                // skipped.
                if (obj == null)
                    throw new Exception("Serialize type cannot be null: " + type);
                foreach (var field in fieldOrderer.GetOrderedFields(type))
                {
                    var val = field.GetValue(obj);
                    AddToStream(ms, val, field.FieldType, false);
                }
            }
        }        

        /// <summary>
        /// Reads one value of the declared type starting at the current position, advancing past
        /// its payload so the next read lines up.
        /// </summary>
        static object ReadFromStream(MemoryStream ms, Type type)
        {
            // If this section is reached without having any bytes left to parse, set to default type
            if (ms.Position == ms.Length)
            {
                if (type.Equals(typeof(string)))
                {
                    return "";
                }
                if (type.IsArray)
                {
                    return Array.CreateInstance(type.GetElementType(), 0);
                }

                return Activator.CreateInstance(type);
            }
            // Ten bytes covers the widest fixed-size value, 8 bytes.
            byte[] bytes = new byte[10];
            if (type == typeof(bool))
            {
                return ms.ReadByte() != 0;
            }
            else if (type == typeof(byte))
            {
                return (byte)ms.ReadByte();
            }
            else if (type == typeof(short))
            {
                ms.Read(bytes, 0, 2);
                return BitConverter.ToInt16(bytes, 0);
            }
            else if (type == typeof(ushort))
            {
                ms.Read(bytes, 0, 2);
                return BitConverter.ToUInt16(bytes, 0);
            }
            else if (type == typeof(int))
            {
                ms.Read(bytes, 0, 4);
                return BitConverter.ToInt32(bytes, 0);
            }
            else if (type == typeof(uint))
            {
                ms.Read(bytes, 0, 4);
                return BitConverter.ToUInt32(bytes, 0);
            }
            else if (type == typeof(long))
            {
                ms.Read(bytes, 0, 8);
                return BitConverter.ToInt64(bytes, 0);
            }
            else if (type == typeof(ulong))
            {
                ms.Read(bytes, 0, 8);
                return BitConverter.ToUInt64(bytes, 0);
            }
            else if (type == typeof(float))
            {
                ms.Read(bytes, 0, 4);
                return BitConverter.ToSingle(bytes, 0);
            }
            else if (type == typeof(DateTime))
            {
                ms.Read(bytes, 0, 8);
                return new DateTime(BitConverter.ToInt64(bytes, 0));
            }
            else if (type == typeof(TimeSpan))
            {
                ms.Read(bytes, 0, 8);
                return new TimeSpan(BitConverter.ToInt64(bytes, 0));
            }
            else if (type == typeof(string))
            {
                ms.Read(bytes, 0, 2);
                ushort strLen = BitConverter.ToUInt16(bytes, 0);
                byte[] strBytes = new byte[strLen];
                ms.Read(strBytes, 0, strLen);
                return System.Text.Encoding.UTF8.GetString(strBytes);
            }
            else if (type.IsEnum)
            {
                Type un = Enum.GetUnderlyingType(type);
                return Enum.ToObject(type, ReadFromStream(ms, un));
            }
            else if (type == typeof(Array) || type.BaseType == typeof(Array)) // type is an array or type is a subclass of array (byte[] i guess) b/c some data sends ArrayTypes that are really byte[] and vice versa
            {
                // Reached for any declared array type and for typeof(Array) from Deserialize; the
                // element type always comes from the id in the stream.
                ms.Read(bytes, 0, 2);
                Type arrayType = GetType(BitConverter.ToUInt16(bytes, 0));
                // Enum arrays carry the placeholder id, so the declared element type restores the
                // real enum and its width; with typeof(Array) from Deserialize there is no
                // declared element type and ENUM_PLACEHOLDER itself is used.
                if (arrayType == typeof(ENUM_PLACEHOLDER) && type.IsArray) // read enums with the width of the declared type
                    arrayType = type.GetElementType();
                ms.Read(bytes, 0, 2);
                ushort arrayLength = BitConverter.ToUInt16(bytes, 0);
                // A byte element id always yields byte[], whatever array type was declared.
                if (arrayType == typeof(byte))
                {
                    // this is faster for byte arrays
                    byte[] bytes2 = new byte[arrayLength];
                    ms.Read(bytes2, 0, arrayLength);
                    return bytes2;
                }
                else
                {
                    Array array = Array.CreateInstance(arrayType, arrayLength);
                    for (int i = 0; i < arrayLength; ++i)
                    {
                        array.SetValue(ReadFromStream(ms, arrayType), i);
                    }
                    return array;
                }
            }
            else if (type.IsGenericType
                && type.GetGenericTypeDefinition() == typeof(List<>)) // type is list<T>
            {
                ms.Read(bytes, 0, 2);
                Type listType = GetType(BitConverter.ToUInt16(bytes, 0));
                // Same enum substitution as for arrays, taking the width from the list's declared
                // type argument.
                if (listType == typeof(ENUM_PLACEHOLDER)) // read enums with the width of the declared type
                    listType = type.GetGenericArguments()[0];
                ms.Read(bytes, 0, 2);
                ushort listLength = BitConverter.ToUInt16(bytes, 0);
                // Created as the declared List<T>, but each element is read as the type named by
                // the stream id.
                IList _list = (IList)Activator.CreateInstance(type);
                for (int i = 0; i < listLength; ++i)
                {
                    _list.Add(ReadFromStream(ms, listType));
                }
                return _list;
            }
            else // type is a class
            {
                // The class or struct needs a parameterless constructor; fields not in the ordered
                // list keep their constructor values.
                object obj = Activator.CreateInstance(type);

                foreach (var field in fieldOrderer.GetOrderedFields(type))
                {
                    try
                    {
                        // A const field with FieldOrder was still written, since GetValue works on
                        // it, so its bytes are read to keep the position and then discarded,
                        // because a literal cannot be set.
                        if(field.IsLiteral && !field.IsInitOnly)
                        {
                            ReadFromStream(ms, field.FieldType);
                        }
                        else
                        {
                            field.SetValue(obj, ReadFromStream(ms, field.FieldType));
                        }
                    }
                    catch (Exception e)
                    {
                        // Wrapping with type and field name at every level builds an
                        // inner-exception chain that traces the path to the failing nested field.
                        throw new Exception("CompactSerializer: deserialize error in " + type.Name + "." + field.Name, e);
                    }
                }
                return obj;
            }
        }
    }

    /// <summary>
    /// Use this attribute to specify the order of fields for serialization.
    /// </summary>
    public class FieldOrderAttribute : Attribute
    {
        /// <summary>
        /// Compared only among fields declared by the same class; fields of base and derived
        /// classes are ordered separately.
        /// </summary>
        public int Order { get; private set; }

        /// <summary>
        /// Creates a FieldOrder attribute. If set on more than field for a given type
        /// then they must all have different values.
        /// </summary>
        /// <param name="order"></param>
        public FieldOrderAttribute(int order)
        {
            Order = order;
        }
    }

    /// <summary>
    /// Used internally to establish the ordering of fields with the FieldOrder
    /// attributes.
    /// </summary>
    internal class FieldOrderer
    {
        /// <summary>
        /// Keyed by type and only touched inside the lock in GetOrderedFields, so concurrent
        /// callers share one list per type.
        /// </summary>
        Dictionary<Type, FieldInfo[]> cache = new Dictionary<Type, FieldInfo[]>();

        public FieldInfo[] GetOrderedFields(Type type)
        {
            lock (cache) // keep the cache thread safe.
            {
                // If computing the order throws, nothing is stored, so every later call for that
                // type recomputes and throws again.
                if (!cache.ContainsKey(type))
                {
                    FieldInfo[] fields = GetOrderedFieldsInternal(type);
                    cache[type] = fields;
                }
                return cache[type];
            }
        }

        /// <summary>
        /// Walks from the type up to Object, and at each level sorts the attributed fields declared
        /// by that class, so derived fields come before base fields. Example: B : A with B.z(0),
        /// B.y(2) and A.x(1) gives z, y, x.
        /// </summary>
        private FieldInfo[] GetOrderedFieldsInternal(Type type)
        {
            List<FieldInfo> fields = new List<FieldInfo>();
            Type curType = type;
            while (!curType.Equals(typeof(Object)))
            {
                // AddRange enumerates the lazy OrderBy at once, so an exception from FieldCompare
                // surfaces here, inside the cache lock.
                fields.AddRange(type
                    .GetFields()
                    .Where(f => f.DeclaringType.Equals(curType))
                    .Where(f => f.GetCustomAttributes(typeof(FieldOrderAttribute), true).Count() > 0)
                    .OrderBy(f => f, new FieldCompare()));
                curType = curType.BaseType;
            }

            return fields.ToArray();
        }
    }

    /// <summary>
    /// Used internally to compare fields with the FieldOrder attributes.
    /// </summary>
    internal class FieldCompare : IComparer<FieldInfo>
    {
        public int Compare(FieldInfo x, FieldInfo y)
        {
            // Returning early for the same field keeps the duplicate-order check below from firing
            // when a field is compared with itself.
            if (x == y)
            {
                return 0;
            }
            FieldOrderAttribute xo = x.GetCustomAttributes(typeof(FieldOrderAttribute), true).FirstOrDefault() as FieldOrderAttribute;
            FieldOrderAttribute yo = y.GetCustomAttributes(typeof(FieldOrderAttribute), true).FirstOrDefault() as FieldOrderAttribute;
            // The Where filter in FieldOrderer already drops unattributed fields, so these checks
            // only matter for other callers of this comparer.
            if (xo == null)
            {
                throw new Exception(x.DeclaringType.Name + "." + x.Name + " does not have a FieldOrder attribute");
            }
            if (yo == null)
            {
                throw new Exception(y.DeclaringType.Name + "." + y.Name + " does not have a FieldOrder attribute");
            }
            // Two distinct fields with equal Order throw when the sort compares them, making the
            // whole ordering for that type fail.
            if (xo.Order == yo.Order)
            {
                throw new Exception(x.DeclaringType.Name + "." + x.Name + " and " + y.DeclaringType.Name + "." + y.Name + " have the same FieldOrder attribute");
            }
            // Ascending order, so lower Order values are written and read first within their
            // class.
            return xo.Order.CompareTo(yo.Order);
        }
    }
}
