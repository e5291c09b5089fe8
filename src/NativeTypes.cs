using System.Runtime.InteropServices;

// The native types that Module.cs uses, at their 32-bit Windows layouts: fields only where the
// code reads them, and the size alone where a caller only holds or points at one.

namespace ATL
{
    /// <summary>
    /// A string: its one field points at the characters, 16 bytes past the CStringData header.
    /// </summary>
    public unsafe struct CSimpleStringT
    {
        public sbyte* pszData;
    }

    /// <summary>
    /// The string that CStringCopyConstruct casts to CSimpleStringT, of the same size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    public struct CStringT
    {
    }

    /// <summary>
    /// The 16-byte header that stands before a string's characters.
    /// </summary>
    public unsafe struct CStringData
    {
        public IAtlStringMgr* pStringMgr;
        public int nDataLength;
        public int nAllocLength;
        public int nRefs;
    }

    public struct IAtlStringMgr
    {
    }

    /// <summary>
    /// Holds a CRITICAL_SECTION.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    public struct CComCriticalSection
    {
    }
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
public struct in_addr
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
public struct sockaddr_in
{
    public short sin_family;
    public ushort sin_port;
    public in_addr sin_addr;
}

public unsafe struct addrinfo
{
    public int ai_flags;
    public int ai_family;
    public int ai_socktype;
    public int ai_protocol;
    public uint ai_addrlen;
    public sbyte* ai_canonname;
    public sockaddr* ai_addr;
    public addrinfo* ai_next;
}

public struct CLogwriter
{
    public int Enabled;
    public int pFile;
}

[StructLayout(LayoutKind.Sequential, Size = 400)]
public struct WSAData
{
}

public struct hostent { }
public struct servent { }
public struct HINSTANCE__ { }
public struct _s__ThrowInfo { }
public struct _iobuf { }
public struct HKEY__ { }
public struct _SYSTEMTIME { }
public struct _OSVERSIONINFOA { }
public struct ssl_st { }
public struct ssl_ctx_st { }
public struct ssl_method_st { }
public struct fd_set { }
public struct timeval { }
public struct sockaddr { }
public struct _SECURITY_ATTRIBUTES { }
public struct _RTL_CRITICAL_SECTION { }
