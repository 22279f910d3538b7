using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Net;
using System.Drawing;
using System.Collections;

namespace CustomSerializer
{
    /// <summary>
    /// Use this class for saving and loading settings for a class.
    /// </summary>
    [Serializable]
    public abstract class FileSettingsSerializer
    {
        string filepath = "";

        /// <summary>
        /// Creates an instance of the class with a default cfg filepath
        /// </summary>
        public FileSettingsSerializer()
        {
            // The default name is the runtime type's name, e.g. "MySettings.cfg", resolved against
            // the current directory.
            this.filepath = this.GetType().Name + ".cfg";
        }

        /// <summary>
        /// Creates an instance of the class with a specified cfg filepath
        /// </summary>
        /// <param name="filepath"></param>
        public FileSettingsSerializer(string filepath)
        {
            this.filepath = filepath;
        }

        public string GetFilename()
        {
            return filepath;
        }

        public void SetFilename(string path)
        {
            this.filepath = path;
        }

        /// <summary>
        /// Uses the predefined filepath to load settings off
        /// the file system and store the values in this object.
        /// </summary>
        /// <returns>True if successful, false otherwise.</returns>
        public bool LoadSettings()
        {
            return LoadSettings(filepath, this);
        }

        /// <summary>
        /// Loads a cfg file off the file system and creates an instance of
        /// the object and populates its fields. File must have only one root.
        /// </summary>
        /// <param name="filepath">The filepath to the cfg file</param>
        /// <param name="type">The type that the cfg file will be deserialized to.</param>
        /// <returns></returns>
        public static object LoadSettings(string filepath, Type type)
        {
            // The type needs a public parameterless constructor. Returns null when the file is
            // missing or can't be read.
            object obj = Activator.CreateInstance(type);
            if (!LoadSettings(filepath, obj))
                return null;
            return obj;
        }

        /// <summary>
        /// Loads a cfg file off the file system and populates the fields
        /// of the settings object with the data.
        /// </summary>
        /// <param name="filepath">The filepath to the cfg file</param>
        /// <param name="settings">The settings object to populated fields for.</param>
        /// <returns></returns>
        public static bool LoadSettings(string filepath, object settings)
        {
            string[] lines = new string[0];

            // Load the file
            try
            {
                if (File.Exists(filepath))
                    lines = File.ReadAllLines(filepath);
                else
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
            if (lines != null)
            {
                foreach (string lineraw in lines)
                {
                    string line = lineraw.Trim();
                    if (line != "")
                    {
                        try
                        {
                            // Each line is applied on its own, and a line that throws is skipped
                            // while the rest still load, so true only means the file was read.
                            ApplySetting(line, settings);
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            }
            return true;
        }

        static void ApplySetting(string str, object currentObject)
        {
            // Read in the name and value
            int split = str.IndexOf('=');
            // Splits at the first '=', so the value may itself contain '='. A line without '='
            // makes Substring throw, and the line is skipped.
            string name = str.Substring(0, split).Trim();
            string value = str.Substring(split + 1).Trim();
            GetFieldInfo(name, value, currentObject);
        }

        /// <summary>
        /// Walks a dotted path such as "Server.Ports[2]" one public field per segment, creating
        /// null members on the way. The value is assigned wherever it parses for that segment's
        /// type. Returns null when a segment names no public field.
        /// </summary>
        static FieldInfo GetFieldInfo(string name, string value, object currentObject)
        {
            // Split by . to get all the fields in the hierarchy to search for the current one
            string[] names = name.Split('.');
            object newCurObj = currentObject;
            object val = null;
            FieldInfo fi = null;
            // Setting a field through a struct only changes the boxed copy that GetValue returned,
            // so each struct on the path queues an action that writes its box back into its parent
            // once the walk ends.
            Stack<Action> storeBacks = new Stack<Action>(); // structs are changed in boxed copies, stored back at the end

            // Iterate down the class hierarchy to find the field (if it exists)
            foreach (string _name in names)
            {
                Type type = newCurObj.GetType();

                // If the field is an array or list...
                if (_name.EndsWith("]"))
                {
                    // Get the index that is specified
                    string[] split = _name.Split('[');
                    // Strips the closing bracket, so "Ports[2]" gives n = "Ports" and index 2.
                    // Each segment carries at most one index, and a non-numeric index throws in
                    // ToInt32.
                    split[1] = split[1].Substring(0, split[1].Length - 1);
                    string n = split[0];
                    int index = Convert.ToInt32(split[1]);

                    fi = type.GetField(n);
                    if (fi == null) // the fieldInfo is not found
                        return null;

                    // If the field info is a list, convert it to an array and perform array tests on it.
                    Type t = null;
                    IList arr = null;
                    if (fi.FieldType.IsGenericType
                        && fi.FieldType.GetGenericTypeDefinition() == typeof(List<>)) // type is List<T>
                    {
                        val = fi.GetValue(newCurObj);
                        arr = val as IList;
                        t = fi.FieldType.GetGenericArguments()[0];
                        var listType = typeof(List<>).MakeGenericType(t);
                        if (arr == null)
                        {
                            arr = (IList)Activator.CreateInstance(listType);
                            fi.SetValue(newCurObj, arr);
                        }
                        // Pads the list up to index with empty strings or new items. A non-string
                        // reference item is built from this line's value when it parses, otherwise
                        // with its parameterless constructor.
                        while (index >= arr.Count)
                        {
                            if (t == typeof(string)) // strings have to be initialized...
                                arr.Add("");
                            else
                                arr.Add(t.IsValueType ? Activator.CreateInstance(t) : GetObjectFromType(value, t) ?? Activator.CreateInstance(t));
                            fi.SetValue(newCurObj, arr);
                        }
                    }
                    else
                    {
                        t = fi.FieldType.GetElementType();
                        val = fi.GetValue(newCurObj);
                        arr = val as IList;
                        if (arr == null)
                        {
                            arr = Array.CreateInstance(fi.FieldType.GetElementType(), index + 1);
                            fi.SetValue(newCurObj, arr);
                        }
                        // Arrays can't grow in place, so a short one is replaced by a copy of
                        // length index + 1 and stored back in the field. For example, "Values[4]"
                        // on a 2-element array gives 5 elements with the first 2 kept.
                        if (index >= arr.Count) // we need to resize the array
                        {
                            arr = ResizeArray(arr, index + 1);
                            fi.SetValue(newCurObj, arr);
                        }
                    }
                    if (arr[index] == null) // Sub items in arrays have to be initialized...
                    {
                        if (t == typeof(string)) // strings have to be initialized...
                            arr[index] = "";
                        else
                            arr[index] = GetObjectFromType(value, t) ?? Activator.CreateInstance(t);
                    }
                    object val2 = GetObjectFromType(value, t);
                    if (val2 != null)
                    {
                        arr[index] = val2;
                    }
                    val = arr[index];
                    // An unparsed value-type element is a boxed copy, so it is queued to be
                    // written back into the list or array after its own fields are set.
                    if (val2 == null && t.IsValueType)
                    {
                        object box = val;
                        storeBacks.Push(() => arr[index] = box);
                    }
                }
                else // The field is not an array or list, it's just a normal class
                {
                    fi = type.GetField(_name);
                    if (fi == null) // the fieldInfo is not found
                        return null;

                    val = fi.GetValue(newCurObj);
                    if (val == null)
                    {
                        if (fi.FieldType == typeof(string))
                        {
                            val = "";
                        }
                        else
                        {
                            // A type with no parameterless constructor throws here, which skips
                            // the whole line.
                            val = GetObjectFromType(value, fi.FieldType) ?? Activator.CreateInstance(fi.FieldType);
                        }
                        fi.SetValue(newCurObj, val);
                    }
                    object val2 = GetObjectFromType(value, fi.FieldType);
                    if (val2 != null)
                        fi.SetValue(newCurObj, val2);
                    else if (fi.FieldType.IsValueType)
                    {
                        // These are copied because fi and newCurObj are declared outside the loop,
                        // and a lambda that captured them directly would see their values from the
                        // last iteration.
                        FieldInfo field = fi;
                        object parent = newCurObj, box = val;
                        storeBacks.Push(() => field.SetValue(parent, box));
                    }
                }
                newCurObj = val;
            }
            // Popping runs the innermost write-back first. For "a.b.c" with a and b structs, b's
            // box goes into a's box before a's box goes into the root; the reverse order would
            // store an a that lacks the new b.
            while (storeBacks.Count > 0)
                storeBacks.Pop()();
            return fi;
        }

        /// <summary>
        /// Resizes an array and copys in as much data as possible from the old array to the
        /// new array.
        /// </summary>
        /// <param name="list"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        static IList ResizeArray(IList list, int len)
        {
            IList newlist = Array.CreateInstance(list.GetType().GetElementType(), len);
            int min = (list.Count < newlist.Count) ? list.Count : newlist.Count;
            for (int i = 0; i < min; ++i)
            {
                newlist[i] = list[i];
            }
            return newlist;
        }

        /// <summary>
        /// Converts a value string to the apropriate data type based off
        /// the input type. If no value is found for the type NULL is returned.
        /// </summary>
        /// <param name="value">string of the value to parse</param>
        /// <param name="type">The type to convert the string to</param>
        /// <returns>An object that is the value parsed from the string, NULL if no value is found from the type.</returns>
        static object GetObjectFromType(string value, Type type)
        {
            // Accepts "RGB(r,g,b)" or "RGB(a,r,g,b)" in any case, the ARGB order that Serialize
            // writes; "rgb(128,0,255,0)" gives A 128, R 0, G 255, B 0. A part that fails to parse
            // becomes 0. Alpha defaults to 255 only for three parts, other part counts give opaque
            // black, and FromArgb throws outside 0–255.
            if (type == typeof(System.Drawing.Color))
            {
                value = value.ToLower();
                value = value.Replace("rgb(", "");
                value = value.Replace(")", "");
                string[] sp = value.Split(',');
                int a = 255, r = 0, g = 0, b = 0;

                if (sp.Length == 3)
                {
                    int.TryParse(sp[0].Trim(), out r);
                    int.TryParse(sp[1].Trim(), out g);
                    int.TryParse(sp[2].Trim(), out b);
                }
                else if (sp.Length == 4)
                {
                    int.TryParse(sp[0].Trim(), out a);
                    int.TryParse(sp[1].Trim(), out r);
                    int.TryParse(sp[2].Trim(), out g);
                    int.TryParse(sp[3].Trim(), out b);
                }

                return Color.FromArgb(a, r, g, b);
            }
            if (type == typeof(IPAddress))
            {
                return IPAddress.Parse(value);
            }
            if (type == typeof(string))
            {
                // Drops the first and last characters, expected to be the quotes Serialize writes.
                // A value shorter than two characters throws.
                return value.Substring(1, value.Length - 2);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, value, true);
            }
            if (type == typeof(bool) ||
                type == typeof(byte) || type == typeof(short) || type == typeof(ushort) ||
                type == typeof(int) || type == typeof(uint) || type == typeof(long) ||
                type == typeof(ulong) || type == typeof(float) || type == typeof(double) ||
                type == typeof(DateTime))
            {
                // ChangeType parses with the current culture, and ToString formats with it when
                // saving, so numbers and dates only round-trip under the same culture.
                return Convert.ChangeType(value, type);
            }
            // Null means there is no leaf conversion for this type, and the caller then keeps or
            // creates the object and continues down the path.
            return null;
        }

        /// <summary>
        /// Saves the current settings to the filesystem.
        /// </summary>
        public void SaveSettings()
        {
            lock (this)
            {
                // SaveSettings(Stream, object) disposes its writer, which closes the stream.
                // ToArray still works on a closed MemoryStream, and the file is then written in a
                // single call.
                using (MemoryStream ms = new MemoryStream())
                {
                    SaveSettings(ms);
                    byte[] data = ms.ToArray();
                    File.WriteAllBytes(filepath, data);
                }
            }
        }

        /// <summary>
        /// Saves the current settings to the input stream.
        /// </summary>
        /// <param name="stream">The stream to save the settings to.</param>
        public void SaveSettings(Stream stream)
        {
            lock (this)
            {
                SaveSettings(stream, this);
            }
        }

        /// <summary>
        /// Saves the input object to the input stream with the methodology
        /// used in this class.
        /// </summary>
        /// <param name="stream">The stream to save the settings to.</param>
        /// <param name="obj">The object to save to the stream.</param>
        public static void SaveSettings(Stream stream, object obj)
        {
            // Disposing the writer also closes the passed stream.
            using (TextWriter sw = new StreamWriter(stream))
            {
                Serialize(obj, "", sw);
            }
        }

        /// <summary>
        /// The argument order here is (obj, filepath), unlike SaveSettings(Stream, object).
        /// </summary>
        public static void SaveSettings(object obj, string filepath)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                SaveSettings(ms, obj);
                byte[] data = ms.ToArray();
                File.WriteAllBytes(filepath, data);
            }
        }

        /// <summary>
        /// Checks to see if the type is a type that only requires conversion to string,
        /// with no more parsing to save.
        /// </summary>
        /// <param name="type">The type to check</param>
        /// <returns></returns>
        static bool IsSimpleType(Type type)
        {
            // This list must stay in step with the types GetObjectFromType parses, or values
            // written as plain text won't load back.
            return type == typeof(bool) ||
                    type == typeof(byte) || type == typeof(short) || type == typeof(ushort) ||
                    type == typeof(int) || type == typeof(uint) || type == typeof(long) ||
                    type == typeof(ulong) || type == typeof(float) || type == typeof(double) ||
                    type == typeof(DateTime) || type.IsEnum;
        }

        /// <summary>
        /// Core method used for saving settings.
        /// </summary>
        /// <param name="obj">The object to save.</param>
        /// <param name="path">The current path in the class hierarcichal.</param>
        /// <param name="writer">The output writer where the parameters are written to.</param>
        static void Serialize(object obj, string path, TextWriter writer)
        {
            // Catch malformed class errors.
            try
            {
                // Any exception below this object is swallowed, so that part of the tree is
                // written partly or not at all. A null obj ends here through GetType.
                Type type = obj.GetType();
                if (IsSimpleType(type))
                {
                    writer.Write(path + " = " + obj.ToString() + "\r\n");
                }
                else if (type == typeof(System.Drawing.Color))
                {
                    // Alpha is written first despite the "RGB(" prefix, matching the four-part
                    // ARGB read in GetObjectFromType.
                    System.Drawing.Color ca = (System.Drawing.Color)obj;
                    string cStr = "";
                    cStr += path + " = RGB(";
                    cStr += ca.A.ToString() + ",";
                    cStr += ca.R.ToString() + ",";
                    cStr += ca.G.ToString() + ",";
                    cStr += ca.B.ToString() + ")\r\n";
                    writer.Write(cStr);
                }
                else if (type == typeof(string))
                {
                    // The text is written between quotes without escaping, and each line is one
                    // entry, so a string containing a line break won't load back.
                    writer.Write(path + " = \"" + obj.ToString() + "\"\r\n");
                }
                else if (obj is IPAddress)
                {
                    IPAddress ip = (IPAddress)obj;
                    writer.Write(path + " = " + ip.ToString() + "\r\n");
                }
                else if (type.IsArray)
                {
                    Array vals = (Array)obj;
                    // Arrays and lists are written from the highest index down, so on load the
                    // first line of each one already sets its full length and later lines fit
                    // without growing it again.
                    for (int i = vals.Length - 1; i > -1; i--)
                    {
                        Serialize(vals.GetValue(i), path + "[" + i.ToString() + "]", writer);
                    }
                }
                else if (type.IsGenericType
                    && type.GetGenericTypeDefinition() == typeof(List<>)) // type is List<T>
                {
                    IList vals = (IList)obj;
                    for (int i = vals.Count - 1; i > -1; i--)
                    {
                        Serialize(vals[i], path + "[" + i.ToString() + "]", writer);
                    }
                }
                else
                {
                    // Only public instance fields are saved. Null fields are skipped, so on load
                    // they keep whatever the instance already holds. Nested paths join names with
                    // '.', e.g. "Server.Port = 80".
                    foreach (FieldInfo fi in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                    {
                        string name = fi.Name;
                        object val = fi.GetValue(obj);
                        if (val != null)
                        {
                            if (path == "")
                            {
                                Serialize(val, name, writer);
                            }
                            else
                            {
                                Serialize(val, path + "." + name, writer);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
