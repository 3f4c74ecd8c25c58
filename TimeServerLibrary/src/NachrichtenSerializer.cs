/*
 * Converts serializable message objects to Base64 text with BinaryFormatter and back.
 * DeserializeObject routes every type lookup through the nested binder, which accepts types from
 * this library's assembly or from a fixed list of field types and throws a SerializationException
 * for all others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace TimeServerLibrary
{
    public static class NachrichtenSerializer
    {
        public static string SerializeObject(object o)
        {
            // A type lacking the Serializable attribute yields null rather than an exception; a
            // null argument throws at GetType.
            if (!o.GetType().IsSerializable)
            {
                return null;
            }
            using (MemoryStream memStream = new MemoryStream())
            {
                BinaryFormatter binaryFormatter = new BinaryFormatter();
                binaryFormatter.Serialize(memStream, o);
                return Convert.ToBase64String(memStream.ToArray());
            }
        }

        public static object DeserializeObject(string str)
        {
            // Text that is not valid Base64 throws a FormatException here, before the formatter
            // runs.
            byte[] bytes = Convert.FromBase64String(str);
            using (MemoryStream memStream = new MemoryStream(bytes))
            {
                BinaryFormatter binaryFormatter = new BinaryFormatter();
                binaryFormatter.Binder = new NachrichtenBinder();
                return binaryFormatter.Deserialize(memStream);
            }
        }

        /// <summary>
        /// Erlaubt beim Deserialisieren nur die Nachrichtentypen dieser Bibliothek und deren Feldtypen
        /// </summary>
        private sealed class NachrichtenBinder : SerializationBinder
        {
            /// <summary>
            /// byte[] needs its own entry, since an array type is distinct from its element type.
            /// </summary>
            private static readonly HashSet<Type> ErlaubteTypen = new HashSet<Type>
            {
                typeof(string),
                typeof(int),
                typeof(byte),
                typeof(byte[]),
                typeof(ConsoleColor),
                typeof(DateTime)
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // Passing false makes GetType return null for unresolvable names, so those also
                // reach the exception below.
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type != null
                    && (type.Assembly == typeof(NachrichtenBinder).Assembly || ErlaubteTypen.Contains(type)))
                {
                    return type;
                }
                throw new SerializationException("Typ nicht erlaubt: " + typeName);
            }
        }
    }
}
