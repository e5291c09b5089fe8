/*
 * Declares native entry points from the C runtime, kernel32, advapi32, Winsock and OpenSSL, and
 * implements a few helpers on top of them in managed code. The string helpers treat each string as
 * a pointer to characters that follow a 16-byte header holding a reference count. A copy shares
 * the block and raises the count, while StringGetBuffer either forks a shared block or grows a
 * sole owner's block before the caller writes. Other helpers turn critical-section setup failures
 * into HRESULTs, open and close a log file, and build and free IPv4 addrinfo lists. ND_Close tears
 * down a socket and SSL objects stored at fixed offsets in an opaque structure.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Runtime.CompilerServices;

public partial class Module
{
    /// <summary>
    /// NTSTATUS value that CriticalSectionInit compares with the caught exception code to choose
    /// E_OUTOFMEMORY over E_FAIL.
    /// </summary>
    private const int STATUS_NO_MEMORY = unchecked((int)0xC0000017);
    /// <summary>
    /// HRESULT that AtlThrowOutOfMemory hands to Marshal.ThrowExceptionForHR, which turns it into
    /// an OutOfMemoryException; CriticalSectionInit also returns it when initialisation runs out of
    /// memory.
    /// </summary>
    private const int E_OUTOFMEMORY = unchecked((int)0x8007000E);
    /// <summary>
    /// Generic failure HRESULT that CriticalSectionInit returns for any exception code other than
    /// STATUS_NO_MEMORY.
    /// </summary>
    private const int E_FAIL = unchecked((int)0x80004005);

    /// <summary>
    /// C runtime imports use Cdecl and the exact export name. SuppressUnmanagedCodeSecurity skips
    /// the unmanaged-code permission stack walk on each call, and PreserveSig keeps the native
    /// signature, so results come back as plain return values.
    /// </summary>
    [DllImport("MSVCR100.DLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_resetstkoflw", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    int _resetstkoflw();

    /// <summary>
    /// Declared with no DllImport, so no library or entry point is named for it here; the same is
    /// true of OperatorNew, RunNativeInit, CopyMemoryBlock and AfxGetStringManager.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    void AfxThrowMemoryException();

    /// <summary>
    /// Returns null when the block cannot be allocated, and StringFork checks for that before
    /// writing the header. Memory from malloc, calloc and realloc in this class is released with
    /// free.
    /// </summary>
    [DllImport("MSVCR100.DLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "malloc", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe void* malloc(uint size);

    /// <summary>
    /// Releases blocks from malloc, calloc and realloc; StringFork, WspiapiNewAddrInfo,
    /// WspiapiLegacyFreeAddrInfo and ND_Uninit all release memory through it.
    /// </summary>
    [DllImport("MSVCR100.DLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "free", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe void free(void* memblock);

    /// <summary>
    /// Win32 imports use StdCall. This one atomically stores value in *target and returns the value
    /// that was there before.
    /// </summary>
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "InterlockedExchange", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int InterlockedExchange(int* target, int value);

    /// <summary>
    /// Allocates zero-filled memory. WspiapiStrdup and WspiapiNewAddrInfo rely on this: any field
    /// they do not set, such as ai_next and ai_canonname, starts out null.
    /// </summary>
    [DllImport("MSVCR100.DLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "calloc", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe void* calloc(uint _NumOfElements, uint _SizeOfElements);

    /// <summary>
    /// Returns the address in network byte order, or uint.MaxValue when the text is not a valid
    /// address; WspiapiParseV4Address treats that value as failure.
    /// </summary>
    [DllImport("Ws2_32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "inet_addr", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe uint inet_addr(sbyte* _Str);

    /// <summary>
    /// Copies at most _Count characters and adds no terminator when the source is that long or
    /// longer.
    /// </summary>
    [DllImport("MSVCR100.DLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "strncpy", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe sbyte* strncpy(sbyte* _Dest, sbyte* _Source, uint _Count);

    /// <summary>
    /// Returns a pointer into a structure owned by Winsock, so the caller does not free the result.
    /// </summary>
    [DllImport("Ws2_32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "gethostbyname", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe hostent* gethostbyname(sbyte* _HostName);

    /// <summary>
    /// Takes the address by value and returns a pointer into a Winsock-owned buffer, which later
    /// calls may overwrite.
    /// </summary>
    [DllImport("Ws2_32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "inet_ntoa", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe sbyte* inet_ntoa(in_addr _In);

    /// <summary>
    /// Converts a 32-bit value from host to network byte order; htons below does the same for
    /// 16-bit values such as ports.
    /// </summary>
    [DllImport("Ws2_32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "htonl", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    uint htonl(uint _Val);

    /// <summary>
    /// Like gethostbyname, this returns a Winsock-owned structure, or null when the service is not
    /// found.
    /// </summary>
    [DllImport("Ws2_32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "getservbyname", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe servent* getservbyname(sbyte* _Name, sbyte* _Protocol);

    /// <summary>
    /// WspiapiNewAddrInfo stores its port argument as given, so a port in host order has to go
    /// through this first.
    /// </summary>
    [DllImport("Ws2_32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "htons", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    ushort htons(ushort _Val);

    /// <summary>
    /// Parses an unsigned number in the given radix and, when _EndPtr is not null, stores where
    /// parsing stopped.
    /// </summary>
    [DllImport("MSVCR100.DLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "strtoul", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe uint strtoul(sbyte* _Str, sbyte** _EndPtr, int _Radix);

    /// <summary>
    /// Returns a pointer to the first occurrence of the character, or null when it is absent.
    /// </summary>
    [DllImport("MSVCR100.DLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "strchr", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe sbyte* strchr(sbyte* _Str, int _Ch);

    /// <summary>
    /// _Len is the byte length of the address at _Addr, and _Type is its address family.
    /// </summary>
    [DllImport("Ws2_32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "gethostbyaddr", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe hostent* gethostbyaddr(sbyte* _Addr, int _Len, int _Type);

    /// <summary>
    /// _Port is expected in network byte order, the same form servent entries return.
    /// </summary>
    [DllImport("Ws2_32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "getservbyport", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe servent* getservbyport(int _Port, sbyte* _Protocol);

    /// <summary>
    /// Converts a 16-bit value from network to host byte order.
    /// </summary>
    [DllImport("Ws2_32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "ntohs", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    ushort ntohs(ushort _Val);

    /// <summary>
    /// Drops one reference to a module loaded with LoadLibraryA; the module is unloaded when its
    /// count reaches zero.
    /// </summary>
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "FreeLibrary", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int FreeLibrary(HINSTANCE__* hLibModule);

    /// <summary>
    /// Returns null when the library cannot be loaded.
    /// </summary>
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "LoadLibraryA", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe HINSTANCE__* LoadLibraryA(sbyte* lpLibFileName);

    /// <summary>
    /// Appends _Source at the terminator of _Dest; the destination needs room for both strings and
    /// the final terminator.
    /// </summary>
    [DllImport("MSVCR100.DLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "strcat", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe sbyte* strcat(sbyte* _Dest, sbyte* _Source);

    /// <summary>
    /// Returns the number of characters copied, or, when uSize is too small, the size needed
    /// including the terminator.
    /// </summary>
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "GetSystemDirectoryA", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe uint GetSystemDirectoryA(sbyte* lpBuffer, uint uSize);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe void* OperatorNew(uint size);

    /// <summary>
    /// Copies correctly even when the ranges overlap; StringFork uses it to move the characters and
    /// the terminator into a new block.
    /// </summary>
    [DllImport("MSVCR100.DLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "memmove", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe void* memmove(void* _Dst, void* _Src, uint _Size);

    // Operators

    public static unsafe ATL.CStringT* CStringCopyConstruct(ATL.CStringT* target, ATL.CStringT* strSrc)
    {
        // The CStringT pointers are passed on as CSimpleStringT pointers, which relies on a
        // CStringT starting with its CSimpleStringT part. The target is returned so the call can
        // be chained.
        StringCopyConstruct((ATL.CSimpleStringT*)target, (ATL.CSimpleStringT*)strSrc);
        return target;
    }

    // Casting operators

    public static unsafe sbyte* StringGetData(ATL.CSimpleStringT* thisRef)
    {
        // Returns the shared character pointer as it is. Writing through it without first calling
        // StringGetBuffer would also change every other string that shares the block.
        return thisRef->pszData;
    }

    public static uint AtlGetConversionACP()
    {
        // Returns the fixed value 3 without asking the system, unlike GetACP.
        return 3;
    }

    public static void AtlThrowOutOfMemory()
    {
        // ThrowExceptionForHR throws for this failure code, so the code after each
        // AtlThrowOutOfMemory call in StringFork and StringReallocate runs only when allocation
        // succeeded.
        Marshal.ThrowExceptionForHR(E_OUTOFMEMORY);
    }

    // Class methods

    public static unsafe sbyte* StringGetBuffer(ATL.CSimpleStringT* thisRef, int nLength)
    {
        // The header sits 16 bytes before the first character, so the string pointer minus 16 is
        // its CStringData block.
        ATL.CStringData* pData = (ATL.CStringData*)(thisRef->pszData - 16);
        // A bitwise OR of two numbers is negative when either one is: 1 - nRefs goes negative when
        // the block is shared, and nAllocLength - nLength when the block is too small. With nRefs
        // 1, capacity 10 and request 8 the value is 0 | 2 = 2, so the buffer is used as is. With
        // nRefs 2 the value is -1 | 2, which is negative, so the block is prepared first.
        if (((1 - pData->nRefs) | (pData->nAllocLength - nLength)) < 0)
            StringPrepareWrite2(thisRef, nLength);

        // Read again after StringPrepareWrite2, which may have pointed the string at a different
        // block.
        return thisRef->pszData;
    }

    /// <summary>
    /// Makes the string the sole owner of a block with room for at least nLength characters, either
    /// by forking a shared block or by growing a private one. The resulting capacity is never below
    /// the current data length.
    /// </summary>
    public static unsafe void StringPrepareWrite2(ATL.CSimpleStringT* thisRef, int nLength)
    {
        int newLength;
        ATL.CStringData* pData = (ATL.CStringData*)(thisRef->pszData - 16);
        int iLength = pData->nDataLength;
        // Raising the request to the current length keeps every existing character. With data
        // length 30, a request for 10 becomes 30, so a fork still copies all 30 characters.
        if (iLength > nLength)
        {
            nLength = iLength;
        }

        // Shared data (more than one reference) always goes through StringFork with the adjusted
        // length; only a sole owner is grown in place below.
        if (pData->nRefs > 1)
        {
            StringFork(thisRef, nLength);
        }
        else
        {
            int nAllocLength = pData->nAllocLength;
            // A sole owner that already has enough capacity keeps its block untouched.
            if (nAllocLength < nLength)
            {
                newLength = nAllocLength;
                // Small blocks double and large ones gain a fixed 1024; if the result is still
                // short, the request itself is used. Capacity 100 with request 150 gives 200;
                // capacity 2000 with request 2500 gives 3024; capacity 100 with request 500 gives
                // 200, which is raised to 500.
                if (newLength > 1024)
                    newLength = newLength + 1024;
                else
                    newLength = newLength << 1;

                if (newLength < nLength)
                    newLength = nLength;

                StringReallocate(thisRef, newLength);
            }
        }
    }

    /// <summary>
    /// Gives the string a private copy of a shared block with capacity nLength, then drops its
    /// reference to the old block. Its only caller, StringPrepareWrite2, has already raised nLength
    /// to at least the data length.
    /// </summary>
    private static unsafe void StringFork(ATL.CSimpleStringT* thisRef, int nLength)
    {
        ATL.CStringData* pOldData = (ATL.CStringData*)(thisRef->pszData - 16);
        int nOldLength = pOldData->nDataLength;
        // The fork is a new block of its own: the 16-byte header, then nLength characters and
        // the terminator.
        ATL.CStringData* pNewData = (ATL.CStringData*)malloc((uint)(16 + nLength + 1));
        // On failure AtlThrowOutOfMemory throws, so the string keeps pointing at the old shared
        // block and the old reference count is unchanged.
        if (pNewData == null)
            AtlThrowOutOfMemory();

        // The new block keeps the same string manager and data length, takes nLength as its
        // capacity, and starts with the single reference this string holds.
        pNewData->pStringMgr = pOldData->pStringMgr;
        pNewData->nDataLength = nOldLength;
        pNewData->nAllocLength = nLength;
        pNewData->nRefs = 1;
        // nLength is never below the data length here, so the characters and their terminator
        // fit.
        memmove((sbyte*)pNewData + 16, thisRef->pszData, (uint)(nOldLength + 1));

        // The old block loses this string's reference and is freed when no other string holds
        // it.
        if (InterlockedDecrement(&pOldData->nRefs) <= 0)
            free(pOldData);

        // The copy has to happen before the reference is dropped, because if this was the last
        // reference, free has already released the source block. Only after both steps is the
        // string repointed at the new characters.
        thisRef->pszData = (sbyte*)pNewData + 16;
    }

    /// <summary>
    /// Grows a block this string owns alone to nLength characters plus the terminator. The data
    /// length, reference count and manager move with the block unchanged.
    /// </summary>
    private static unsafe void StringReallocate(ATL.CSimpleStringT* thisRef, int nLength)
    {
        // Only a sole owner comes here, so the block may move: pszData is repointed after the
        // realloc.
        ATL.CStringData* pData = (ATL.CStringData*)realloc(thisRef->pszData - 16, (uint)(16 + nLength + 1));
        // When realloc fails it leaves the old block in place, and the throw leaves thisRef
        // pointing at it, so the string keeps its old contents.
        if (pData == null)
            AtlThrowOutOfMemory();

        pData->nAllocLength = nLength;
        thisRef->pszData = (sbyte*)pData + 16;
    }

    /// <summary>
    /// Raises a C++ exception built from the object and its throw information; the call does not
    /// return normally.
    /// </summary>
    [DllImport("MSVCR100.DLL", CallingConvention = CallingConvention.StdCall, EntryPoint = "_CxxThrowException", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe void _CxxThrowException(void* pExceptionObject, _s__ThrowInfo* pThrowInfo);

    /// <summary>
    /// Behaves as a constructor: target is treated as uninitialised, and any pointer already in it
    /// is overwritten without being released.
    /// </summary>
    [SpecialName]
    public static unsafe ATL.CSimpleStringT* StringCopyConstruct(ATL.CSimpleStringT* target, ATL.CSimpleStringT* strSrc)
    {
        // The target gets no copy of the characters. It points 16 bytes past the header pointer
        // returned by StringCloneData, keeping the same header-before-data layout as the source.
        ATL.CStringData* pSrcData = (ATL.CStringData*)(strSrc->pszData - 16);
        target->pszData = (sbyte*)StringCloneData(pSrcData) + 16;
        return target;
    }

    /// <summary>
    /// Returns the same header after counting the new reference. InterlockedIncrement keeps the
    /// count correct when several threads copy the same string at once.
    /// </summary>
    private static unsafe ATL.CStringData* StringCloneData(ATL.CStringData* pData)
    {
        // The copy shares the block, which counts one more reference.
        InterlockedIncrement(&pData->nRefs);
        return pData;
    }

    [DllImport("MSVCR100.DLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "??3@YAXPAX@Z", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe void OperatorDelete(void* _Object);

    /// <summary>
    /// Returns 0 on success, or an HRESULT when InitializeCriticalSection raises an exception. The
    /// cast assumes a CComCriticalSection begins with the critical section itself.
    /// </summary>
    public static unsafe int CriticalSectionInit(ATL.CComCriticalSection* thisRef)
    {
        int hr = 0;
        try
        {
            // InitializeCriticalSection is the actual operation that might raise an exception.
            InitializeCriticalSection((_RTL_CRITICAL_SECTION*)thisRef);
        }
        catch
        {
            // GetExceptionCode reads the code of the exception being handled. STATUS_NO_MEMORY
            // maps to E_OUTOFMEMORY, and every other code maps to E_FAIL.
            hr = Marshal.GetExceptionCode() == STATUS_NO_MEMORY ? E_OUTOFMEMORY : E_FAIL;
        }

        return hr;
    }

    /// <summary>
    /// Can raise a structured exception when memory is low; CriticalSectionInit catches it.
    /// </summary>
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "InitializeCriticalSection", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe void InitializeCriticalSection(_RTL_CRITICAL_SECTION* lpCriticalSection);

    /// <summary>
    /// Atomically adds one and returns the new value; StringCloneData uses it to count references.
    /// </summary>
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "InterlockedIncrement", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int InterlockedIncrement(int* addend);

    /// <summary>
    /// Atomically subtracts one and returns the new value, which StringFork compares with zero to
    /// decide whether to free the old block.
    /// </summary>
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "InterlockedDecrement", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int InterlockedDecrement(int* addend);

    /// <summary>
    /// Returns null when the file cannot be opened; LogwriterOpen turns that into 0.
    /// </summary>
    [DllImport("MSVCR100.DLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "fopen", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe _iobuf* fopen(sbyte* _FileName, sbyte* _Mode);
    /// <summary>
    /// Closes a stream opened by fopen. LogwriterClose calls it at most once per stored handle
    /// because it clears the field afterwards.
    /// </summary>
    [DllImport("MSVCR100.DLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "fclose", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int fclose(_iobuf* _File);

    /// <summary>
    /// The body is empty, so Enabled and pFile keep whatever values they already hold.
    /// </summary>
    public static unsafe void LogwriterInit(CLogwriter* thisRef)
    {
    }

    /// <summary>
    /// Opens the log only while Enabled is nonzero, returning 1 when fopen succeeds and 0
    /// otherwise. After a failed open pFile is 0, so LogwriterClose has nothing to close. When the
    /// writer is disabled, pFile is left as it was.
    /// </summary>
    public static unsafe int LogwriterOpen(CLogwriter* thisRef, sbyte* filename, sbyte* mode)
    {
        if (thisRef->Enabled != 0)
        {
            _iobuf* hFile = fopen(filename, mode);
            // The stream pointer is kept as an int in pFile, and LogwriterClose casts it back to a
            // stream.
            thisRef->pFile = (int)hFile;
            return hFile != null ? 1 : 0;
        }

        return 0;
    }

    public static unsafe void LogwriterClose(CLogwriter* thisRef)
    {
        // A zero handle means no file is open, so closing twice, or closing a writer that was
        // never opened, does nothing.
        uint hFile = (uint)thisRef->pFile;
        if (hFile != 0)
        {
            fclose((_iobuf*)hFile);
            // Clearing the field marks the writer as closed.
            thisRef->pFile = 0;
        }
    }

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    void RunNativeInit();

    /// <summary>
    /// Returns zero when the strings are equal, otherwise a negative or positive value set by the
    /// first byte that differs.
    /// </summary>
    [DllImport("MSVCR100.DLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "strcmp", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int strcmp(sbyte* _Str1, sbyte* _Str2);

    /// <summary>
    /// Registry imports return a Win32 error code, 0 on success, and do not set the last-error
    /// value.
    /// </summary>
    [DllImport("advapi32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "RegCloseKey", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int RegCloseKey(HKEY__* hKey);

    /// <summary>
    /// On entry *lpcbData is the size of lpData. On return it holds the number of bytes written, or
    /// the size needed when the buffer is too small.
    /// </summary>
    [DllImport("advapi32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "RegQueryValueExA", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int RegQueryValueExA(HKEY__* hKey, sbyte* lpValueName, uint* lpReserved, uint* lpType, byte* lpData, uint* lpcbData);

    /// <summary>
    /// The opened key is written to *phkResult and has to be closed with RegCloseKey.
    /// </summary>
    [DllImport("advapi32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "RegOpenKeyExA", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int RegOpenKeyExA(HKEY__* hKey, sbyte* lpSubKey, uint ulOptions, uint samDesired, HKEY__** phkResult);

    /// <summary>
    /// Milliseconds since system start in 32 bits. The count wraps to zero after about 49.7 days,
    /// so intervals should be taken as unsigned differences.
    /// </summary>
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "GetTickCount", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    uint GetTickCount();

    /// <summary>
    /// Suspends the calling thread for at least the given number of milliseconds.
    /// </summary>
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "Sleep", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    void Sleep(uint dwMilliseconds);

    /// <summary>
    /// The parameters come in the order destination, source size, then source.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int CopyMemoryBlock(void* _Dst, uint _SrcSize, void* _Src);

    [DllImport("MSVCR100.DLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "__CxxUnregisterExceptionObject", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe void __CxxUnregisterExceptionObject(void* pExcepObj, int unknown);

    [DllImport("MSVCR100.DLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "__CxxRegisterExceptionObject", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int __CxxRegisterExceptionObject(void* exceptionInfoArg, void* exceptionRecord);

    /// <summary>
    /// Compares at most _MaxCount bytes and stops early at a terminator.
    /// </summary>
    [DllImport("MSVCR100.DLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "strncmp", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int strncmp(sbyte* _Str1, sbyte* _Str2, uint _MaxCount);

    /// <summary>
    /// Returns once the object is signaled or the timeout in milliseconds runs out; the return
    /// value says which of the two happened.
    /// </summary>
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "WaitForSingleObject", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe uint WaitForSingleObject(void* hHandle, uint dwMilliseconds);

    /// <summary>
    /// Succeeds only for a mutex the calling thread owns, for example one acquired with
    /// WaitForSingleObject or created by CreateMutexA with initial ownership.
    /// </summary>
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "ReleaseMutex", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int ReleaseMutex(void* hMutex);

    /// <summary>
    /// The count excludes the terminator, which is why WspiapiStrdup adds one.
    /// </summary>
    [DllImport("MSVCR100.DLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "strlen", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe uint strlen(sbyte* _Str);

    [DllImport("MSVCR100.DLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "__CxxQueryExceptionSize", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    int __CxxQueryExceptionSize();

    /// <summary>
    /// Compares exactly _Size bytes, including any zero bytes.
    /// </summary>
    [DllImport("MSVCR100.DLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "memcmp", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int memcmp(void* _Buf1, void* _Buf2, uint _Size);

    /// <summary>
    /// StringReallocate relies on realloc keeping the contents, and on the old block staying valid
    /// when realloc returns null.
    /// </summary>
    [DllImport("MSVCR100.DLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "realloc", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe void* realloc(void* _Memory, uint _NewSize);

    /// <summary>
    /// Fills the structure with the current local date and time.
    /// </summary>
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "GetLocalTime", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe void GetLocalTime(_SYSTEMTIME* lpSystemTime);

    [DllImport("MSVCR100.DLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "__CxxDetectRethrow", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int __CxxDetectRethrow(void* exceptionPtr);

    [DllImport("MSVCR100.DLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "__CxxExceptionFilter", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int __CxxExceptionFilter(void* ppExcept, void* pType, int dwOptions, void* pExceptionObject);

    /// <summary>
    /// Returns a handle or a pointer depending on uFlags, or null on failure; the result is
    /// released with GlobalFree.
    /// </summary>
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "GlobalAlloc", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe void* GlobalAlloc(uint uFlags, uint dwBytes);

    /// <summary>
    /// The structure's size field has to be set before the call.
    /// </summary>
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "GetVersionExA", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int GetVersionExA(_OSVERSIONINFOA* lpVersionInformation);

    // Wrappers for static data accesses.

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe ATL.IAtlStringMgr* AfxGetStringManager();

    // Wrappers for external OpenSSL functions

    [DllImport("ssleay32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SSL_CTX_free", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe void SSL_CTX_free(ssl_ctx_st* ctx);

    /// <summary>
    /// Frees an SSL object created by SSL_new; ND_Close calls it after SSL_shutdown and then clears
    /// the stored pointer.
    /// </summary>
    [DllImport("ssleay32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SSL_free", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe void SSL_free(ssl_st* ssl);

    /// <summary>
    /// Sends the TLS close notification; ND_Close ignores its result.
    /// </summary>
    [DllImport("ssleay32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SSL_shutdown", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int SSL_shutdown(ssl_st* ssl);

    // Wrappers for external Winsock functions

    [DllImport("Ws2_32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "WSACleanup", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    int WSACleanup();

    /// <summary>
    /// Releases the socket handle; ND_Close calls it after shutdown.
    /// </summary>
    [DllImport("Ws2_32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "closesocket", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    int closesocket(uint s);

    /// <summary>
    /// ND_Close passes how = 1, SD_SEND, which disables further sends before the socket is closed.
    /// </summary>
    [DllImport("Ws2_32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "shutdown", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    int shutdown(uint s, int how);

    /// <summary>
    /// Turns a return value from SSL_read, SSL_write, SSL_connect or SSL_shutdown on the same SSL
    /// object into an error reason.
    /// </summary>
    [DllImport("ssleay32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SSL_get_error", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int SSL_get_error(ssl_st* s, int ret_code);

    /// <summary>
    /// Reports the error from the last failed Winsock call on this thread.
    /// </summary>
    [DllImport("Ws2_32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "WSAGetLastError", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    int WSAGetLastError();

    /// <summary>
    /// Returns the number of bytes sent, which may be fewer than len, or SOCKET_ERROR.
    /// </summary>
    [DllImport("Ws2_32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "send", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int send(uint s, sbyte* buf, int len, int flags);

    /// <summary>
    /// Returns the number of bytes written, or zero or less, in which case SSL_get_error gives the
    /// reason.
    /// </summary>
    [DllImport("ssleay32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SSL_write", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int SSL_write(ssl_st* ssl, void* buf, int num);

    /// <summary>
    /// Returns the number of bytes received, 0 when the peer closed the connection gracefully, or
    /// SOCKET_ERROR.
    /// </summary>
    [DllImport("Ws2_32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "recv", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int recv(uint s, sbyte* buf, int len, int flags);

    /// <summary>
    /// Follows the same return convention as SSL_write, but for reading.
    /// </summary>
    [DllImport("ssleay32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SSL_read", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int SSL_read(ssl_st* ssl, void* buf, int num);

    /// <summary>
    /// Mixes size bytes from buf into OpenSSL's random pool.
    /// </summary>
    [DllImport("libeay32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "RAND_seed", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe void RAND_seed(void* buf, int size);

    /// <summary>
    /// The C runtime's generator, which is separate from OpenSSL's random pool.
    /// </summary>
    [DllImport("MSVCR100.DLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "rand", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    int rand();

    /// <summary>
    /// Returns 1 when OpenSSL's pool has enough entropy.
    /// </summary>
    [DllImport("libeay32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "RAND_status", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    int RAND_status();

    /// <summary>
    /// Gathers entropy from the system into OpenSSL's pool.
    /// </summary>
    [DllImport("libeay32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "RAND_poll", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    int RAND_poll();

    /// <summary>
    /// Returns 1 when at least one cipher in the list could be selected, and 0 otherwise.
    /// </summary>
    [DllImport("ssleay32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SSL_CTX_set_cipher_list", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int SSL_CTX_set_cipher_list(ssl_ctx_st* ctx, sbyte* str);

    /// <summary>
    /// A general control call whose meaning depends on cmd; larg and parg are interpreted by that
    /// command.
    /// </summary>
    [DllImport("ssleay32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SSL_CTX_ctrl", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int SSL_CTX_ctrl(ssl_ctx_st* ctx, int cmd, int larg, sbyte* parg);

    /// <summary>
    /// Returns null on failure. The context is released with SSL_CTX_free, as ND_Close does.
    /// </summary>
    [DllImport("ssleay32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SSL_CTX_new", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe ssl_ctx_st* SSL_CTX_new(ssl_method_st* emeth);

    /// <summary>
    /// Loads readable text for the entries in OpenSSL's error queue.
    /// </summary>
    [DllImport("ssleay32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SSL_load_error_strings", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    void SSL_load_error_strings();

    /// <summary>
    /// Initialises OpenSSL's algorithms, which has to happen before SSL contexts are created.
    /// </summary>
    [DllImport("ssleay32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SSL_library_init", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    int SSL_library_init();

    /// <summary>
    /// Winsock ignores nfds; a null timeout makes the call wait indefinitely.
    /// </summary>
    [DllImport("Ws2_32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "select", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int select(int nfds, fd_set* readfds, fd_set* writefds, fd_set* exceptfds, timeval* timeout);

    /// <summary>
    /// On a non-blocking socket, this returns SOCKET_ERROR with WSAEWOULDBLOCK while the connection
    /// is still pending.
    /// </summary>
    [DllImport("Ws2_32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "connect", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int connect(uint s, sockaddr* name, int namelen);

    /// <summary>
    /// Controls socket modes, such as non-blocking mode, through cmd and *argp.
    /// </summary>
    [DllImport("Ws2_32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "ioctlsocket", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int ioctlsocket(uint s, int cmd, uint* argp);

    /// <summary>
    /// Returns INVALID_SOCKET, a value with all bits set, on failure.
    /// </summary>
    [DllImport("Ws2_32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "socket", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    uint socket(int af, int type, int protocol);

    /// <summary>
    /// Performs the TLS handshake over the socket set by SSL_set_fd.
    /// </summary>
    [DllImport("ssleay32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SSL_connect", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int SSL_connect(ssl_st* ssl);

    /// <summary>
    /// Takes the socket as an int, although socket() here returns uint.
    /// </summary>
    [DllImport("ssleay32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SSL_set_fd", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int SSL_set_fd(ssl_st* s, int fd);

    /// <summary>
    /// Creates an SSL object bound to the context; ND_Close frees it before freeing the context.
    /// </summary>
    [DllImport("ssleay32.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SSL_new", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe ssl_st* SSL_new(ssl_ctx_st* ctx);

    /// <summary>
    /// Has to succeed before other Winsock calls are made. Each successful call is matched by a
    /// WSACleanup, which ND_Close makes.
    /// </summary>
    [DllImport("Ws2_32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "WSAStartup", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int WSAStartup(ushort wVersionRequested, WSAData* lpWSAData);

    /// <summary>
    /// Returns 0 when no digits can be parsed.
    /// </summary>
    [DllImport("MSVCR100.DLL", CallingConvention = CallingConvention.Cdecl, EntryPoint = "atoi", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int atoi(sbyte* _Str);

    /// <summary>
    /// Returns null on success and the handle itself on failure.
    /// </summary>
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "GlobalFree", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe void* GlobalFree(void* hMem);

    /// <summary>
    /// Returns the system's ANSI code page, whereas AtlGetConversionACP returns a fixed value.
    /// </summary>
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "GetACP", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    uint GetACP();

    /// <summary>
    /// With cchData 0, returns the buffer size needed instead of writing anything.
    /// </summary>
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "GetLocaleInfoA", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int GetLocaleInfoA(uint Locale, uint LCType, sbyte* lpLCData, int cchData);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "GetThreadLocale", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    uint GetThreadLocale();

    /// <summary>
    /// With cchWideChar -1, converts up to and including the terminator; with cbMultiByte 0,
    /// returns the size needed.
    /// </summary>
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "WideCharToMultiByte", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe int WideCharToMultiByte(uint CodePage, uint dwFlags, char* lpWideCharStr, int cchWideChar, sbyte* lpMultiByteStr, int cbMultiByte, sbyte* lpDefaultChar, int* lpUsedDefaultChar);

    /// <summary>
    /// Returns a handle to a new or existing mutex. When bInitialOwner is nonzero the calling
    /// thread owns the mutex, and ReleaseMutex gives that ownership up.
    /// </summary>
    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "CreateMutexA", ExactSpelling = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged)]
    public static extern
    unsafe void* CreateMutexA(_SECURITY_ATTRIBUTES* lpMutexAttributes, int bInitialOwner, sbyte* lpName);

    // Address helpers

    public static unsafe sbyte* WspiapiStrdup(sbyte* pszString)
    {
        // Copies a null-terminated string into calloc memory that the caller frees with free; a
        // null input or a failed allocation gives null. For "abc", strlen gives 3, four bytes are
        // allocated, and the loop copies a, b, c and the terminator.
        if (pszString == null)
            return null;

        uint length = strlen(pszString);
        sbyte* copy = (sbyte*)calloc(1, length + 1);
        if (copy == null)
            return null;

        sbyte* source = pszString;
        sbyte* destination = copy;
        sbyte current;
        // The test comes after the copy, so the terminating zero is written before the loop stops.
        do
        {
            current = *source;
            *destination = current;
            source++;
            destination++;
        } while (current != 0);

        return copy;
    }

    /// <summary>
    /// Returns 1 and stores the address when pszAddress is four-part dotted IPv4 text, and returns
    /// 0 otherwise.
    /// </summary>
    public static unsafe int WspiapiParseV4Address(sbyte* pszAddress, uint* pdwAddress)
    {
        int dots = 0;
        for (sbyte* current = pszAddress; *current != 0; current++)
        {
            if (*current == '.')
                dots++;
        }

        if (dots != 3)
            return 0;

        // The result, in network byte order, is written to *pdwAddress only on success; on every
        // failure the function returns 0 and leaves *pdwAddress untouched.
        uint address = inet_addr(pszAddress);
        if (address == uint.MaxValue)
            return 0;

        *pdwAddress = address;
        return 1;
    }

    /// <summary>
    /// Builds one addrinfo with its own sockaddr_in for an IPv4 address, or returns null when
    /// either allocation fails. wPort and dwAddress are stored as given, so both are expected in
    /// network byte order. The result is released with WspiapiLegacyFreeAddrInfo.
    /// </summary>
    public static unsafe addrinfo* WspiapiNewAddrInfo(int iSocketType, int iProtocol, ushort wPort, uint dwAddress)
    {
        addrinfo* info = (addrinfo*)calloc(1, 32);
        if (info == null)
            return null;

        sockaddr_in* address = (sockaddr_in*)calloc(1, 16);
        // Freeing the first block when the second allocation fails means a null return leaves
        // nothing allocated.
        if (address == null)
        {
            free(info);
            return null;
        }

        address->sin_family = 2;    // AF_INET
        address->sin_port = wPort;
        *(uint*)&address->sin_addr = dwAddress;

        info->ai_family = 2;        // AF_INET
        info->ai_socktype = iSocketType;
        info->ai_protocol = iProtocol;
        // ai_addrlen matches the 16 bytes allocated for the address. ai_next and ai_canonname stay
        // null from calloc, so the result is a one-element list.
        info->ai_addrlen = 16;
        info->ai_addr = (sockaddr*)address;
        return info;
    }

    /// <summary>
    /// Walks an addrinfo list and frees each node's canonical name, its address and the node
    /// itself; a null head frees nothing. Every node, name and address is expected to come from the
    /// malloc family, as WspiapiNewAddrInfo's do.
    /// </summary>
    public static unsafe void WspiapiLegacyFreeAddrInfo(addrinfo* ptHead)
    {
        addrinfo* next;
        for (addrinfo* current = ptHead; current != null; current = next)
        {
            if (current->ai_canonname != null)
                free(current->ai_canonname);

            if (current->ai_addr != null)
                free(current->ai_addr);

            // ai_next is read before the node is freed, because the node cannot be read
            // afterwards. For a list A then B, B is saved, A is freed, and then B's null next ends
            // the loop.
            next = current->ai_next;
            free(current);
        }
    }

    // Library entry points

    public static unsafe int DllMain(void* hModule, uint ul_reason_for_call, void* lpReserved)
    {
        // Returns 1 for every reason code and does no setup or cleanup.
        return 1;
    }

    /// <summary>
    /// ND_Close reads and clears fields in pStruct, so it has to run before this frees the block.
    /// </summary>
    public static unsafe void ND_Uninit(void* pStruct)
    {
        free(pStruct);
    }

    /// <summary>
    /// Tears down the connection state in pStruct and always returns 0. Fields are read as 32-bit
    /// values at byte offsets: a socket at 448 and, when the leading int is 1, an SSL object at 12
    /// and an SSL context at 16. Each nonzero field is released and set to 0, so a repeated call
    /// skips them, but WSACleanup runs on every call.
    /// </summary>
    public static unsafe int ND_Close(void* pStruct)
    {
        byte* data = (byte*)pStruct;

        uint sock = *(uint*)(data + 448);
        if (sock != 0)
        {
            // The sending side is shut down before the handle is released.
            shutdown(sock, 1);
            closesocket(sock);
        }

        *(uint*)(data + 448) = 0;
        // Called whether or not a socket was open.
        WSACleanup();

        // The SSL fields are released only when the leading int equals 1; any other value leaves
        // offsets 12 and 16 untouched.
        if (*(int*)data == 1)
        {
            uint ssl = *(uint*)(data + 12);
            if (ssl != 0)
            {
                // SSL_free comes after SSL_shutdown because the object cannot be used once it is
                // freed.
                SSL_shutdown((ssl_st*)ssl);
                SSL_free((ssl_st*)ssl);
                *(uint*)(data + 12) = 0;
            }

            // The context at offset 16 is freed whether or not an SSL object was present.
            uint ctx = *(uint*)(data + 16);
            // The context is freed after the SSL object that was created from it.
            if (ctx != 0)
            {
                SSL_CTX_free((ssl_ctx_st*)ctx);
                *(uint*)(data + 16) = 0;
            }
        }

        return 0;
    }

}
