/*
 * Turns the contents of a SecureString into an ordinary managed string that can be wiped later.
 * Assigning SecureString wipes and unpins any previous copy, then allocates a zero-filled string
 * of the same length and pins it. It then copies the characters in from a temporary unmanaged
 * BSTR, which is zeroed and freed afterwards. The pinned string stays readable through String
 * until the next assignment or Dispose overwrites its characters with '\0' and releases the pin.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace DDay.Base
{
    public class SecureStringToStringMarshaler: IDisposable
    {
        string _String;
        SecureString _SecureString;
        GCHandle _GCH;

        public SecureString SecureString {
            get {
                return _SecureString;
            }
            set {
                _SecureString = value;
                UpdateStringValue();
            }
        }

        public string String {
            get {
                return _String;
            }
            protected set {
                _String = value;
            }
        }

        public SecureStringToStringMarshaler()
        {
        }

        public SecureStringToStringMarshaler(SecureString ss)
        {
            SecureString = ss;
        }

        unsafe void UpdateStringValue()
        {
            // Runs first so the previous copy is wiped before String is replaced; assigning null
            // therefore only wipes.
            Deallocate();

            if(SecureString != null) {
                int length = SecureString.Length;
                // Creates a string whose memory is overwritten in place through the pinned handle
                // below.
                String = new string('\0', length);
                _GCH = new GCHandle();
                RuntimeHelpers.PrepareConstrainedRegions();
                try {
                }
                finally {
                    // The allocation sits in the finally block of a constrained region, so a
                    // thread abort cannot fall between creating the pin and storing the handle.
                    _GCH = GCHandle.Alloc(String, GCHandleType.Pinned);
                }

                IntPtr stringPtr = IntPtr.Zero;

                // The second delegate runs whether or not the copy throws, so a BSTR that was
                // created is zeroed and freed either way.
                RuntimeHelpers.ExecuteCodeWithGuaranteedCleanup(
                    userData =>
                    {
                        RuntimeHelpers.PrepareConstrainedRegions();
                        try {
                        }
                        finally {
                            stringPtr = Marshal.SecureStringToBSTR(SecureString);
                        }

                        char* stringPointer = (char*)stringPtr;
                        char* pointer = (char*)(_GCH.AddrOfPinnedObject());

                        // Copies exactly length UTF-16 chars: a 4-character secret fills
                        // pointer[0] to pointer[3], which is the same count the pinned string was
                        // sized for.
                        for(int i = 0; i < length; i++) {
                            pointer[i] = stringPointer[i];
                        }
                    },
                    (userData, exceptionThrown) =>
                    {
                        if(stringPtr != IntPtr.Zero) {
                            Marshal.ZeroFreeBSTR(stringPtr);
                        }
                    },
                    null);
            }
        }

        unsafe void Deallocate()
        {
            if(_GCH.IsAllocated) {
                int length = String.Length;
                char* pointer = (char*)(_GCH.AddrOfPinnedObject());
                for(int i = 0; i < length; i++) {
                    pointer[i] = '\0';
                }
                _GCH.Free();
            }
        }

        public void Dispose()
        {
            Deallocate();
        }

    }
}
