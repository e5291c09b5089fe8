using System;
using System.Runtime.InteropServices;

// Plays the part of a program that loads the DLL: attaches, opens an SSL-mode ND structure on a
// TCP socket, closes and releases it, and detaches, printing what each call returns.
unsafe class Example
{
    [DllImport("libssl.so.3")]
    static extern ssl_method_st* TLS_client_method();

    static void Main()
    {
        Console.WriteLine("DllMain(DLL_PROCESS_ATTACH) = " + Module.DllMain(null, 1, null));

        WSAData data;
        Console.WriteLine("WSAStartup = " + Module.WSAStartup(0x0202, &data));

        byte* nd = (byte*)Module.calloc(1, 452);
        *(int*)nd = 1;
        *(uint*)(nd + 448) = Module.socket(2, 1, 6);
        ssl_ctx_st* ctx = Module.SSL_CTX_new(TLS_client_method());
        *(uint*)(nd + 16) = (uint)ctx;
        *(uint*)(nd + 12) = (uint)Module.SSL_new(ctx);
        Console.WriteLine("socket = {0}, SSL = 0x{1:x}, SSL_CTX = 0x{2:x}", *(uint*)(nd + 448), *(uint*)(nd + 12), *(uint*)(nd + 16));

        Console.WriteLine("ND_Close = " + Module.ND_Close(nd));
        Console.WriteLine("socket = {0}, SSL = 0x{1:x}, SSL_CTX = 0x{2:x}", *(uint*)(nd + 448), *(uint*)(nd + 12), *(uint*)(nd + 16));

        Module.ND_Uninit(nd);
        Console.WriteLine("ND_Uninit done");
        Console.WriteLine("DllMain(DLL_PROCESS_DETACH) = " + Module.DllMain(null, 0, null));
    }
}
