/*
 * Carries one inter-process message and converts it to and from bytes. A sender fills the fields
 * and calls GetSerializedAndBase64, which runs BinaryFormatter and base64-encodes the result. The
 * receiver passes a WM_COPYDATA lParam to TryParse, which checks the identifier, copies the raw
 * bytes and deserializes them through a binder that admits only the message's own types. Fields
 * marked OptionalField with a VersionAdded number may be absent from older payloads and are then
 * left at their defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace EasyPDF.InterProcessCommunication
{
    [Serializable]
    public class InterProcessCommunicationObject
    {
        public IntPtr SendersHandle;
        public string Reference; // optional, a string that can be used freely by the sender/receiver

        // Fields
        public IPCAction Action;
        /// <summary>
        /// used to communicate files between applications
        /// </summary>
        public List<InterProcessCommunicationFileObject> Files;
        /// <summary>
        /// Possibility to tell PDF++ how it should treat a file (OpenOnly, OpenAsExcerpt, or ApplicationDefault)
        /// format added in 2
        /// </summary>
        [OptionalField(VersionAdded = 2)]
        public IPCFileAction FileAction;
        /// <summary>
        /// Use EasyPDFTools for all Versioning / Change tracking issues
        ///  format added in 3
        ///  </summary>
        [OptionalField(VersionAdded = 3)]
        public string VersionNumber;
        /// <summary>
        /// New in 4
        /// </summary>
        [OptionalField(VersionAdded = 4)]
        public List<InterProcessCommunicationSearchRequestObject> SearchRequests;

        /// <summary>
        /// Creates an empty Files list so senders can Add at once; SearchRequests stays null.
        /// </summary>
        public InterProcessCommunicationObject()
        {
            this.Files = new List<InterProcessCommunicationFileObject>();
        }

        /// <summary>
        /// Expects the bytes to be the ASCII text of a base64 string, not raw serialized data: the
        /// bytes are read as text, then base64-decoded, then deserialized. Invalid base64, a
        /// rejected type or a different root type throws.
        /// </summary>
        public InterProcessCommunicationObject(byte[] serializedData)
        {
            var b64se = Encoding.ASCII.GetString(serializedData);
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(Convert.FromBase64String(b64se)))
            {
                var bf = new BinaryFormatter();
                // Simple style reads assembly names without version details, so payloads from
                // differently versioned builds can still resolve their types.
                bf.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
                // Without this binder, any serializable type named in the stream could be created.
                bf.Binder = new IpcSerializationBinder();


                var obj = bf.Deserialize(ms);

                // A constructor cannot replace this instance, so each field is copied from the
                // deserialized one; the Files and SearchRequests lists are shared with it, not
                // cloned.
                if (obj is InterProcessCommunicationObject)
                {
                    this.SendersHandle = (obj as InterProcessCommunicationObject).SendersHandle;
                    this.Reference = (obj as InterProcessCommunicationObject).Reference;
                    this.Action = (obj as InterProcessCommunicationObject).Action;
                    this.Files = (obj as InterProcessCommunicationObject).Files;
                    this.FileAction = (obj as InterProcessCommunicationObject).FileAction;
                    this.VersionNumber = (obj as InterProcessCommunicationObject).VersionNumber;
                    this.SearchRequests = (obj as InterProcessCommunicationObject).SearchRequests;
                }
                else
                    throw new Exception("InterProcesCommunicationObject: Not this object type");
            }
        }

        /// <summary>
        /// Same as the byte constructor but takes the base64 string directly; TryParse uses this
        /// one.
        /// </summary>
        public InterProcessCommunicationObject(string base64SerializedData)
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(Convert.FromBase64String(base64SerializedData)))
            {
                var bf = new BinaryFormatter();
                bf.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
                bf.Binder = new IpcSerializationBinder();

                var obj = bf.Deserialize(ms);

                if (obj is InterProcessCommunicationObject)
                {
                    this.SendersHandle = (obj as InterProcessCommunicationObject).SendersHandle;
                    this.Reference = (obj as InterProcessCommunicationObject).Reference;
                    this.Files = (obj as InterProcessCommunicationObject).Files;
                    this.Action = (obj as InterProcessCommunicationObject).Action;
                    this.FileAction = (obj as InterProcessCommunicationObject).FileAction;
                    this.SearchRequests = (obj as InterProcessCommunicationObject).SearchRequests;
                    this.VersionNumber = (obj as InterProcessCommunicationObject).VersionNumber;
                }
                else
                    throw new Exception("InterProcesCommunicationObject: Not this object type");
            }
        }

        /// <summary>
        /// In order to transport this object we need to serialize it into a byte array
        /// </summary>
        public string GetSerializedAndBase64()
        {
            // Any serialization failure returns null instead of throwing, so callers must handle
            // null.
            try
            {
                using (var ms = new MemoryStream())
                {
                    var bf = new BinaryFormatter();
                    bf.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;
                    // No binder is set here; type checks happen only when reading.
                    bf.Serialize(ms, this);
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the COPYDATA structure that lParam points to and only tries to parse when DwData
        /// matches WmPdfPlusPlus (7); any other message gives false and a null object.
        /// </summary>
        public static bool TryParse(IntPtr lParam, out InterProcessCommunicationObject ipcObject)
        {

            // lParam must point to a valid CopyDataStruct; the marshaller does not check this.
            var cds = (CopyDataMessage.CopyDataStruct)System.Runtime.InteropServices.Marshal.PtrToStructure(lParam, typeof(CopyDataMessage.CopyDataStruct));
            if ((short)cds.DwData == CopyDataMessage.WmPdfPlusPlus) // some identifier value
            {
                return TryParse(cds, out ipcObject);
            }
            else
                ipcObject = null;
            return false;
        }

        public static bool TryParse(CopyDataMessage.CopyDataStruct cds, out InterProcessCommunicationObject ipcObject)
        {
            try
            {
                // Copies CbData bytes from LpData, which hold raw serialized data; they are
                // base64-encoded again only because the string constructor expects base64 (for
                // example, 3 bytes become 4 characters).
                byte[] serializedBytes = new byte[cds.CbData];
                System.Runtime.InteropServices.Marshal.Copy(cds.LpData, serializedBytes, 0, cds.CbData);
                var base64 = Convert.ToBase64String(serializedBytes);
                ipcObject = new InterProcessCommunicationObject(base64);
                return true;
            }
            catch
            {
                ipcObject = null;
                return false;
            }
        }

        /// <summary>
        /// Only lets the types of this message through when reading data from another process
        /// </summary>
        private sealed class IpcSerializationBinder : SerializationBinder
        {
            /// <summary>
            /// Types are matched exactly; IsAllowed also accepts arrays and List&lt;T&gt; of these,
            /// which the deserializer needs for the Files and SearchRequests lists.
            /// </summary>
            private static readonly Type[] AllowedTypes =
            {
                typeof(InterProcessCommunicationObject),
                typeof(InterProcessCommunicationFileObject),
                typeof(InterProcessCommunicationSearchRequestObject),
                typeof(IPCAction),
                typeof(IPCFileAction),
                typeof(IPCSearchCategory),
                typeof(IntPtr),
                typeof(string)
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // A name that cannot be resolved gives null and is rejected like a disallowed
                // type, with SerializationException.
                var type = Type.GetType(typeName + ", " + assemblyName);
                if (type == null || !IsAllowed(type))
                    throw new SerializationException("InterProcesCommunicationObject: Type not allowed: " + typeName);
                return type;
            }

            private static bool IsAllowed(Type type)
            {
                // Unwraps arrays and List<T> recursively, so
                // List<InterProcessCommunicationFileObject> passes, while other generics such as
                // Dictionary do not.
                if (type.IsArray)
                    return IsAllowed(type.GetElementType());
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                    return IsAllowed(type.GetGenericArguments()[0]);
                // Exact membership only: subclasses, System.Object or any type missing from the
                // list fail.
                return Array.IndexOf(AllowedTypes, type) >= 0;
            }
        }
    }
}
