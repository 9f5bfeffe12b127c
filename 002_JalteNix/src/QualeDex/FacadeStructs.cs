/*
 * Declares the value types that cross the native boundary for the imports in Facade.cs. They rely
 * on the default sequential layout of C# structs, so field order must match the native
 * declarations exactly. Strings and byte buffers are a length plus a pointer, and every list is a
 * count plus a pointer to items stored back to back, which Dispose reads through ToStructureArray.
 * Types with Dispose free their pointers through Marshal, releasing nested strings and arrays
 * before the outer table, while several types have no Dispose at all. The four delegates give the
 * signatures that native code calls back.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using QualeDex;
using QualeDex.SimpleHLFacade;

namespace QualeDex {

    /// <summary>
    /// This is a value type, so copying it copies the pointer. Two copies then point at one buffer,
    /// and only one of them may be disposed.
    /// </summary>
    public struct tres_wstring_t : IDisposable
    {
        public uint length;
        public IntPtr data;

        public void Dispose()
        {
            // FreeHGlobal is only valid for a buffer taken from the same global heap, such as one
            // allocated by Marshal.AllocHGlobal.
            Marshal.FreeHGlobal(data);
        }
    }

    public struct tres_wstring_array_t : IDisposable
    {
        public uint count;
        public IntPtr itemsArray;

        public void Dispose()
        {
            // The items are copied out of the table first, so each string can be freed while the
            // table is still valid. With count 3, that is three string frees followed by one table
            // free; with count 0, only the table is freed.
            var items = itemsArray.ToStructureArray<tres_wstring_t>(count);
            foreach (var item in items)
            {
                item.Dispose();
            }
            Marshal.FreeHGlobal(itemsArray);
        }
    }

    public struct tres_passwordstring_t : IDisposable
    {
        public uint length;
        public IntPtr data;

        public void Dispose()
        {
            // ZeroFreeGlobalAllocUnicode overwrites the buffer before freeing it. It pairs with
            // memory from Marshal.SecureStringToGlobalAllocUnicode, not with memory from
            // AllocHGlobal.
            Marshal.ZeroFreeGlobalAllocUnicode(data);
        }
    }

    public struct tres_user_t : IDisposable
    {
        public tres_wstring_t email;
        public tres_wstring_t name;

        public void Dispose()
        {
            email.Dispose();
            name.Dispose();
        }
    }

    public struct tres_user_array_t : IDisposable
    {
        public uint count;
        public IntPtr itemsArray;

        public void Dispose()
        {
            // Same order as tres_wstring_array_t: each user's email and name are freed first, then
            // the table.
            var items = itemsArray.ToStructureArray<tres_user_t>(count);
            foreach (var item in items)
            {
                item.Dispose();
            }
            Marshal.FreeHGlobal(itemsArray);
        }
    }

    public struct tres_groupstats_t : IDisposable
    {
        public tres_wstring_t groupName;

        public void Dispose()
        {
            groupName.Dispose();
        }
    }

    public struct tres_invdata_t : IDisposable
    {
        /// <summary>
        /// Dispose walks groupStats, the URI and both domain arrays, down to every string inside
        /// each array.
        /// </summary>
        public tres_groupstats_t groupStats;
        public tres_wstring_t groupInfoUri;
        public tres_wstring_array_t necessaryAdminDomains;
        public tres_wstring_array_t optionalAdminDomains;

        public void Dispose()
        {
            groupStats.Dispose();
            groupInfoUri.Dispose();
            necessaryAdminDomains.Dispose();
            optionalAdminDomains.Dispose();
        }
    }

    public struct tres_user_permission_t : IDisposable
    {
        public tres_wstring_t email;
        /// <summary>
        /// A numeric permission level. Only email owns memory.
        /// </summary>
        public uint permission;

        public void Dispose()
        {
            email.Dispose();
        }
    }

    public struct tres_user_permission_array_t : IDisposable
    {
        public uint count;
        public IntPtr itemsArray;

        public void Dispose()
        {
            var items = itemsArray.ToStructureArray<tres_user_permission_t>(count);
            foreach (var item in items)
            {
                item.Dispose();
            }
            Marshal.FreeHGlobal(itemsArray);
        }
    }

    public struct tres_user_with_permission_t : IDisposable
    {
        public tres_wstring_t email;
        public uint permission;
        /// <summary>
        /// An int used as a flag. As in tres_user_permission_t, only email owns memory.
        /// </summary>
        public int isPending;

        public void Dispose()
        {
            email.Dispose();
        }
    }

    public struct tres_user_with_permission_array_t : IDisposable
    {
        public uint count;
        public IntPtr itemsArray;

        public void Dispose()
        {
            var items = itemsArray.ToStructureArray<tres_user_with_permission_t>(count);
            foreach (var item in items)
            {
                item.Dispose();
            }
            Marshal.FreeHGlobal(itemsArray);
        }
    }

    public struct tres_changed_item_t : IDisposable
    {
        public uint type;
        public tres_wstring_t id;

        public void Dispose()
        {
            id.Dispose();
        }
    }

    /// <summary>
    /// Dispose frees the four strings and the nested permissions array with its item table.
    /// </summary>
    public struct tres_group_t : IDisposable
    {
        public uint groupId;
        public tres_wstring_t groupName;
        public tres_wstring_t groupUri;
        public tres_wstring_t cloudName;
        public tres_wstring_t localPath;
        /// <summary>
        /// The array is embedded by value, so its count and pointer sit inline in the group's
        /// layout.
        /// </summary>
        public tres_user_with_permission_array_t permissions;
        public uint tresorState;
        public uint localState;

        public void Dispose()
        {
            groupName.Dispose();
            groupUri.Dispose();
            cloudName.Dispose();
            localPath.Dispose();
            permissions.Dispose();
        }
    }

    public struct tres_group_array_t : IDisposable
    {
        public uint count;
        public IntPtr itemsArray;

        public void Dispose()
        {
            // Each group's Dispose also frees its permissions array, so one call here releases
            // every level.
            var items = itemsArray.ToStructureArray<tres_group_t>(count);
            foreach (var item in items)
            {
                item.Dispose();
            }
            Marshal.FreeHGlobal(itemsArray);
        }
    }

    public struct tres_bytearray_t : IDisposable
    {
        public uint length;
        public IntPtr message;

        public void Dispose()
        {
            Marshal.FreeHGlobal(message);
        }
    }

    /// <summary>
    /// Holds no pointers, so it needs no Dispose. ConversionMethods reads any nonzero value as
    /// true.
    /// </summary>
    public struct tres_message_errors_t
    {
        public int networkErrorHappened;
    }

    /// <summary>
    /// Released by tres_free_share_request_array, which frees the items and their buffers too.
    /// </summary>
    public struct tres_share_request_array_t
    {
        public uint count;
        public IntPtr itemsArray;
    }

    /// <summary>
    /// inviterCert holds PEM text; handshakeSerial is the raw serial that accept, decline and
    /// remove take back. isPasswordProtected is a four-byte BOOL.
    /// </summary>
    public struct tres_share_request_t
    {
        public tres_wstring_t cloudName;
        public tres_wstring_t groupName;
        public tres_wstring_t groupUri;
        public tres_bytearray_t inviterCert;
        public tres_wstring_t inviterEmail;
        public tres_wstring_t inviterName;
        public uint pendingState;
        [MarshalAs(UnmanagedType.Bool)]
        public bool isPasswordProtected;
        public uint numberOfUsers;
        public uint permission;
        public ulong sizeInBytes;
        public tres_bytearray_t handshakeSerial;
    }

    public struct tres_cloud_auth_method_t
    {
        public uint type;
        public tres_wstring_t data;
    }

    public struct tres_cloud_auth_method_array_t
    {
        public uint count;
        public IntPtr itemsArray;
    }

    public struct tres_cloud_t
    {
        public tres_wstring_t cloudName;
        public tres_wstring_t userName;
        public ulong usedBytes;
        public ulong maxBytes;
        public float percentUsed;
        /// <summary>
        /// A count-and-pointer list of tres_cloud_auth_method_t that has no Dispose of its own.
        /// </summary>
        public tres_cloud_auth_method_array_t authMethods;
    }

    /// <summary>
    /// Released by tres_free_cloud_array together with each cloud's auth methods.
    /// </summary>
    public struct tres_cloud_array_t
    {
        public uint count;
        public IntPtr itemsArray;
    }

    /// <summary>
    /// Counters since the last reset; startTime and endTime are seconds since 1970.
    /// </summary>
    public struct tres_cloud_perf_stat_t
    {
        public ulong uploadedFilesCountWoConflict;
        public ulong uploadedBytesWoConflict;
        public ulong etagConflictCountBeforeUpload;
        public ulong etagConflictCountAfterUpload;
        public ulong etagConflictedBytes;
        public ulong downloadedFilesCount;
        public ulong downloadedBytes;
        public ulong createdFilesCount;
        public ulong createdTresorsCount;
        public ulong networkErrorCount;
        public ulong overloadedErrorCount;
        public ulong getChangesCount;
        public ulong googleAPICallCount;
        public long startTime;
        public long endTime;
    }

    /// <summary>
    /// UnmanagedFunctionPointer with Cdecl makes the marshaled delegate match the cdecl pointers
    /// that tres_set_callbacks expects. finished and isError are ints used as flags.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void tres_cb_file_status_callback(tres_wstring_t message, uint fileType, uint syncActionType, tres_wstring_t relPath, float position, tres_wstring_t groupUri, int finished, int isError);

    /// <summary>
    /// The changed item arrives by value, holding a numeric type and an id string.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void tres_cb_item_changed_callback(tres_changed_item_t itemChangedData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void tres_cb_local_state_changed_callback(tres_wstring_t tresorUri, uint localState);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void tres_cb_version_status_callback(uint versionStatus);

}
