/*
 * Calls Module's exports from outside the assembly, over four groups: ATL-style strings built by
 * hand as a 16-byte header plus characters, the log writer, the WSPIAPI address helpers, and
 * ND_Close on a 452-byte ND block. In that block the mode is at offset 0, the SSL pointer at 12,
 * the SSL_CTX pointer at 16 and the socket at 448. OpenSSL free callbacks count SSL and SSL_CTX
 * frees into one static array, so the ND test's exact counts depend on no other code freeing those
 * objects once the callbacks are registered.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

// Each test calls Module as a caller outside the assembly does, on the 32-bit runtime.
public unsafe class ModuleTests
{
    /// <summary>
    /// Gives the SSL_CTX_new calls the method object they need.
    /// </summary>
    [DllImport("libssl.so.3")]
    static extern ssl_method_st* TLS_client_method();

    // OpenSSL calls a free callback of every ex_data index when an object of its class is freed:
    // class 0 is SSL, class 1 SSL_CTX, and argl says which one was freed.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate void ExDataFree(IntPtr parent, IntPtr ptr, IntPtr ad, int idx, int argl, IntPtr argp);

    /// <summary>
    /// Registers an ex_data index for an OpenSSL class. The argl value given here comes back to the
    /// free callback and picks the slot of freed that it bumps.
    /// </summary>
    [DllImport("libcrypto.so.3")]
    static extern int CRYPTO_get_ex_new_index(int classIndex, int argl, IntPtr argp, IntPtr newFunc, IntPtr dupFunc, ExDataFree freeFunc);

    /// <summary>
    /// Held in a static field so that the delegate stays reachable while OpenSSL keeps its function
    /// pointer; a collected delegate would leave that pointer dangling.
    /// </summary>
    static readonly ExDataFree countFree = (parent, ptr, ad, idx, argl, argp) => freed[argl]++;
    /// <summary>
    /// Slot 0 counts freed SSL objects and slot 1 freed SSL_CTX objects, across every test in the
    /// class.
    /// </summary>
    static readonly int[] freed = new int[2];

    /// <summary>
    /// With cmd 1 (F_GETFD), a return of -1 shows that the descriptor is no longer open.
    /// </summary>
    [DllImport("libc.so.6", SetLastError = true)]
    static extern int fcntl(int fd, int cmd);

    // A string block as the module lays it out: a 16-byte CStringData header from the module's
    // malloc, then the characters and their terminator.
    static ATL.CSimpleStringT NewString(string text, int nAllocLength, int nRefs)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        // The block has room for the header, nAllocLength characters and a terminator: "hello"
        // with 64 takes 16 + 64 + 1 = 81 bytes. It comes from Module's own malloc so that Module
        // can grow or release it.
        var pData = (ATL.CStringData*)Module.malloc((uint)(16 + nAllocLength + 1));
        pData->pStringMgr = null;
        pData->nDataLength = bytes.Length;
        pData->nAllocLength = nAllocLength;
        pData->nRefs = nRefs;
        sbyte* chars = (sbyte*)pData + 16;
        Marshal.Copy(bytes, 0, (IntPtr)chars, bytes.Length);
        chars[bytes.Length] = 0;
        return new ATL.CSimpleStringT { pszData = chars };
    }

    /// <summary>
    /// Steps back over the 16-byte header to reach a string's counts.
    /// </summary>
    static ATL.CStringData* Header(ATL.CSimpleStringT s) => (ATL.CStringData*)(s.pszData - 16);

    static string Text(sbyte* s) => new string(s);

    [Fact]
    public void StringCopiesShareTheBlockAndCountOneMoreReferenceEach()
    {
        ATL.CSimpleStringT source = NewString("shared", 6, 1);
        ATL.CSimpleStringT copy, copy2;

        // The copy points at the same characters and only nRefs rises, from 1 to 2; the second
        // copy below takes it to 3.
        Assert.True(&copy == Module.StringCopyConstruct(&copy, &source));
        Assert.True(source.pszData == copy.pszData);
        Assert.Equal(2, Header(source)->nRefs);

        Module.CStringCopyConstruct((ATL.CStringT*)&copy2, (ATL.CStringT*)&source);
        Assert.True(source.pszData == copy2.pszData);
        Assert.Equal(3, Header(source)->nRefs);
    }

    [Fact]
    public void GetBufferOnASoleOwnerWithRoomChangesNothing()
    {
        ATL.CSimpleStringT s = NewString("hello", 64, 1);
        sbyte* before = s.pszData;

        // With one owner and 64 allocated, a request for 20 needs no new block, so the pointer and
        // the counts stay as they were.
        Assert.True(before == Module.StringGetBuffer(&s, 20));
        Assert.True(before == Module.StringGetData(&s));
        Assert.Equal(64, Header(s)->nAllocLength);
        Assert.Equal(1, Header(s)->nRefs);
    }

    [Fact]
    public void GetBufferOnASharedBlockForksIt()
    {
        ATL.CSimpleStringT source = NewString("hello", 5, 1);
        ATL.CSimpleStringT copy;
        Module.StringCopyConstruct(&copy, &source);

        // The block is shared (nRefs 2), so a new block of 10 is made for the copy with "hello"
        // copied in. Each string then owns its block with nRefs 1.
        sbyte* buffer = Module.StringGetBuffer(&copy, 10);

        Assert.True(buffer != source.pszData);
        Assert.True(buffer == copy.pszData);
        Assert.Equal("hello", Text(buffer));
        Assert.Equal(5, Header(copy)->nDataLength);
        Assert.Equal(10, Header(copy)->nAllocLength);
        Assert.Equal(1, Header(copy)->nRefs);
        Assert.Equal(1, Header(source)->nRefs);
        Assert.Equal("hello", Text(source.pszData));
    }

    [Fact]
    public void ARequestBelowTheDataLengthKeepsTheDataLength()
    {
        ATL.CSimpleStringT source = NewString("hello", 5, 1);
        ATL.CSimpleStringT copy;
        Module.StringCopyConstruct(&copy, &source);

        // The request of 2 is below the data length of 5, so the new block keeps room for 5 and
        // holds the whole text.
        Module.StringPrepareWrite2(&copy, 2);

        Assert.Equal(5, Header(copy)->nAllocLength);
        Assert.Equal("hello", Text(copy.pszData));
    }

    /// <summary>
    /// Worked growth cases: from 100, a request of 150 gives 200 and a request of 500 gives 500
    /// itself. From 2000, a request of 2100 gives 3024.
    /// </summary>
    [Theory]
    [InlineData(100, 150, 200)]
    [InlineData(100, 500, 500)]
    [InlineData(2000, 2100, 3024)]
    public void GetBufferGrowsASoleOwnerThatIsTooShort(int nAllocLength, int nLength, int expected)
    {
        ATL.CSimpleStringT s = NewString("grow me", nAllocLength, 1);

        sbyte* buffer = Module.StringGetBuffer(&s, nLength);

        Assert.True(buffer == s.pszData);
        Assert.Equal(expected, Header(s)->nAllocLength);
        Assert.Equal(1, Header(s)->nRefs);
        Assert.Equal("grow me", Text(buffer));
    }

    [Fact]
    public void AtlConversionCodePageIsThreeAndOutOfMemoryThrows()
    {
        Assert.Equal(3u, Module.AtlGetConversionACP());
        Assert.Throws<OutOfMemoryException>(() => Module.AtlThrowOutOfMemory());
    }

    [Fact]
    public void CriticalSectionInitReturnsS_OK()
    {
        // A zeroed 24-byte section; 0 is the S_OK result.
        var section = (ATL.CComCriticalSection*)Module.calloc(1, (uint)sizeof(ATL.CComCriticalSection));
        Assert.Equal(0, Module.CriticalSectionInit(section));
    }

    static sbyte* Ansi(string text) => (sbyte*)Marshal.StringToHGlobalAnsi(text);

    [Fact]
    public void LogwriterOpensOnlyWhenEnabledAndClosesOnce()
    {
        // A fresh name means the file cannot exist beforehand. The disabled case below reuses the
        // deleted path, which proves that no file is made.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
        var writer = new CLogwriter { Enabled = 1 };
        Module.LogwriterInit(&writer);

        Assert.Equal(1, Module.LogwriterOpen(&writer, Ansi(path), Ansi("w")));
        Assert.True(File.Exists(path));
        Assert.NotEqual(0, writer.pFile);
        Module.LogwriterClose(&writer);
        Assert.Equal(0, writer.pFile);
        // pFile is already 0 here, so this second close must do nothing.
        Module.LogwriterClose(&writer);
        File.Delete(path);

        var disabled = new CLogwriter { Enabled = 0 };
        Assert.Equal(0, Module.LogwriterOpen(&disabled, Ansi(path), Ansi("w")));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void LogwriterOpenFailsWhenFopenFails()
    {
        var writer = new CLogwriter { Enabled = 1 };
        // fopen cannot create a file in a directory that does not exist, so the open reports 0 and
        // leaves pFile at 0.
        Assert.Equal(0, Module.LogwriterOpen(&writer, Ansi("/nonexistent-dir/x.log"), Ansi("w")));
        Assert.Equal(0, writer.pFile);
    }

    [Fact]
    public void WspiapiStrdupCopiesAString()
    {
        sbyte* source = Ansi("host.example");
        sbyte* copy = Module.WspiapiStrdup(source);

        Assert.True(copy != source);
        Assert.Equal("host.example", Text(copy));
        // A null source gives null, with no allocation.
        Assert.True(Module.WspiapiStrdup(null) == null);
    }

    [Fact]
    public void WspiapiParseV4AddressTakesOnlyDottedQuads()
    {
        uint address = 0;
        // The octets are stored in text order from the lowest byte up, which is network byte order
        // for the address.
        Assert.Equal(1, Module.WspiapiParseV4Address(Ansi("10.1.2.3"), &address));
        Assert.Equal(new byte[] { 10, 1, 2, 3 }, BitConverter.GetBytes(address));

        // Seeding 7 shows that a failed parse writes nothing to the output.
        address = 7;
        Assert.Equal(0, Module.WspiapiParseV4Address(Ansi("10.1"), &address));
        Assert.Equal(0, Module.WspiapiParseV4Address(Ansi("10.1.2.x"), &address));
        Assert.Equal(7u, address);
    }

    [Fact]
    public void WspiapiNewAddrInfoFillsOneIPv4Node()
    {
        // Port 0x5000 and address 0x0100007F are passed already in network order and are stored as
        // given. The family is always 2 and the address length 16.
        addrinfo* info = Module.WspiapiNewAddrInfo(1, 6, 0x5000, 0x0100007F);

        Assert.Equal(2, info->ai_family);
        Assert.Equal(1, info->ai_socktype);
        Assert.Equal(6, info->ai_protocol);
        Assert.Equal(16u, info->ai_addrlen);
        Assert.True(info->ai_next == null);
        var address = (sockaddr_in*)info->ai_addr;
        Assert.Equal(2, address->sin_family);
        Assert.Equal(0x5000, address->sin_port);
        Assert.Equal(0x0100007Fu, *(uint*)&address->sin_addr);
        Module.WspiapiLegacyFreeAddrInfo(info);
    }

    [Fact]
    public void WspiapiLegacyFreeAddrInfoFreesAListAndANullList()
    {
        // A two-node list with a canonical name makes the free walk ai_next and release
        // ai_canonname; the null call must be a no-op.
        addrinfo* head = Module.WspiapiNewAddrInfo(1, 6, 0, 0);
        head->ai_canonname = Module.WspiapiStrdup(Ansi("canonical"));
        head->ai_next = Module.WspiapiNewAddrInfo(2, 17, 0, 0);

        Module.WspiapiLegacyFreeAddrInfo(head);
        Module.WspiapiLegacyFreeAddrInfo(null);
    }

    [Fact]
    public void DllMainReturnsTrue()
    {
        Assert.Equal(1, Module.DllMain(null, 1, null));
    }

    static byte* NewND(int mode)
    {
        // A zeroed ND block in the given mode, with a TCP socket (family 2, type 1) at offset 448.
        var nd = (byte*)Module.calloc(1, 452);
        *(int*)nd = mode;
        *(uint*)(nd + 448) = Module.socket(2, 1, 0);
        return nd;
    }

    [Fact]
    public void NDCloseInSslModeClosesTheSocketAndFreesTheSsl()
    {
        WSAData data;
        Module.WSAStartup(0x0202, &data);
        // Both indexes are registered before any SSL object exists, so every later free reaches
        // countFree.
        CRYPTO_get_ex_new_index(0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, countFree);
        CRYPTO_get_ex_new_index(1, 1, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, countFree);
        byte* nd = NewND(1);
        int fd = *(int*)(nd + 448);
        ssl_ctx_st* ctx = Module.SSL_CTX_new(TLS_client_method());
        *(uint*)(nd + 16) = (uint)ctx;
        *(uint*)(nd + 12) = (uint)Module.SSL_new(ctx);

        // In mode 1 ND_Close closes the socket, frees both SSL objects, clears their three fields
        // and returns 0.
        Assert.Equal(0, Module.ND_Close(nd));

        Assert.Equal(-1, fcntl(fd, 1));
        Assert.Equal(0u, *(uint*)(nd + 448));
        Assert.Equal(0u, *(uint*)(nd + 12));
        Assert.Equal(0u, *(uint*)(nd + 16));
        Assert.Equal(new[] { 1, 1 }, freed);

        // A context whose SSL object was never made is freed as well.
        *(uint*)(nd + 16) = (uint)Module.SSL_CTX_new(TLS_client_method());
        Assert.Equal(0, Module.ND_Close(nd));
        Assert.Equal(0u, *(uint*)(nd + 16));
        // Only the SSL_CTX count rises, as no SSL was attached this time.
        Assert.Equal(new[] { 1, 2 }, freed);
        Module.ND_Uninit(nd);
    }

    [Fact]
    public void NDCloseInAnotherModeLeavesTheSslFields()
    {
        // Mode 0 with placeholder pointer values, which ND_Close must not free or clear, while it
        // still zeroes the socket field.
        byte* nd = NewND(0);
        *(uint*)(nd + 12) = 0x1234;
        *(uint*)(nd + 16) = 0x5678;

        Assert.Equal(0, Module.ND_Close(nd));

        Assert.Equal(0u, *(uint*)(nd + 448));
        Assert.Equal(0x1234u, *(uint*)(nd + 12));
        Assert.Equal(0x5678u, *(uint*)(nd + 16));
        Module.ND_Uninit(nd);
    }
}
