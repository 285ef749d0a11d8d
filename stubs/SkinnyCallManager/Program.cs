// Stand-in Skinny call manager (see CallManager.cs), started as:
//   mono SkinnyCallManager.exe PORT DEVICE=DN [DEVICE=DN ...]
// e.g. "mono SkinnyCallManager.exe 2000 SEP000000000001=1001 SEP000000000002=1002". Listens on
// 127.0.0.1 and logs to the console.
using System;
using System.Collections.Generic;
using System.Threading;

namespace SkinnyCallManager
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SkinnyCallManager.exe PORT DEVICE=DN [DEVICE=DN ...]");
                return 2;
            }
            var directory_numbers = new Dictionary<string, string>();
            for (int i = 1; i < args.Length; ++i)
            {
                var parts = args[i].Split('=');
                directory_numbers[parts[0]] = parts[1];
            }
            var manager = new CallManager(directory_numbers);
            manager.Log += Console.WriteLine;
            manager.Start(int.Parse(args[0]));
            Console.WriteLine("skinny call manager (stand-in) listening on 127.0.0.1:{0}", manager.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
