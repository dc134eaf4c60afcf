/*
 * Loads a byte table once, in the static constructor, from an assembly resource whose name is
 * stored in Base64. Callers read strings from it by byte offset, each stored as a length prefix
 * followed by UTF-16 text.
 */
namespace A {
    using System;
    using System.IO;
    using System.Reflection;
    using System.Text;
    
    internal class StringResources {
        
        internal static readonly byte[] _data;
        
        static StringResources() {
            if ((StringResources._data == null)) {
                string resourceName = "RGF0YWJhc2VFdmVudHMk";
                byte[] nameBytes = Convert.FromBase64String(resourceName);
                resourceName = Encoding.UTF8.GetString(nameBytes, 0, nameBytes.Length);
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
                StringResources._data = NO.A(97L, stream);
            }
        }
        
        internal static string Get(int index) {
            int length = 0;
            // The top bits of the first byte set the prefix size. With the high bit clear, one
            // byte gives a length up to 127. Bits 10 give two bytes with 14 bits of length, and
            // bits 11 give four bytes with 30 bits. For bytes 0x81 0x04 the length is 260 bytes,
            // which decodes to 130 characters.
            if ((_data[index] & 128) == 0) {
                length = _data[index];
                index++;
            }
            else if ((_data[index] & 64) == 0) {
                length = (_data[index] & -129) << 8;
                length |= _data[index + 1];
                index += 2;
            }
            else {
                length = (_data[index] & -193) << 24;
                length |= _data[index + 1] << 16;
                length |= _data[index + 2] << 8;
                length |= _data[index + 3];
                index += 4;
            }
            if (length < 1) {
                return string.Empty;
            }
            string value = Encoding.Unicode.GetString(_data, index, length);
            return string.Intern(value);
        }
    }
}
